namespace VideoImport.Services.Connect.Storage;

/// <summary>
/// Owns Connect's temporary staging area. Appends chunk bytes to a
/// per-file part file for the lifetime of the transfer, verifies the finished file's
/// SHA-256 against the expected value, and removes every temp file belonging to a
/// stopped session regardless of outcome.
/// </summary>
public interface IConnectStorageManager
{
	/// <summary>Absolute path of the Connect incoming directory.</summary>
	string IncomingDirectory { get; }

	/// <summary>Deterministic path of the part file for <paramref name="fileId"/>.</summary>
	string GetPartFilePath(string sessionId, string fileId);

	/// <summary>
	/// Appends <paramref name="chunkStream"/> for the named file after verifying the
	/// chunk SHA-256. Returns the cumulative byte count after the append.
	/// </summary>
	Task<long> WriteChunkAsync(string sessionId, string fileId, long offset,
		Stream chunkStream, long chunkLength, string expectedChunkSha256,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Independently recomputes the part file's SHA-256 and byte count, comparing both
	/// against the client-provided manifest values. The <c>sizeBytes</c> check is the
	/// authoritative one against manifest truncation — the chunk-level
	/// SHA-256 check alone cannot catch a coherently-but-truncated client send.
	/// Returns (matched, failureReason) rather than throwing for an ordinary mismatch.
	/// </summary>
	Task<(bool Matched, string? FailureReason)> VerifyPartFileSha256Async(string sessionId,
		string fileId, string expectedSha256, long expectedSizeBytes,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Deletes one part file after its contents have been verified and imported by
	/// the ordinary pipeline. The final imported video is not a staging file.
	/// </summary>
	void DeletePartFile(string sessionId, string fileId);

	/// <summary>Removes every staging path for a stopped session. Missing paths are not errors.</summary>
	void DeleteSessionTempFiles(string sessionId);

	/// <summary>False when fewer than <paramref name="requiredBytes"/> are available for staging.</summary>
	bool CheckDiskSpace(long requiredBytes);
}
