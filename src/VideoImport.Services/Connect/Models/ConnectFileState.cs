/*
 * Defines the states a file transfer can be in and the result codes a file import reports; neither
 * enum sets explicit values or carries behavior.
 */
namespace VideoImport.Services.Connect.Models;

public enum ConnectFileTransferState
{
    Pending,
    Receiving,
    Interrupted,
    AwaitingVerification,
    Verifying,
    Verified,
    Importing,
    ImportedVerified,
    Skipped,
    Conflicted,
    Failed,
    Cancelled
}

public enum ConnectImportResult
{
    IMPORTED_VERIFIED,
    ALREADY_PRESENT_VERIFIED,
    RENAMED_ON_CONFLICT,
    SKIPPED_UNVERIFIED,
    FAILED,
    CANCELLED,
    PENDING_USER_ACTION
}
