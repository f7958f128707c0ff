using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Import;

/// <summary>Result of the destination check. Only <see cref="Verified"/> lets the pipeline mark the file as transferred.</summary>
public enum DiskVerdict
{
    /// <summary>A file with the expected SHA-256 is at the final name. Treat as transferred.</summary>
    Verified,
    /// <summary>Nothing relevant on disk.</summary>
    Absent,
    /// <summary>A different file already occupies the name.</summary>
    Mismatch,
}

/// <summary>
/// Path is the file that decided the verdict and is null for Absent. Reason is set only for
/// Mismatch.
/// </summary>
public sealed record DiskCheck(DiskVerdict Verdict, string? Path, string? Reason);

/// <summary>
/// Looks for a file at the final destination and hashes it against the recorded expected SHA-256,
/// so recovery never has to ask the phone whether the file was received. Only
/// <see cref="DiskVerdict.Verified"/> may mark a file <c>transferred</c>.
/// </summary>
public sealed class DestinationVerifier
{
    public async Task<DiskCheck> CheckAsync(
        ConnectFileRecord file,
        string? plannedDestination,
        CancellationToken cancellationToken)
    {
        // This remembers a stored path that exists but fails the hash check.
        string? suspectMismatch = null;

        // 1. The path that WE recorded (or rebuilt from the proposal + destination_ref).
        var stored = BuildStoredDestination(file);
        if (stored is not null && File.Exists(stored))
        {
            if (await HashMatchesAsync(stored, file.ExpectedSha256, cancellationToken))
                return new DiskCheck(DiskVerdict.Verified, stored, null);
            // Not returned yet: a matching file at the planned path outranks a different file at
            // the stored path. The fallback skips a path equal to the stored one, ignoring case,
            // so the same file is not hashed twice.
            suspectMismatch = stored;
        }

        // 2. A safe fallback path. If it verifies, the exact path we stored does not matter; the only
        //    authority is the SHA-256, never the stored directory string.
        if (!string.IsNullOrEmpty(plannedDestination)
            && !string.Equals(plannedDestination, stored, StringComparison.OrdinalIgnoreCase)
            && File.Exists(plannedDestination)
            && await HashMatchesAsync(plannedDestination, file.ExpectedSha256, cancellationToken))
        {
            return new DiskCheck(DiskVerdict.Verified, plannedDestination, null);
        }

        // A non-matching file at the planned path alone still gives Absent. Only the stored path
        // can produce Mismatch.
        return suspectMismatch is null
            ? new DiskCheck(DiskVerdict.Absent, null, null)
            // We never touch the existing file.
            : new DiskCheck(
                DiskVerdict.Mismatch,
                suspectMismatch,
                "Existe no destino um arquivo com este nome e SHA-256 diferente do recebido. "
                + $"Nada foi alterado. Caminho: {suspectMismatch}");
    }

    /// <summary>The stored final path, or null when there is nothing trustworthy enough to rebuild.</summary>
    public static string? BuildStoredDestination(ConnectFileRecord file)
    {
        // An explicit final path wins. Otherwise the path is rebuilt from folder plus
        // destination_ref, but only when both are present.
        if (!string.IsNullOrWhiteSpace(file.FinalDestinationPath))
            return file.FinalDestinationPath;
        if (!string.IsNullOrWhiteSpace(file.PlannedDestinationFolder)
            && !string.IsNullOrWhiteSpace(file.DestinationRef))
        {
            return Path.Combine(file.PlannedDestinationFolder, file.DestinationRef);
        }
        return null;
    }

    /// <summary>Stream SHA-256, lower-cased hex.</summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        // The buffer is 1 << 17 = 131072 bytes. FileShare.Read admits other readers but not
        // writers while hashing.
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task<bool> HashMatchesAsync(
        string path, string? expectedSha256, CancellationToken cancellationToken)
    {
        // Without an expected hash nothing verifies, so an existing stored file reports Mismatch.
        if (string.IsNullOrEmpty(expectedSha256))
            return false;
        var actual = await ComputeSha256Async(path, cancellationToken);
        // Case is ignored, so an upper-case expected hash matches the lower-case output.
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}
