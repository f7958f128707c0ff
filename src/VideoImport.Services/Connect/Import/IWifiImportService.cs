using VideoImport.Models;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Models;

namespace VideoImport.Services.Connect.Import;

public interface IWifiImportService
{
    /// <summary>
    /// Imports every file of <paramref name="sessionId"/> that finished the full-file
    /// SHA-256 verification, running the exact same copy/validation/SQLite pipeline as a
    /// cable-connected iPhone/iPad import. <paramref name="categories"/> resolves the
    /// planned destination per item; pass an empty list when no category exists yet.
    /// </summary>
    Task<IReadOnlyList<ConnectFileRecord>> ImportVerifiedFilesAsync(
        string sessionId,
        string deviceId,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports just one file, so the phone can trigger importing the file it just
    /// finished sending without waiting for the rest of the batch (the per-file
    /// equivalent of what <see cref="ImportVerifiedFilesAsync"/> does for a whole session).
    /// </summary>
    Task ImportSingleFileAsync(
        string sessionId,
        string deviceId,
        string fileId,
        DeviceProfile profile,
        IReadOnlyList<Category> categories,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fire-and-forget variant of <see cref="ImportSingleFileAsync"/>: the caller returns
    /// immediately instead of waiting for the whole import to finish.
    /// </summary>
    void EnqueueFileImport(
        string sessionId,
        string deviceId,
        string fileId,
        Func<IReadOnlyList<DeviceProfile>> profilesProvider,
        Func<IReadOnlyList<Category>> categoriesProvider);

    /// <summary>
    /// Applies the user's decision for a file waiting on a conflict —
    /// <list type="bullet">
    ///   <item><see cref="ConflictResolutionAction.Overwrite"/>: copies to the existing destination.</item>
    ///   <item><see cref="ConflictResolutionAction.Rename"/>: picks a unique name via the normal conflict rules.</item>
    ///   <item><see cref="ConflictResolutionAction.Skip"/>: leaves the file out without touching the disk.</item>
    /// </list>
    /// </summary>
    Task ResolveConflictAsync(
        string sessionId,
        string fileId,
        ConflictResolutionAction action,
        Func<IReadOnlyList<DeviceProfile>> profilesProvider,
        Func<IReadOnlyList<Category>> categoriesProvider,
        CancellationToken cancellationToken = default);
}
