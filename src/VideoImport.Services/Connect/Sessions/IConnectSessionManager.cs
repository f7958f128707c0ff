using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Sessions;

/// <summary>
/// Owns the Connect session lifecycle: creation, manifest registration, chunk
/// ordering, completion, cancellation, and result listing. Enforces every
/// chunk rule (unknown file IDs, chunk overruns past the manifest size,
/// chunks declared for an already-completed file). Tests call the public
/// surface directly without any HTTP, storage, or Kestrel dependency.
/// </summary>
public interface IConnectSessionManager
{
	/// <summary>
	/// Creates an Active session for the given device, idempotent on
	/// (<paramref name="deviceId"/>, <paramref name="idempotencyKey"/>). A repeated call
	/// with the same key returns the existing session (retried).
	/// </summary>
	Task<ConnectSessionRecord> CreateSessionAsync(string deviceId, string profileId,
		string idempotencyKey, CancellationToken cancellationToken = default);

	/// <summary>
	/// Pre-creates one Pending file record per entry in <paramref name="items"/>
	/// (expected size + filename + timestamp only — content/SHA arrive later per
	/// file). Rejected if the session is not Active.
	/// </summary>
	Task RegisterManifestAsync(string sessionId, string deviceId,
		IReadOnlyList<ManifestFileItem> items, CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns the device's own session projected for a re-pair status poll.
	/// Throws <see cref="ConnectSessionNotFoundException"/> for an
	/// unknown or cross-device session ID.
	/// </summary>
	Task<ConnectSessionRecord> GetSessionAsync(string sessionId, string deviceId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns a file record for the device-facing download (daily fallback). Throws
	/// <see cref="ConnectFileNotFoundException"/> for an unknown file, or
	/// <see cref="ConnectSessionNotFoundException"/> for a session/file mismatch.
	/// </summary>
	Task<ConnectFileRecord> GetFileAsync(string sessionId, string deviceId, string fileId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Appends one chunk. Throws <see cref="ConnectFileNotFoundException"/> if the file
	/// ID is unknown or already Complete (late-chunk rejection), and
	/// <see cref="InvalidOperationException"/> for an offset out of order (caller maps to 409).
	/// </summary>
	Task<long> ProcessChunkAsync(string sessionId, string deviceId, string fileId,
		long offset, Stream chunkStream, long chunkLength, string chunkSha256,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Verifies the part file's SHA-256 + size and stages the file record (Pending Import).
	/// Throws <see cref="ConnectFileNotFoundException"/>/<see cref="ConnectChecksumMismatchException"/>.
	/// </summary>
	Task<ConnectFileRecord> CompleteFileAsync(string sessionId, string deviceId, string fileId,
		string clientSha256, long sizeBytes, CancellationToken cancellationToken = default);

	/// <summary>
	/// Cancels an Active session.
	/// </summary>
	Task CancelSessionAsync(string sessionId, string deviceId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns all staged and known files for a session, including duplicate
	/// statuses, for the iPhone application report.
	/// </summary>
	Task<IReadOnlyList<ConnectFileRecord>> GetSessionResultsAsync(string sessionId, string deviceId,
		CancellationToken cancellationToken = default);
}
