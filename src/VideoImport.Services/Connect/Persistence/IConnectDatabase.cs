/*
 * Stores connect sessions and their files: a session is created, its file list is added, and each
 * file's chunk offset and transfer state are then updated by session id plus file id. Session
 * reads can go by id, by device or across all sessions. Session state changes separately from file
 * state.
 */
using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Persistence;

public interface IConnectDatabase
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task CreateSessionAsync(ConnectSessionRecord session, CancellationToken cancellationToken = default);
    Task<ConnectSessionRecord?> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ConnectSessionRecord>> GetSessionsForDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ConnectSessionRecord>> GetAllSessionsAsync(CancellationToken cancellationToken = default);
    Task UpdateSessionStateAsync(string sessionId, ConnectSessionState state, CancellationToken cancellationToken = default);

    Task AddFilesToSessionAsync(string sessionId, IEnumerable<ConnectFileRecord> files, CancellationToken cancellationToken = default);
    Task<ConnectFileRecord?> GetFileAsync(string sessionId, string fileId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ConnectFileRecord>> GetFilesForSessionAsync(string sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the new absolute confirmed offset, the same value NotifyChunkProgress reports as
    /// confirmedOffset.
    /// </summary>
    Task UpdateChunkProgressAsync(string sessionId, string fileId, long newConfirmedOffset, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the state is required. The optional values and the two clear flags let one call carry
    /// just the fields that a transition touches.
    /// </summary>
    Task UpdateFileStateAsync(
        string sessionId,
        string fileId,
        ConnectFileTransferState state,
        string? verifiedSha256 = null,
        string? failureReason = null,
        string? importState = null,
        string? destinationRef = null,
        bool? deletionEligible = null,
        bool clearFailureReason = false,
        bool clearImportState = false,
        string? finalDestinationPath = null,
        string? plannedDestinationFolder = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Works on all sessions at once rather than on one id, moving the matched sessions to
    /// ConnectSessionState.Interrupted.
    /// </summary>
    Task MarkOpenSessionsAsInterruptedAsync(CancellationToken cancellationToken = default);
}
