/*
 * Mirrors the receiver's current transfer on screen. The constructor subscribes six handlers to
 * the event hub and Dispose removes them. Each handler goes through OnUi to the dispatcher
 * captured at construction, so Files and the bound properties change only on that thread.
 * OnSessionCreated replaces _session and clears the list, and every later event is checked against
 * _session's id, so events for any other session are dropped. The manifest adds one item per file
 * and progress and state events update the matching item, while the three conflict commands and
 * CancelSession call the import service, the session manager and the storage manager.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoImport.Models;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Import;
using VideoImport.Services.Connect.Models;
using VideoImport.Services.Connect.Sessions;
using VideoImport.Services.Connect.Storage;

namespace VideoImport.ViewModels;

/// <summary>
/// Tela de recebimento: onde o receptor escuta e, para a sessão atual do celular, um item por arquivo
/// com progresso e estado. Segue o hub de eventos na thread da UI; conflitos são resolvidos e a sessão
/// é cancelada por aqui.
/// </summary>
public sealed partial class ConnectReceivingViewModel : ObservableObject, IDisposable
{
    private readonly ConnectTransferEventHub _eventHub;
    private readonly ConnectSessionManager _sessionManager;
    private readonly WifiImportService _importService;
    private readonly ConnectStorageManager _storageManager;
    private readonly Func<IReadOnlyList<DeviceProfile>> _profilesProvider;
    private readonly Func<IReadOnlyList<Category>> _categoriesProvider;
    private readonly Action<string> _clipboardWriter;
    private readonly Action<string>? _folderOpener;
    /// <summary>
    /// CurrentDispatcher belongs to the thread that runs the constructor. OnUi posts to it, so the
    /// view model has to be created on the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Only one session is tracked at a time. It is set only by OnSessionCreated and read by Find,
    /// by the handlers' id checks and by CancelSessionAsync.
    /// </summary>
    private ConnectSessionRecord? _session;

    public ObservableCollection<ReceivingFileItemViewModel> Files { get; } = new();

    [ObservableProperty]
    private string serverUrl = "Receptor desligado.";

    [ObservableProperty]
    private string profileName = "";

    [ObservableProperty]
    private string sessionStatus = "Nenhum envio em andamento.";

    /// <summary>
    /// Each change re-evaluates CancelSessionCommand, whose CanExecute is this property.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelSessionCommand))]
    private bool isSessionActive;

    public ConnectReceivingViewModel(
        ConnectTransferEventHub eventHub,
        ConnectSessionManager sessionManager,
        WifiImportService importService,
        ConnectStorageManager storageManager,
        Func<IReadOnlyList<DeviceProfile>> profilesProvider,
        Func<IReadOnlyList<Category>> categoriesProvider,
        Action<string> clipboardWriter,
        Action<string>? folderOpener = null)
    {
        _eventHub = eventHub;
        _sessionManager = sessionManager;
        _importService = importService;
        _storageManager = storageManager;
        _profilesProvider = profilesProvider;
        _categoriesProvider = categoriesProvider;
        _clipboardWriter = clipboardWriter;
        _folderOpener = folderOpener;

        // The hub holds these handlers, and through them this instance, until Dispose removes
        // them.
        _eventHub.SessionCreated += OnSessionCreated;
        _eventHub.ManifestReceived += OnManifestReceived;
        _eventHub.ChunkProgress += OnChunkProgress;
        _eventHub.FileStateChanged += OnFileStateChanged;
        _eventHub.SessionStateChanged += OnSessionStateChanged;
        _eventHub.ConflictDetected += OnConflictDetected;
    }

    public void SetServerInfo(string url, string profileName)
    {
        ServerUrl = url;
        ProfileName = profileName;
    }

    private void OnUi(Action action)
    {
        // Runs at once when already on the UI thread. Otherwise BeginInvoke queues the action
        // without waiting, so the raising thread carries on, and queued events run in the order
        // they were posted.
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Returns null both for another session and for an unknown file id; every caller then does
    /// nothing.
    /// </summary>
    private ReceivingFileItemViewModel? Find(string sessionId, string fileId) =>
        _session?.SessionId == sessionId ? Files.FirstOrDefault(f => f.FileId == fileId) : null;

    private void OnSessionCreated(ConnectSessionRecord session) => OnUi(() =>
    {
        _session = session;
        // The previous session's items are dropped even if that session had not finished.
        Files.Clear();
        IsSessionActive = true;
        SessionStatus = "Celular conectado: aguardando a lista de arquivos.";
    });

    private void OnManifestReceived(string sessionId, IReadOnlyList<ConnectFileRecord> files) => OnUi(() =>
    {
        if (_session?.SessionId != sessionId) return;
        foreach (var file in files)
        {
            // A missing planned folder is shown as empty text.
            Files.Add(new ReceivingFileItemViewModel(sessionId, file.FileId, file.Name, file.SizeBytes,
                file.PlannedDestinationFolder ?? "", _clipboardWriter, _folderOpener));
        }
        SessionStatus = $"Recebendo {files.Count} arquivo(s).";
    });

    private void OnChunkProgress(string sessionId, string fileId, long confirmedOffset, long totalBytes) =>
        OnUi(() => Find(sessionId, fileId)?.UpdateProgress(confirmedOffset));

    private void OnFileStateChanged(string sessionId, string fileId, ConnectFileTransferState state, string? importState,
        string? failureReason, string? finalDestinationPath, string? plannedDestinationFolder) => OnUi(() =>
    {
        var item = Find(sessionId, fileId);
        if (item is null) return;
        // Null arguments leave the current values, so an event carrying only a state keeps the
        // earlier reason and paths.
        if (failureReason is not null) item.FailureReason = failureReason;
        if (finalDestinationPath is not null) item.FinalDestinationPath = finalDestinationPath;
        if (plannedDestinationFolder is not null) item.PlannedDestinationFolder = plannedDestinationFolder;

        switch (state)
        {
            case ConnectFileTransferState.ImportedVerified:
                // Forces full progress whatever offset was last reported.
                item.UpdateProgress(item.SizeBytes);
                // importState is compared with the enum member names through nameof, so the string
                // must match exactly; null or any other value shows "Salvo".
                item.SetState(importState switch
                {
                    nameof(ConnectImportResult.RENAMED_ON_CONFLICT) => "Salvo (renomeado)",
                    nameof(ConnectImportResult.ALREADY_PRESENT_VERIFIED) => "Já existia (idêntico)",
                    _ => "Salvo",
                }, Brushes.Green, completed: true);
                break;
            case ConnectFileTransferState.Conflicted:
                item.SetState("Conflito: já existe no destino", Brushes.Goldenrod, conflict: true);
                break;
            case ConnectFileTransferState.Skipped:
                item.SetState("Ignorado", Brushes.DimGray, completed: true);
                break;
            case ConnectFileTransferState.Failed:
                item.SetState("Falhou", Brushes.Red, completed: true);
                break;
            case ConnectFileTransferState.Cancelled:
                item.SetState("Cancelado", Brushes.DarkRed, completed: true);
                break;
            case ConnectFileTransferState.Interrupted:
                item.SetState("Interrompido", Brushes.DarkOrange);
                break;
            case ConnectFileTransferState.Receiving:
                item.SetState("Recebendo", Brushes.DodgerBlue);
                break;
            case ConnectFileTransferState.Pending:
                item.SetState("Aguardando", Brushes.Gray);
                break;
            default:
                // The remaining states are grouped: Verifying and AwaitingVerification, Verified,
                // and any other state read as importing, all in steel blue.
                item.SetState(state switch
                {
                    ConnectFileTransferState.Verifying or ConnectFileTransferState.AwaitingVerification => "Verificando",
                    ConnectFileTransferState.Verified => "Verificado",
                    _ => "Importando",
                }, Brushes.SteelBlue);
                break;
        }
    });

    private void OnSessionStateChanged(string sessionId, ConnectSessionState state) => OnUi(() =>
    {
        if (_session?.SessionId != sessionId) return;
        // Only Pending and Receiving keep cancelling enabled; any other state disables the
        // command.
        IsSessionActive = state is ConnectSessionState.Pending or ConnectSessionState.Receiving;
        // A state without its own message keeps the current status text.
        SessionStatus = state switch
        {
            ConnectSessionState.Completed => "Envio concluído.",
            ConnectSessionState.Cancelled => "Envio cancelado.",
            ConnectSessionState.Interrupted => "Envio interrompido.",
            _ => SessionStatus,
        };
    });

    private void OnConflictDetected(string sessionId, string fileId, string fileName, string existingPath, string proposedPath) => OnUi(() =>
    {
        var item = Find(sessionId, fileId);
        if (item is null) return;
        // This event sets the reason itself, while the Conflicted case in OnFileStateChanged keeps
        // whatever reason was set before.
        item.FailureReason = $"Já existe um arquivo diferente em {existingPath}.";
        item.SetState("Conflito: já existe no destino", Brushes.Goldenrod, conflict: true);
    });

    /// <summary>
    /// The bound item arrives as the command parameter. The toolkit drops the Async suffix, so the
    /// generated commands are OverwriteCommand, RenameCommand and SkipCommand.
    /// </summary>
    [RelayCommand]
    private Task OverwriteAsync(ReceivingFileItemViewModel item) => ResolveAsync(item, ConflictResolutionAction.Overwrite);

    [RelayCommand]
    private Task RenameAsync(ReceivingFileItemViewModel item) => ResolveAsync(item, ConflictResolutionAction.Rename);

    [RelayCommand]
    private Task SkipAsync(ReceivingFileItemViewModel item) => ResolveAsync(item, ConflictResolutionAction.Skip);

    private async Task ResolveAsync(ReceivingFileItemViewModel? item, ConflictResolutionAction action)
    {
        // Nothing happens for a null item or one that is not in conflict.
        if (item is null || !item.IsConflict) return;
        // On success this text stays until a later hub event replaces it.
        item.SetState("Resolvendo conflito...", Brushes.SteelBlue);
        try
        {
            await _importService.ResolveConflictAsync(item.SessionId, item.FileId, action, _profilesProvider, _categoriesProvider);
        }
        catch (Exception ex)
        {
            // Any failure puts the conflict state back with the exception's message, so the user
            // can choose again.
            item.FailureReason = ex.Message;
            item.SetState("Conflito: já existe no destino", Brushes.Goldenrod, conflict: true);
        }
    }

    [RelayCommand(CanExecute = nameof(IsSessionActive))]
    private async Task CancelSessionAsync()
    {
        // Kept in a local so that a SessionCreated handled during the await cannot change which
        // session's files are deleted.
        var session = _session;
        if (session is null) return;
        try
        {
            await _sessionManager.CancelSessionAsync(session.SessionId, session.DeviceId);
        }
        catch (Exception ex)
        {
            // On failure the temporary files stay and IsSessionActive is left as it was.
            SessionStatus = "Não foi possível cancelar: " + ex.Message;
            return;
        }

        // As partes recebidas não servem mais; uma ainda aberta por uma importação em curso fica.
        try { _storageManager.DeleteSessionTempFiles(session.SessionId); }
        catch (IOException) { }
    }

    /// <summary>
    /// Removes the hub's references to this instance. It neither cancels the session nor clears
    /// Files.
    /// </summary>
    public void Dispose()
    {
        _eventHub.SessionCreated -= OnSessionCreated;
        _eventHub.ManifestReceived -= OnManifestReceived;
        _eventHub.ChunkProgress -= OnChunkProgress;
        _eventHub.FileStateChanged -= OnFileStateChanged;
        _eventHub.SessionStateChanged -= OnSessionStateChanged;
        _eventHub.ConflictDetected -= OnConflictDetected;
    }
}
