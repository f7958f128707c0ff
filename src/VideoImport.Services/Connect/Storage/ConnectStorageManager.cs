/*
 * Maps each pair of session id and file id to one .part file under IncomingDirectory, and writes,
 * checks and deletes those files. Every method that builds a path first passes the ids through
 * ValidateSafeIdentifier, so each id can only name one folder or file directly under
 * IncomingDirectory. WriteChunkAsync writes one block at a given offset, can check that block's
 * SHA-256, and cuts the file to the end of the block, returning the new length as the confirmed
 * offset. VerifyPartFileSha256Async then checks the finished file's size and whole-file hash.
 * DeleteSessionTempFiles removes a session's whole folder, and CheckDiskSpace compares a required
 * size with the free space on the drive that holds IncomingDirectory.
 */
using System.Security.Cryptography;

namespace VideoImport.Services.Connect.Storage;

/// <summary>
/// Área temporária do Connect: um arquivo <c>.part</c> por arquivo recebido, em
/// <c>Incoming\{sessionId}\{fileId}.part</c>, sob a pasta que o <see cref="Sources.SourceProviderFactory"/>
/// entrega ao provedor Wi-Fi.
/// </summary>
public sealed class ConnectStorageManager : IConnectStorageManager
{
    /// <summary>
    /// The characters that Windows refuses in file names, together with both path separators; along
    /// with the ".." test, they keep an id from reaching outside its own folder.
    /// </summary>
    private static readonly char[] ForbiddenIdentifierChars = ['"', '*', ':', '<', '>', '?', '\\', '/', '|'];

    public string IncomingDirectory { get; }

    public ConnectStorageManager(string? incomingDirectory = null)
    {
        // GetFullPath turns a relative argument into an absolute path once, against the current
        // directory, so every path combined from it later is absolute.
        IncomingDirectory = Path.GetFullPath(incomingDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoImport", "Incoming"));
    }

    /// <summary>
    /// Recusa um id que não possa ser, sozinho, um nome de arquivo: vazio, com separador de
    /// caminho, com <c>..</c> ou com caractere proibido em nomes de arquivo.
    /// </summary>
    public static void ValidateSafeIdentifier(string value, string fieldName)
    {
        // Any ".." inside the value is refused, not only a whole "..": "a..b" fails too.
        // Whitespace-only values and values with control characters also throw.
        if (string.IsNullOrWhiteSpace(value)
            || value.Contains("..", StringComparison.Ordinal)
            || value.IndexOfAny(ForbiddenIdentifierChars) >= 0
            || value.Any(char.IsControl))
        {
            throw new ArgumentException($"{fieldName} inválido: '{value}'.", fieldName);
        }
    }

    public string GetPartFilePath(string sessionId, string fileId)
    {
        ValidateSafeIdentifier(sessionId, "SessionId");
        ValidateSafeIdentifier(fileId, "FileId");
        // Session "s1" and file "f7" give IncomingDirectory\s1\f7.part.
        return Path.Combine(IncomingDirectory, sessionId, fileId + ".part");
    }

    public async Task<long> WriteChunkAsync(string sessionId, string fileId, long offset,
        Stream chunkStream, long chunkLength, string? expectedChunkSha256,
        CancellationToken cancellationToken = default)
    {
        var path = GetPartFilePath(sessionId, fileId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // OpenOrCreate keeps the bytes already received, so a block can land at any offset.
        // FileShare.Read lets other readers open the file while it is being written.
        await using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 17, useAsync: true);
        file.Position = offset;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 17];
        long written = 0;
        int read;
        // At most the remaining chunkLength bytes are requested, so the stream is never read past
        // this block. A stream that ends early stops the loop with written below chunkLength.
        while (written < chunkLength
               && (read = await chunkStream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, chunkLength - written)), cancellationToken)) > 0)
        {
            // The hash covers exactly the bytes that get written, in the same order.
            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            written += read;
        }

        // The check runs only when a hash was supplied. The comparison is on hex text, ignores
        // case and trims the expected value, so "AB12…" and " ab12… " both match.
        if (!string.IsNullOrWhiteSpace(expectedChunkSha256)
            && !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), expectedChunkSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // O bloco divergente não fica no arquivo: o offset confirmado continua o anterior.
            file.SetLength(offset);
            throw new InvalidDataException($"SHA-256 do bloco no offset {offset} não confere com o informado.");
        }

        // Cutting the file to offset + written drops any older bytes past this block. For example,
        // 100 bytes written at offset 0 into a 300-byte file leave a file of 100 bytes, and 100 is
        // returned.
        file.SetLength(offset + written);
        await file.FlushAsync(cancellationToken);
        return file.Length;
    }

    public async Task<(bool Matched, string? FailureReason)> VerifyPartFileSha256Async(string sessionId,
        string fileId, string expectedSha256, long expectedSizeBytes,
        CancellationToken cancellationToken = default)
    {
        var path = GetPartFilePath(sessionId, fileId);
        if (!File.Exists(path))
            return (false, "Arquivo temporário não encontrado no disco.");

        // The size is compared before hashing, so a file that is too short or too long is rejected
        // without reading its contents.
        var size = new FileInfo(path).Length;
        if (size != expectedSizeBytes)
            return (false, $"Tamanho divergente (esperado {expectedSizeBytes} bytes, recebido {size} bytes).");

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, useAsync: true);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        // The expected hash is trimmed and compared without regard to case. The failure message
        // shows the computed hash in lowercase.
        return string.Equals(actual, expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? (true, null)
            : (false, $"SHA-256 divergente (esperado {expectedSha256}, calculado {actual.ToLowerInvariant()}).");
    }

    public void DeletePartFile(string sessionId, string fileId)
    {
        var path = GetPartFilePath(sessionId, fileId);
        // A file that is already gone is not an error, so deleting a second time does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    public void DeleteSessionTempFiles(string sessionId)
    {
        // The id is validated here because it builds the path for a recursive delete.
        ValidateSafeIdentifier(sessionId, "SessionId");
        var folder = Path.Combine(IncomingDirectory, sessionId);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    public bool CheckDiskSpace(long requiredBytes)
    {
        Directory.CreateDirectory(IncomingDirectory);
        // Free space is read from the root of IncomingDirectory's drive, for example "C:\". The
        // method returns true when free space exactly equals requiredBytes.
        return new DriveInfo(Path.GetPathRoot(IncomingDirectory)!).AvailableFreeSpace >= requiredBytes;
    }
}
