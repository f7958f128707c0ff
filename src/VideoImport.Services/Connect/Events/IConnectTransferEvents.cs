/*
 * Declares the notification contract for phone-to-PC transfers, with six events and six Notify
 * methods that pair one-to-one and take the same arguments. Code that advances a transfer calls
 * the Notify methods as sessions, manifests, chunks, files and conflicts change. Listeners
 * subscribe to the matching events.
 */
using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Events;

public interface IConnectTransferEvents
{
    event Action<ConnectSessionRecord>? SessionCreated;
    event Action<string /*sessionId*/, IReadOnlyList<ConnectFileRecord>>? ManifestReceived;
    /// <summary>
    /// Both values are byte counts of the same file, so progress is confirmedOffset / totalBytes;
    /// for example, 5242880 of 10485760 is half.
    /// </summary>
    event Action<string /*sessionId*/, string /*fileId*/, long /*confirmedOffset*/, long /*totalBytes*/>? ChunkProgress;
    /// <summary>
    /// The four trailing strings default to null in NotifyFileStateChanged, so a caller can report
    /// just the state.
    /// </summary>
    event Action<string /*sessionId*/, string /*fileId*/, ConnectFileTransferState, string? /*importState*/, string? /*failureReason*/, string? /*finalDestinationPath*/, string? /*plannedDestinationFolder*/>? FileStateChanged;
    event Action<string /*sessionId*/, ConnectSessionState>? SessionStateChanged;
    event Action<string /*sessionId*/, string /*fileId*/, string /*fileName*/, string /*existingPath*/, string /*proposedPath*/>? ConflictDetected;

    void NotifySessionCreated(ConnectSessionRecord session);
    void NotifyManifestReceived(string sessionId, IReadOnlyList<ConnectFileRecord> files);
    void NotifyChunkProgress(string sessionId, string fileId, long confirmedOffset, long totalBytes);
    void NotifyFileStateChanged(string sessionId, string fileId, ConnectFileTransferState state, string? importState = null, string? failureReason = null, string? finalDestinationPath = null, string? plannedDestinationFolder = null);
    void NotifySessionStateChanged(string sessionId, ConnectSessionState state);
    void NotifyConflictDetected(string sessionId, string fileId, string fileName, string existingPath, string proposedPath);
}

/// <summary>
/// Used by IWifiImportService.ResolveConflictAsync to apply the user's decision after
/// ConflictDetected.
/// </summary>
public enum ConflictResolutionAction { Overwrite, Rename, Skip }
