/*
 * Brings persisted transfer sessions to a settled state, for example after the app stops in the
 * middle of a receive. ReconcileAsync walks every stored session and passes each file that is not
 * yet in a terminal state to ReconcileFileAsync. That method decides the file's outcome in a fixed
 * order: a cancelled session first, then what DestinationVerifier finds on disk, then whether a
 * part file exists, then the recorded offset and state. Each file decision is written to the
 * database before the session's own state is recomputed from a fresh read of its files. The
 * returned report counts updated sessions and files that ended verified, interrupted or failed.
 */
using VideoImport.Services.Connect.Import;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Storage;

namespace VideoImport.Services.Connect.Recovery;

public sealed class ConnectSessionReconciler : IConnectSessionReconciler
{
    public const string InterruptedMessage = "Recebimento interrompido pelo encerramento do app. Arquivo temporário preservado; o telefone pode retomar.";
    public const string MissingPartMessage = "Arquivo temporário não encontrado no disco.";
    public const string NoDestinationMessage = "Sem caminho de destino registrado e sem arquivo temporário; não foi possível confirmar o arquivo no destino.";
    public const string SessionCancelledMessage = "Sessão cancelada antes da conclusão.";
    private readonly IConnectDatabase _database;
    private readonly IConnectStorageManager _storage;
    private readonly DestinationVerifier _verifier;

    /// <summary>
    /// When no verifier is passed, a default DestinationVerifier is created, so callers only need
    /// to supply one to substitute its behaviour.
    /// </summary>
    public ConnectSessionReconciler(IConnectDatabase database, IConnectStorageManager storage, DestinationVerifier? verifier = null)
    {
        _database = database;
        _storage = storage;
        _verifier = verifier ?? new DestinationVerifier();
    }

    /// <summary>
    /// Files in these states are skipped by ReconcileAsync, and a session only counts as Completed
    /// once every one of its files is in one of them.
    /// </summary>
    public static bool IsTerminal(ConnectFileTransferState state)
        => state is ConnectFileTransferState.Failed
            or ConnectFileTransferState.Cancelled
            or ConnectFileTransferState.Interrupted
            or ConnectFileTransferState.Skipped
            or ConnectFileTransferState.ImportedVerified;

    /// <summary>
    /// Files moved to Cancelled are written to the database but not counted in any field of the
    /// report.
    /// </summary>
    public async Task<ConnectReconciliationReport> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        var sessionsUpdated = 0;
        var verified = 0;
        var interrupted = 0;
        var failed = 0;

        var sessions = await _database.GetAllSessionsAsync(cancellationToken);
        foreach (var session in sessions)
        {
            // Cancellation is checked once per session, so a session whose files are already being
            // reconciled is finished before the token is honoured.
            cancellationToken.ThrowIfCancellationRequested();
            var files = await _database.GetFilesForSessionAsync(session.SessionId, cancellationToken);

            foreach (var file in files.Where(f => !IsTerminal(f.TransferState)))
            {
                var outcome = await ReconcileFileAsync(session, file, cancellationToken);
                switch (outcome)
                {
                    case ConnectFileTransferState.ImportedVerified:
                        verified++;
                        break;
                    case ConnectFileTransferState.Interrupted:
                        interrupted++;
                        break;
                    case ConnectFileTransferState.Failed:
                        failed++;
                        break;
                }
            }

            // The files are read again because the list above still holds the states from before
            // reconciliation, and resolving from it would leave the session Interrupted.
            var refreshed = await _database.GetFilesForSessionAsync(session.SessionId, cancellationToken);
            var newState = ResolveSessionState(session, refreshed);
            if (newState != session.State)
            {
                await _database.UpdateSessionStateAsync(session.SessionId, newState, cancellationToken);
                sessionsUpdated++;
            }
        }

        return new ConnectReconciliationReport(sessionsUpdated, verified, interrupted, failed);
    }

    /// <summary>
    /// A cancelled session stays Cancelled. A session with no files, with any file still
    /// non-terminal, or with any Interrupted file becomes Interrupted. Otherwise it becomes
    /// Completed, so a session whose files are [ImportedVerified, Failed] still resolves to
    /// Completed.
    /// </summary>
    private static ConnectSessionState ResolveSessionState(ConnectSessionRecord session, IReadOnlyList<ConnectFileRecord> files)
    {
        if (session.State == ConnectSessionState.Cancelled)
        {
            return ConnectSessionState.Cancelled;
        }

        if (files.Count <= 0 || !files.All(f => IsTerminal(f.TransferState))
            || files.Any(f => f.TransferState == ConnectFileTransferState.Interrupted))
        {
            return ConnectSessionState.Interrupted;
        }

        return ConnectSessionState.Completed;
    }

    private async Task<ConnectFileTransferState> ReconcileFileAsync(
        ConnectSessionRecord session, ConnectFileRecord file, CancellationToken cancellationToken)
    {
        var sessionId = session.SessionId;

        if (session.State == ConnectSessionState.Cancelled)
        {
            await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.Cancelled,
                failureReason: SessionCancelledMessage, cancellationToken: cancellationToken);
            return ConnectFileTransferState.Cancelled;
        }

        // No planned destination is passed, so the verifier has to rely on what is stored in the
        // file record. Any verdict other than Verified or Mismatch falls through to the part-file
        // checks below.
        var disk = await _verifier.CheckAsync(file, plannedDestination: null, cancellationToken);

        switch (disk.Verdict)
        {
            case DiskVerdict.Verified:
                // The file is found already present and verified at disk.Path. The record takes
                // the expected hash as its verified hash and becomes eligible for deletion.
                await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.ImportedVerified,
                    verifiedSha256: file.ExpectedSha256, failureReason: null,
                    importState: ConnectImportResult.ALREADY_PRESENT_VERIFIED.ToString(),
                    destinationRef: Path.GetFileName(disk.Path), deletionEligible: true,
                    finalDestinationPath: disk.Path, plannedDestinationFolder: Path.GetDirectoryName(disk.Path), cancellationToken: cancellationToken);
                // The part file is removed only after the verified state has been saved, so a
                // failed delete leaves a redundant file rather than a record that is wrong.
                TryDeletePart(sessionId, file.FileId);
                return ConnectFileTransferState.ImportedVerified;

            case DiskVerdict.Mismatch:
                await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.Failed,
                    verifiedSha256: null, failureReason: disk.Reason, importState: ConnectImportResult.FAILED.ToString(),
                    plannedDestinationFolder: Path.GetDirectoryName(disk.Path),
                    cancellationToken: cancellationToken);
                return ConnectFileTransferState.Failed;
        }

        // If a part file remains, the phone can resume, so the file is marked Interrupted rather
        // than Failed.
        var hasAnyPart = File.Exists(_storage.GetPartFilePath(sessionId, file.FileId));
        if (hasAnyPart)
        {
            var reason = file.TransferState == ConnectFileTransferState.Interrupted && !string.IsNullOrWhiteSpace(file.FailureReason)
                ? file.FailureReason!
                : InterruptedMessage;
            await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.Interrupted,
                failureReason: reason, cancellationToken: cancellationToken);
            return ConnectFileTransferState.Interrupted;
        }

        // With no part file, a confirmed offset of 0 and a state of Pending or Receiving, nothing
        // was ever written. Such a file is treated as interrupted, not lost.
        if (file.ConfirmedOffset == 0 && (file.TransferState == ConnectFileTransferState.Pending || file.TransferState == ConnectFileTransferState.Receiving))
        {
            await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.Interrupted,
                failureReason: "Recebimento interrompido antes de qualquer dado ser gravado.", cancellationToken: cancellationToken);
            return ConnectFileTransferState.Interrupted;
        }

        var storedDest = DestinationVerifier.BuildStoredDestination(file);
        // The failure reason depends on the record: with no stored destination the file cannot be
        // confirmed at all, while with one the part file is reported missing.
        var failureReason = storedDest is null ? NoDestinationMessage : MissingPartMessage;

        await _database.UpdateFileStateAsync(sessionId, file.FileId, ConnectFileTransferState.Failed,
            verifiedSha256: null, failureReason: failureReason, importState: ConnectImportResult.FAILED.ToString(),
            plannedDestinationFolder: storedDest is null ? null : Path.GetDirectoryName(storedDest), cancellationToken: cancellationToken);

        return ConnectFileTransferState.Failed;
    }

    /// <summary>
    /// IO and access errors are swallowed because the file is already recorded as verified. A part
    /// file that is left behind does not change that outcome.
    /// </summary>
    private void TryDeletePart(string sessionId, string fileId)
    {
        try
        {
            _storage.DeletePartFile(sessionId, fileId);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
