/*
 * Immutable records describe a file as listed in a manifest and as tracked within a session,
 * including transfer state, confirmed offset, expected and verified hashes and destination
 * details. Three exception types mark a cancelled session, a cancelled file and an offset
 * mismatch. Each of the three derives from InvalidOperationException, so handlers catching that
 * base type also catch them.
 */
using System;

namespace VideoImport.Services.Connect.Models;

public sealed record ManifestFileItem(
    string FileId,
    string Name,
    long SizeBytes,
    string Mime,
    DateTime CaptureDateUtc,
    string DateSource,
    int Orientation,
    string SourceRelativePath,
    string ProfileId,
    string Sha256);

/// <summary>
/// Records compare by value, and with-expressions give updated copies; the two trailing destination
/// parameters default to null when omitted.
/// </summary>
public sealed record ConnectFileRecord(
    string SessionId,
    string FileId,
    string Name,
    long SizeBytes,
    string Mime,
    DateTime CaptureDateUtc,
    string DateSource,
    int Orientation,
    string SourceRelativePath,
    string ProfileId,
    string ExpectedSha256,
    string? VerifiedSha256,
    long ConfirmedOffset,
    ConnectFileTransferState TransferState,
    string ImportState,
    string? FailureReason,
    string? DestinationRef,
    bool DeletionEligible,
    DateTime UpdatedAtUtc,
    string? FinalDestinationPath = null,
    string? PlannedDestinationFolder = null);

public class SessionCancelledException : InvalidOperationException
{
    public SessionCancelledException(string message) : base(message) { }
}

public class FileCancelledException : InvalidOperationException
{
    public FileCancelledException(string message) : base(message) { }
}

public class OffsetMismatchException : InvalidOperationException
{
    /// <summary>
    /// Holds the offset passed to the constructor, so a handler can read it separately from the
    /// message text.
    /// </summary>
    public long ExpectedOffset { get; }
    public OffsetMismatchException(long expectedOffset, string message) : base(message)
    {
        ExpectedOffset = expectedOffset;
    }
}
