/*
 * Imports files that arrived over Wi-Fi: each one is staged as a temporary part file in the inbox,
 * and this code moves it to the destination chosen by the profile, verifies its SHA-256, and
 * records the outcome. Background queueing, direct calls, batch imports and conflict resolution
 * all take the same per-session semaphore, so imports within one session never overlap. Each then
 * calls the shared core routine. That routine works out the destination, applies the duplicate
 * policy and runs a one-item TransferService. Every terminal outcome goes through a Record helper,
 * which writes the database row, raises an event and may mark the session Completed.
 */
using System.Collections.Concurrent;
using System.IO;
using VideoImport.Models;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Storage;
using VideoImport.Services.Discovery;
using VideoImport.Services.Sources;
using VideoImport.Services.Sources.Wifi;
using VideoImport.Services.Transfer;
using VideoImport.Services.Validation;

namespace VideoImport.Services.Connect.Import;

public class WifiImportService : IWifiImportService
{
    /// <summary>
    /// Failure reason stored when the part file is gone and the destination check cannot settle the
    /// file's state.
    /// </summary>
    private const string MissingPartMessage = "Arquivo temporário não encontrado no disco.";

    private readonly IConnectDatabase _database;
    private readonly IConnectStorageManager _storageManager;
    private readonly DestinationResolver _destinationResolver;
    /// <summary>
    /// Optional, so every notification below is written as a null-conditional call and simply does
    /// nothing without a hub.
    /// </summary>
    private readonly IConnectTransferEvents? _eventHub;

    /// <summary>
    /// One semaphore of count 1 per session id. It is created on first use by LockSessionAsync and
    /// shared by every entry point for that session.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionLocks = new();
    /// <summary>
    /// Supplies the token for background imports queued by EnqueueFileImport; callers of the other
    /// methods pass their own tokens.
    /// </summary>
    private readonly CancellationTokenSource _serviceCts = new();
    private readonly DestinationVerifier _verifier = new();

    public WifiImportService(
        IConnectDatabase database,
        IConnectStorageManager storageManager,
        DestinationResolver? destinationResolver = null,
        IConnectTransferEvents? eventHub = null)
    {
        _database = database;
        _storageManager = storageManager;
        // A default DestinationResolver is built when none is injected.
        _destinationResolver = destinationResolver ?? new DestinationResolver();
        _eventHub = eventHub;
    }

    public void EnqueueFileImport(
        string sessionId,
        string deviceId,
        string fileId,
        Func<IReadOnlyList<DeviceProfile>> profilesProvider,
        Func<IReadOnlyList<Category>> categoriesProvider)
    {
        // Fire-and-forget: the caller returns at once. Errors inside the try are caught and handed
        // to RecoverAfterUnexpectedErrorAsync, because nothing observes the task.
        _ = Task.Run(async () =>
        {
            // The lock is taken before the try, so the catch only covers work done while holding
            // it.
            using var sessionLock = await LockSessionAsync(sessionId, _serviceCts.Token);

            try
            {
                var session = await _database.GetSessionAsync(sessionId, _serviceCts.Token);
                if (session == null || session.State == ConnectSessionState.Cancelled)
                    return;

                // Profiles are read through a delegate at run time, so the list in force when the
                // task runs is used, not the list at enqueue time.
                var profile = profilesProvider().FirstOrDefault(p => p.Id == session.ProfileId);
                if (profile == null)
                {
                    // With no matching profile no destination can be resolved. The file may still
                    // already sit verified on disk, so the verifier gets the last word before the
                    // file is marked Failed.
                    var pending = await _database.GetFileAsync(sessionId, fileId, CancellationToken.None);
                    if (pending == null || pending.TransferState == ConnectFileTransferState.ImportedVerified)
                        return;

                    // A null planned destination leaves it to the verifier to decide which path to
                    // check.
                    if (await TryFinalizeFromDiskAsync(pending, null, CancellationToken.None))
                        return;

                    await RecordFailedAsync(sessionId, fileId, "profile_missing", null, CancellationToken.None);
                    return;
                }

                var categories = categoriesProvider();
                await ImportSingleFileCoreAsync(sessionId, deviceId, fileId, profile, categories, _serviceCts.Token);
            }
            catch (Exception ex)
            {
                await RecoverAfterUnexpectedErrorAsync(sessionId, fileId, ex.Message);
            }
        });
    }

    /// <inheritdoc />
    public async Task ImportSingleFileAsync(
        string sessionId,
        string deviceId,
        string fileId,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        CancellationToken cancellationToken = default)
    {
        using var sessionLock = await LockSessionAsync(sessionId, cancellationToken);
        await ImportSingleFileCoreAsync(sessionId, deviceId, fileId, profile, categories, cancellationToken);
    }

    /// <summary>Holds the session's lock, the one the queued imports take, until the result is disposed.</summary>
    private async Task<IDisposable> LockSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        var sem = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
        await sem.WaitAsync(cancellationToken);
        return new SessionLock(sem);
    }

    /// <summary>
    /// Core import, and the caller must already hold the session lock. It re-reads the session and
    /// file, resolves the destination and handles an existing file there. It then marks the row
    /// Importing, copies and validates through TransferService, and maps the item status to a
    /// recorded outcome. askUser is non-null only when a user's conflict answer is being applied.
    /// </summary>
    private async Task ImportSingleFileCoreAsync(
        string sessionId,
        string deviceId,
        string fileId,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        CancellationToken cancellationToken,
        Func<string, DuplicateUserChoice>? askUser = null)
    {
        var session = await _database.GetSessionAsync(sessionId, cancellationToken);
        if (session == null || session.State == ConnectSessionState.Cancelled)
            return;

        var file = await _database.GetFileAsync(sessionId, fileId, cancellationToken);
        if (file == null || file.TransferState == ConnectFileTransferState.Cancelled)
            return;

        // Already imported and verified: re-running is a no-op, so duplicate queue entries are
        // harmless.
        if (file.TransferState == ConnectFileTransferState.ImportedVerified)
            return;

        var resolutionInput = BuildResolutionInput(file);
        // The current UTC time is passed in along with the file's metadata, profile and categories
        // to produce the final path.
        var resolution = _destinationResolver.Resolve(resolutionInput, profile, categories, DateTime.UtcNow);

        var plannedDestination = resolution.FinalPath;
        var destDir = Path.GetDirectoryName(plannedDestination)!;
        var partFilePath = _storageManager.GetPartFilePath(sessionId, file.FileId);

        // A missing part file can mean an earlier attempt already moved it. The destination is
        // checked before the file is declared failed.
        if (!File.Exists(partFilePath))
        {
            if (await TryFinalizeFromDiskAsync(file, plannedDestination, cancellationToken))
                return;

            await RecordFailedAsync(sessionId, file.FileId, MissingPartMessage, destDir, CancellationToken.None);
            return;
        }

        try
        {
            // Best effort: the part file's write time is set to the capture date, and any failure
            // is ignored so the import goes on.
            File.SetLastWriteTimeUtc(partFilePath, file.CaptureDateUtc);
        }
        catch
        {
        }

        Directory.CreateDirectory(destDir);

        var wasRenamed = false;

        // Name collision. A destination with the same hash (compared case-insensitively) counts as
        // already imported. Otherwise the profile's duplicate policy decides: Ask without an
        // answer, Skip, or Rename. Any other policy falls through to the transfer with the path
        // unchanged.
        if (File.Exists(plannedDestination))
        {
            var existingHash = await DestinationVerifier.ComputeSha256Async(plannedDestination, cancellationToken);
            if (string.Equals(existingHash, file.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                await RecordImportedAsync(
                    sessionId,
                    file,
                    plannedDestination,
                    ConnectImportResult.ALREADY_PRESENT_VERIFIED,
                    CancellationToken.None);
                return;
            }

            // Ask with no answer available: the file is parked as Conflicted and the method
            // returns. CheckAndCompleteSessionAsync is not called, and Conflicted is not a
            // finished state, so the session stays open until ResolveConflictAsync runs.
            if (profile.DuplicatePolicy == DuplicatePolicy.Ask && askUser == null)
            {
                await _database.UpdateFileStateAsync(
                    sessionId,
                    file.FileId,
                    ConnectFileTransferState.Conflicted,
                    failureReason: "Arquivo com mesmo nome e conteúdo diferente já existe no destino. Aguardando ação do usuário.",
                    importState: ConnectImportResult.PENDING_USER_ACTION.ToString(),
                    destinationRef: Path.GetFileName(plannedDestination),
                    finalDestinationPath: null,
                    plannedDestinationFolder: destDir,
                    cancellationToken: cancellationToken);

                _eventHub?.NotifyConflictDetected(
                    sessionId,
                    file.FileId,
                    file.Name,
                    plannedDestination,
                    plannedDestination);

                _eventHub?.NotifyFileStateChanged(
                    sessionId,
                    file.FileId,
                    ConnectFileTransferState.Conflicted,
                    ConnectImportResult.PENDING_USER_ACTION.ToString(),
                    "Aguardando ação do usuário.",
                    plannedDestinationFolder: destDir);

                return;
            }

            if (profile.DuplicatePolicy == DuplicatePolicy.Skip)
            {
                await RecordSkippedAsync(sessionId, file.FileId, "Ignorado conforme política do perfil.", plannedDestination, CancellationToken.None);
                return;
            }

            if (profile.DuplicatePolicy == DuplicatePolicy.Rename)
            {
                // For example, if clip.mp4 exists the new target becomes clip (1).mp4 in the same
                // folder, so destDir stays valid.
                plannedDestination = GenerateUniqueFileName(plannedDestination);
                wasRenamed = true;
            }
        }

        // Importing is written before the copy starts, so an interruption leaves a visible
        // in-progress row rather than the earlier state.
        await _database.UpdateFileStateAsync(
            sessionId,
            file.FileId,
            ConnectFileTransferState.Importing,
            destinationRef: Path.GetFileName(plannedDestination),
            finalDestinationPath: null,
            plannedDestinationFolder: destDir,
            cancellationToken: cancellationToken);

        _eventHub?.NotifyFileStateChanged(
            sessionId,
            file.FileId,
            ConnectFileTransferState.Importing,
            plannedDestinationFolder: destDir);

        // The part file is wrapped as a one-item source. TransferService then reads from the inbox
        // copy instead of the device, and the capture date serves as its write time.
        var virtualSource = new SourceFile
        {
            Name = file.Name,
            SourceIdentifier = partFilePath,
            SizeBytes = file.SizeBytes,
            LastWriteTime = file.CaptureDateUtc,
        };

        var tempProvider = new WifiInboxSourceProvider(_storageManager.IncomingDirectory, new[] { virtualSource });
        // TransferService gets its provider from a factory, so this factory hands back the
        // one-file provider whatever profile it is given.
        var tempFactory = new CustomSourceProviderFactory(tempProvider);

        // The validator returns this file's expected hash for any path it is asked about. It only
        // ever sees this one item.
        var validator = new Sha256FileValidator(_ => file.ExpectedSha256);
        var conflictResolver = new DuplicatePolicyResolver();

        var transferService = new TransferService(
            tempFactory,
            validator,
            conflictResolver);

        var transferItem = new TransferItem
        {
            Name = file.Name,
            SourceIdentifier = partFilePath,
            SourceDisplay = file.SourceRelativePath,
            SizeBytes = file.SizeBytes,
            FileDate = file.CaptureDateUtc,
            DestinationPath = plannedDestination
        };

        // Progress and log callbacks are empty. The outcome is read back from transferItem.Status
        // afterwards.
        await transferService.TransferAsync(
            profile,
            new[] { transferItem },
            new Progress<TransferProgress>(),
            _ => { },
            askUser!,
            cancellationToken);

        switch (transferItem.Status)
        {
            case TransferStatus.Validated:
                // The transfer's own conflict handling can choose a different final path. Example:
                // planned a.mp4 but finalized as a (1).mp4 gives RENAMED_ON_CONFLICT, as does a
                // rename done earlier at the Rename policy.
                var fp = transferItem.FinalDestinationPath ?? plannedDestination;
                var result = (wasRenamed || !string.Equals(fp, plannedDestination, StringComparison.OrdinalIgnoreCase))
                    ? ConnectImportResult.RENAMED_ON_CONFLICT
                    : ConnectImportResult.IMPORTED_VERIFIED;

                await RecordImportedAsync(sessionId, file, fp, result, CancellationToken.None);
                break;

            default:
                // Before a failure is recorded, the destination is checked. A verified copy there
                // still counts as imported, and a mismatch is recorded as failed by the verifier's
                // own reason.
                if (await TryFinalizeFromDiskAsync(file, plannedDestination, CancellationToken.None))
                    break;

                await RecordNonValidatedOutcomeAsync(sessionId, file, transferItem, plannedDestination, destDir);
                break;
        }
    }

    /// <summary>
    /// Maps every non-Validated transfer status to a persisted state. Only Cancelled leaves the
    /// file resumable, as Interrupted. Every other status ends as Skipped or Failed.
    /// </summary>
    private async Task RecordNonValidatedOutcomeAsync(
        string sessionId,
        ConnectFileRecord file,
        TransferItem transferItem,
        string plannedDestination,
        string destDir)
    {
        switch (transferItem.Status)
        {
            case TransferStatus.Skipped:
                await RecordSkippedAsync(
                    sessionId,
                    file.FileId,
                    "Ignorado: já existe no destino um arquivo diferente.",
                    plannedDestination,
                    CancellationToken.None);
                break;

            case TransferStatus.Cancelled:
                // RecordInterruptedAsync does not check for session completion, and Interrupted is
                // not a finished state, so the session stays open for a retry.
                await RecordInterruptedAsync(
                    sessionId,
                    file.FileId,
                    "Importação interrompida antes da conclusão. Arquivo temporário preservado para nova tentativa.",
                    destDir,
                    CancellationToken.None);
                break;

            case TransferStatus.Copied:
                await RecordFailedAsync(
                    sessionId,
                    file.FileId,
                    "Cópia concluída, mas a validação não foi confirmada. Nada foi consolidado no destino.",
                    destDir,
                    CancellationToken.None);
                break;

            case TransferStatus.Pending:
            case TransferStatus.Copying:
                await RecordFailedAsync(
                    sessionId,
                    file.FileId,
                    "Importação não concluída.",
                    destDir,
                    CancellationToken.None);
                break;

            default:
                // Statuses not listed above store the transfer's error message when it has one,
                // and a generic message otherwise.
                await RecordFailedAsync(
                    sessionId,
                    file.FileId,
                    transferItem.ErrorMessage ?? "Falha na cópia/validação do arquivo.",
                    destDir,
                    CancellationToken.None);
                break;
        }
    }

    /// <inheritdoc />
    public async Task ResolveConflictAsync(
        string sessionId,
        string fileId,
        ConflictResolutionAction action,
        Func<IReadOnlyList<DeviceProfile>> profilesProvider,
        Func<IReadOnlyList<Category>> categoriesProvider,
        CancellationToken cancellationToken = default)
    {
        using var sessionLock = await LockSessionAsync(sessionId, cancellationToken);
        var session = await _database.GetSessionAsync(sessionId, cancellationToken);
        if (session == null || session.State == ConnectSessionState.Cancelled)
            return;

        var file = await _database.GetFileAsync(sessionId, fileId, cancellationToken);
        if (file == null) return;

        if (action == ConflictResolutionAction.Skip)
        {
            // The part file is removed before the row is marked Skipped, so a skipped conflict
            // leaves no temporary data behind.
            _storageManager.DeletePartFile(sessionId, fileId);

            await _database.UpdateFileStateAsync(
                sessionId,
                fileId,
                ConnectFileTransferState.Skipped,
                failureReason: "Ignorado pelo usuário.",
                importState: ConnectImportResult.SKIPPED_UNVERIFIED.ToString(),
                cancellationToken: cancellationToken);

            _eventHub?.NotifyFileStateChanged(
                sessionId,
                fileId,
                ConnectFileTransferState.Skipped,
                importState: ConnectImportResult.SKIPPED_UNVERIFIED.ToString(),
                failureReason: "Ignorado pelo usuário.",
                plannedDestinationFolder: file.PlannedDestinationFolder);

            await CheckAndCompleteSessionAsync(sessionId, cancellationToken);
            return;
        }

        // Null-conditional on the provider's result: a null profile list, like a missing profile,
        // makes the call a silent no-op that leaves the file Conflicted.
        var profile = profilesProvider()?.FirstOrDefault(p => p.Id == session.ProfileId);
        if (profile == null)
            return;

        var categories = categoriesProvider();

        // A copy is made so the provider's profile object is never changed. Only the properties
        // listed here are carried over, and any other DeviceProfile property takes its default in
        // the copy.
        var modifiedProfile = new DeviceProfile
        {
            Id = profile.Id,
            Name = profile.Name,
            DestinationRoot = profile.DestinationRoot,
            DestinationStructure = profile.DestinationStructure,
            DateSource = profile.DateSource,
            DuplicatePolicy = action == ConflictResolutionAction.Overwrite ? DuplicatePolicy.Ask : DuplicatePolicy.Rename,
            DefaultCategoryId = profile.DefaultCategoryId,
            DestinationRules = profile.DestinationRules,
            SourceType = profile.SourceType
        };

        await ImportSingleFileCoreAsync(
            sessionId,
            session.DeviceId,
            fileId,
            modifiedProfile,
            categories,
            cancellationToken,
            action == ConflictResolutionAction.Overwrite ? _ => DuplicateUserChoice.Overwrite : null);
    }

    /// <summary>
    /// Marks the session Completed once every file is ImportedVerified, Failed, Skipped or
    /// Cancelled. An empty file list also satisfies All and completes the session. Any Verified,
    /// Importing, Conflicted or Interrupted file keeps it open.
    /// </summary>
    private async Task CheckAndCompleteSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        var files = await _database.GetFilesForSessionAsync(sessionId, cancellationToken);
        var allProcessed = files.All(f =>
            f.TransferState == ConnectFileTransferState.ImportedVerified ||
            f.TransferState == ConnectFileTransferState.Failed ||
            f.TransferState == ConnectFileTransferState.Skipped ||
            f.TransferState == ConnectFileTransferState.Cancelled);

        if (allProcessed)
        {
            // CancellationToken.None makes sure a completion detected here is persisted even if
            // the caller's operation was cancelled.
            await _database.UpdateSessionStateAsync(sessionId, ConnectSessionState.Completed, CancellationToken.None);
            _eventHub?.NotifySessionStateChanged(sessionId, ConnectSessionState.Completed);
        }
    }

    /// <summary>
    /// Processa arquivos ainda em estado Verified (sem importar no disco).
    /// </summary>
    public async Task<IReadOnlyList<ConnectFileRecord>> ImportVerifiedFilesAsync(
        string sessionId,
        string deviceId,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        CancellationToken cancellationToken = default)
    {
        // The device id must match the session's, or the whole batch is refused with an exception.
        var session = await _database.GetSessionAsync(sessionId, cancellationToken);
        if (session == null || session.DeviceId != deviceId)
            throw new UnauthorizedAccessException("Sessão inválida ou pertencente a outro dispositivo.");

        var files = await _database.GetFilesForSessionAsync(sessionId, cancellationToken);
        // A snapshot taken before the lock. The core re-reads each file under the lock and skips
        // any that have since been imported or cancelled.
        var toImport = files.Where(f => f.TransferState == ConnectFileTransferState.Verified).ToList();

        using var sessionLock = await LockSessionAsync(sessionId, cancellationToken);
        foreach (var file in toImport)
        {
            // Cancellation stops the loop between files. The files already handled keep their
            // recorded outcomes, and the refreshed list is still returned.
            if (cancellationToken.IsCancellationRequested) break;
            await ImportSingleFileCoreAsync(sessionId, deviceId, file.FileId, profile, categories, cancellationToken);
        }

        return await _database.GetFilesForSessionAsync(sessionId, cancellationToken);
    }

    /// <summary>
    /// Last resort for background imports. After an unexpected exception the file is either settled
    /// from disk or put back to Verified, so ImportVerifiedFilesAsync will pick it up again. The
    /// error message is kept as the failure reason.
    /// </summary>
    private async Task RecoverAfterUnexpectedErrorAsync(string sessionId, string fileId, string message)
    {
        try
        {
            var file = await _database.GetFileAsync(sessionId, fileId, CancellationToken.None);
            if (file == null || file.TransferState == ConnectFileTransferState.ImportedVerified)
                return;

            if (await TryFinalizeFromDiskAsync(file, null, CancellationToken.None))
                return;

            await _database.UpdateFileStateAsync(
                sessionId,
                fileId,
                ConnectFileTransferState.Verified,
                failureReason: message,
                importState: null,
                cancellationToken: CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Settles a file from what the verifier finds at the destination. Verified records an
    /// already-present import and Mismatch records a failure; both return true. Any other verdict
    /// returns false so the caller carries on with its own handling.
    /// </summary>
    private async Task<bool> TryFinalizeFromDiskAsync(
        ConnectFileRecord file,
        string? plannedDestination,
        CancellationToken cancellationToken)
    {
        var check = await _verifier.CheckAsync(file, plannedDestination, cancellationToken);
        switch (check.Verdict)
        {
            case DiskVerdict.Verified:
                await RecordImportedAsync(
                    file.SessionId,
                    file,
                    check.Path!,
                    ConnectImportResult.ALREADY_PRESENT_VERIFIED,
                    CancellationToken.None);
                return true;

            case DiskVerdict.Mismatch:
                await RecordFailedAsync(
                    file.SessionId,
                    file.FileId,
                    check.Reason!,
                    Path.GetDirectoryName(check.Path!),
                    CancellationToken.None);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Central success path. It writes ImportedVerified with the expected hash and final path, then
    /// deletes the part file, sends the event and checks whether the session is now complete.
    /// </summary>
    private async Task RecordImportedAsync(string sessionId, ConnectFileRecord file, string finalPath, ConnectImportResult importResult, CancellationToken cancellationToken)
    {
        var importState = importResult.ToString();
        var destDir = Path.GetDirectoryName(finalPath);

        await _database.UpdateFileStateAsync(
            sessionId,
            file.FileId,
            ConnectFileTransferState.ImportedVerified,
            file.ExpectedSha256,
            null,
            importState,
            Path.GetFileName(finalPath),
            true,
            true,
            false,
            finalPath,
            destDir,
            cancellationToken);

        // Deleting the part file is best effort. IO and access errors are ignored so a locked
        // temporary file cannot undo a recorded successful import.
        try
        {
            _storageManager.DeletePartFile(sessionId, file.FileId);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        _eventHub?.NotifyFileStateChanged(
            sessionId,
            file.FileId,
            ConnectFileTransferState.ImportedVerified,
            importState: importState,
            finalDestinationPath: finalPath,
            plannedDestinationFolder: destDir);

        await CheckAndCompleteSessionAsync(sessionId, CancellationToken.None);
    }

    /// <summary>
    /// Every failure path ends here. It also runs the completion check, since Failed counts as
    /// finished.
    /// </summary>
    private async Task RecordFailedAsync(string sessionId, string fileId, string reason, string? plannedDestinationFolder, CancellationToken cancellationToken)
    {
        await _database.UpdateFileStateAsync(
            sessionId,
            fileId,
            ConnectFileTransferState.Failed,
            failureReason: reason,
            importState: ConnectImportResult.FAILED.ToString(),
            plannedDestinationFolder: plannedDestinationFolder,
            cancellationToken: cancellationToken);

        _eventHub?.NotifyFileStateChanged(
            sessionId,
            fileId,
            ConnectFileTransferState.Failed,
            importState: ConnectImportResult.FAILED.ToString(),
            failureReason: reason,
            plannedDestinationFolder: plannedDestinationFolder);

        await CheckAndCompleteSessionAsync(sessionId, CancellationToken.None);
    }

    /// <summary>
    /// Keeps the planned file name and folder with the Skipped row, so the conflicting destination
    /// can be shown later.
    /// </summary>
    private async Task RecordSkippedAsync(string sessionId, string fileId, string reason, string plannedDestination, CancellationToken cancellationToken)
    {
        var destDir = Path.GetDirectoryName(plannedDestination);
        await _database.UpdateFileStateAsync(
            sessionId,
            fileId,
            ConnectFileTransferState.Skipped,
            failureReason: reason,
            importState: ConnectImportResult.SKIPPED_UNVERIFIED.ToString(),
            destinationRef: Path.GetFileName(plannedDestination),
            plannedDestinationFolder: destDir,
            cancellationToken: cancellationToken);

        _eventHub?.NotifyFileStateChanged(
            sessionId,
            fileId,
            ConnectFileTransferState.Skipped,
            importState: ConnectImportResult.SKIPPED_UNVERIFIED.ToString(),
            failureReason: reason,
            plannedDestinationFolder: destDir);

        await CheckAndCompleteSessionAsync(sessionId, CancellationToken.None);
    }

    /// <summary>
    /// Unlike the other Record helpers, this one skips the completion check because the file can
    /// still be retried.
    /// </summary>
    private async Task RecordInterruptedAsync(string sessionId, string fileId, string reason, string? plannedDestinationFolder, CancellationToken cancellationToken)
    {
        await _database.UpdateFileStateAsync(
            sessionId,
            fileId,
            ConnectFileTransferState.Interrupted,
            failureReason: reason,
            importState: null,
            plannedDestinationFolder: plannedDestinationFolder,
            cancellationToken: cancellationToken);

        _eventHub?.NotifyFileStateChanged(
            sessionId,
            fileId,
            ConnectFileTransferState.Interrupted,
            importState: null,
            failureReason: reason,
            plannedDestinationFolder: plannedDestinationFolder);
    }

    /// <summary>
    /// Stored orientation codes map 1 to Landscape and 2 to Portrait. Any other value, including 0,
    /// maps to Unknown.
    /// </summary>
    private static DestinationResolutionInput BuildResolutionInput(ConnectFileRecord file)
    {
        return new DestinationResolutionInput
        {
            FileName = file.Name,
            SourceFolderPath = file.SourceRelativePath,
            FileDate = file.CaptureDateUtc,
            Orientation = file.Orientation switch
            {
                1 => VideoOrientation.Landscape,
                2 => VideoOrientation.Portrait,
                _ => VideoOrientation.Unknown
            }
        };
    }

    /// <summary>
    /// Appends an increasing counter before the extension until a free name is found. Example: with
    /// a.mp4 and a (1).mp4 present, the result is a (2).mp4 in the same folder.
    /// </summary>
    private static string GenerateUniqueFileName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path)!;
        var ext = Path.GetExtension(path);
        int counter = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(dir, $"{name} ({counter}){ext}");
            counter++;
        } while (File.Exists(candidate));
        return candidate;
    }

    /// <summary>
    /// Gives TransferService a fixed source provider. The base factory is built with null, and
    /// Create ignores the profile.
    /// </summary>
    private sealed class CustomSourceProviderFactory : SourceProviderFactory
    {
        private readonly ISourceProvider _provider;

        public CustomSourceProviderFactory(ISourceProvider provider)
            : base(null)
        {
            _provider = provider;
        }

        public override ISourceProvider Create(DeviceProfile profile) => _provider;
    }

    /// <summary>
    /// Disposable handle from LockSessionAsync. Disposing it releases the session's semaphore once,
    /// letting the next waiter for that session proceed.
    /// </summary>
    private sealed class SessionLock(SemaphoreSlim sem) : IDisposable
    {
        public void Dispose() => sem.Release();
    }
}
