/*
 * Runs the Wi-Fi receiver screen. It picks a network interface and port, starts and stops a TLS
 * connect server with mDNS advertising, and exposes pairing, paired-device, transfer and
 * diagnostic state for binding. The constructor builds the shared services around one
 * ConnectTransferEventHub, hands them to the receiving, profiles and history child view models,
 * and subscribes to hub, pairing and OS network-change events. StartServerAsync passes candidate
 * ports one at a time to TryStartServerOnAsync. On the first success, OnServerStartedAsync records
 * the running interface and port, saves them, advertises over mDNS and issues a fresh pairing QR
 * and PIN. Hub events maintain a locked set of active session ids that backs HasActiveTransfer and
 * raises NotificationRequested when a transfer starts or ends, while settings are read through
 * ConfigService.Load at each use and written back with Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;
using VideoImport.Services.Config;
using VideoImport.Services.Connect.Storage;
using VideoImport.Services.Connect.Security;
using VideoImport.Services.Connect.Pairing;
using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Server;
using VideoImport.Services.Connect.Sessions;
using VideoImport.Services.Connect.Events;

namespace VideoImport.ViewModels;

public partial class ConnectViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// First port of the automatic fallback scan in StartServerAsync and the initial value of Port.
    /// </summary>
    public const int DefaultPort = VideoImport.Services.Connect.Lifecycle.ConnectLifecyclePolicy.DefaultPort;
    /// <summary>
    /// Last port tried by the automatic scan, which covers every port from DefaultPort up to and
    /// including this value.
    /// </summary>
    public const int LastFallbackPort = 50210;
    /// <summary>
    /// Shown by PortError and StartServerAsync; the bounds it states match IsValidPort, 1024 to
    /// 65535 inclusive.
    /// </summary>
    public const string PortRangeMessage = "Porta inválida: use um número entre 1024 e 65535.";
    /// <summary>
    /// Winsock native error codes that DescribeBindError compares against
    /// SocketException.NativeErrorCode.
    /// </summary>
    private const int WinErrAccessDenied = 10013;
    private const int WinErrAddressInUse = 10048;
    private const int WinErrAddressNotAvailable = 10049;

    /// <summary>
    /// Upper time limit passed to ReachabilityProbe by RunConnectionTestAsync.
    /// </summary>
    private static readonly TimeSpan ConnectionProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Injected so that tests can replace clipboard and browser access; when these are null, the
    /// constructor supplies the real WPF clipboard and a shell launch.
    /// </summary>
    private readonly System.Action<string> _clipboardWriter;
    private readonly System.Action<string> _urlOpener;
    private readonly TlsCertificateService _certService;
    private readonly DeviceCredentialsStore _credentialsStore;
    private readonly PairingManager _pairingManager;
    private readonly ConnectDatabase _database;
    private readonly ConnectStorageManager _storageManager;
    private readonly ConnectSessionManager _sessionManager;
    private readonly VideoImport.Services.Connect.Import.WifiImportService _importService;
    private readonly VideoImport.Services.Connect.Recovery.ConnectSessionReconciler _reconciler;
    private readonly VideoImport.Services.Connect.Discovery.MdnsDiscoveryService _mdnsService;
    private readonly VideoImport.Services.Config.ConfigService _configService;
    /// <summary>
    /// Source of raw interface descriptors, called by SafeReadDescriptors at each refresh.
    /// </summary>
    private readonly System.Func<System.Collections.Generic.IEnumerable<VideoImport.Services.Connect.Hosting.NetworkInterfaceDescriptor>> _descriptorProvider;
    /// <summary>
    /// Dispatcher of the thread that built the view model; RunOnUi and ScheduleInterfaceRefresh
    /// marshal work onto it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Kept in fields so that Dispose can unsubscribe the same delegate instances from the static
    /// NetworkChange events.
    /// </summary>
    private readonly System.Net.NetworkInformation.NetworkAddressChangedEventHandler _addressChangedHandler;
    private readonly System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler _availabilityChangedHandler;
    private readonly ConnectTransferEventHub _eventHub;

    /// <summary>
    /// Assigned only after a successful StartAsync; StopServerAsync and Dispose clear it.
    /// </summary>
    private ConnectServer? _server;
    /// <summary>
    /// Loaded at construction and stays null if loading failed, which blocks StartServerAsync,
    /// pairing renewal and the connection test.
    /// </summary>
    private ServerTlsIdentity? _tlsIdentity;
    /// <summary>
    /// Created on the first pairing renewal and reused afterwards; _qrSecondsRemaining counts down
    /// from 300 on each tick.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _qrTimer;
    private int _qrSecondsRemaining;
    /// <summary>
    /// Secret from the latest QR payload, replaced at each renewal.
    /// </summary>
    private string? _currentPairingSecret;
    /// <summary>
    /// Interface id saved in config, used to preselect an interface while the receiver is stopped.
    /// </summary>
    private string? _preferredInterfaceId;
    /// <summary>
    /// Interface the server is bound to. It is kept apart from SelectedInterface so that a refresh
    /// or a user selection while running does not change the address shown and advertised.
    /// </summary>
    private VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate? _runningInterface;
    /// <summary>
    /// Set by OnPortChanged; when true, StartServerAsync tries only Port instead of scanning.
    /// </summary>
    private bool _portChosenManually;
    /// <summary>
    /// True while RefreshNetworkInterfaces reassigns SelectedInterface, so that
    /// OnSelectedInterfaceChanged does not save automatic choices.
    /// </summary>
    private bool _suppressSave;
    /// <summary>
    /// Guards against a second start while the awaited attempts of a first one are still running.
    /// </summary>
    private bool _isStarting;
    /// <summary>
    /// Makes ReconcileOnceAsync call the reconciler at most once for this view model instance, even
    /// across several start attempts.
    /// </summary>
    private bool _reconciledThisProcess;
    /// <summary>
    /// Set by Dispose; ScheduleInterfaceRefresh checks it both before queuing and when the queued
    /// refresh runs.
    /// </summary>
    private bool _disposed;

    [ObservableProperty]
    private int selectedTabIndex;

    /// <summary>
    /// Every computed property listed depends on IsServerRunning, so each toggle raises change
    /// notifications for all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditSettings), nameof(ToggleButtonText), nameof(StatusBrush), nameof(CopyableAddress), nameof(AddressDisplay), nameof(ConnectionTestUrl), nameof(TestUrlDisplay), nameof(CanTestConnection))]
    private bool isServerRunning;

    [ObservableProperty]
    private string statusMessage = "Receptor Wi-Fi desligado.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    private bool isStatusError;

    /// <summary>
    /// Any change also runs OnPortChanged, which marks the port as manually chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PortError))]
    private int port = DefaultPort;

    /// <summary>
    /// Port the server actually bound, which can differ from Port after the fallback scan.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CopyableAddress), nameof(AddressDisplay), nameof(ConnectionTestUrl), nameof(TestUrlDisplay))]
    private int effectivePort;

    [ObservableProperty]
    private string connectionTestResult = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTestConnection))]
    private bool isConnectionTestRunning;

    [ObservableProperty]
    private ObservableCollection<VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate> availableInterfaces = new();

    /// <summary>
    /// Assigning it runs OnSelectedInterfaceChanged, which saves the id unless _suppressSave is
    /// set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InterfaceWarning))]
    private VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate? selectedInterface;

    [ObservableProperty]
    private string pcName = Environment.MachineName;

    [ObservableProperty]
    private string spkiFingerprint = "";

    [ObservableProperty]
    private string formattedFingerprint = "";

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? qrCodeImage;

    [ObservableProperty]
    private string manualPinCode = "";

    [ObservableProperty]
    private string qrCountdownText = "";

    [ObservableProperty]
    private ObservableCollection<PendingPairingRequest> pendingApprovals = new();

    [ObservableProperty]
    private ObservableCollection<PairedDevice> pairedDevices = new();

    [ObservableProperty]
    private ObservableCollection<ReceivingFileItemViewModel> activeTransfers = new();

    [ObservableProperty]
    private string diagnosticSummary = "Aguardando ativação do receptor.";

    [ObservableProperty]
    private string firewallInstruction = "";

    [ObservableProperty]
    private string interfaceDiagnostics = "";

    /// <summary>"Iniciar com o Windows (na bandeja)": grava <see cref="VideoImport.Models.AppConfig.ConnectStartWithWindows"/>.</summary>
    [ObservableProperty]
    private bool startWithWindows;

    /// <summary>
    /// Port and interface can be edited only while the receiver is stopped.
    /// </summary>
    public bool CanEditSettings => !IsServerRunning;

    public string ToggleButtonText => IsServerRunning ? "Parar receptor" : "Iniciar receptor";

    public string PortError => IsValidPort(Port) ? "" : PortRangeMessage;

    /// <summary>
    /// The patterns are checked in order, so an interface that is both loopback and virtual gets
    /// the loopback warning.
    /// </summary>
    public string InterfaceWarning => SelectedInterface switch
    {
        null => "",
        { IsLoopback: true } => "Somente testes neste PC: celulares não conseguem alcançar esta interface.",
        { IsVirtual: true } => "Atenção: interface virtual (VMware/VirtualBox/Hyper-V/VPN). Celulares normalmente não alcançam este endereço; prefira o Wi-Fi ou a Ethernet física.",
        _ => ""
    };

    /// <summary>
    /// The error color takes priority over the running state; green appears only when running
    /// without an error.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush => IsStatusError
        ? System.Windows.Media.Brushes.Firebrick
        : (IsServerRunning ? System.Windows.Media.Brushes.ForestGreen : System.Windows.Media.Brushes.DimGray);

    /// <summary>
    /// Reads _runningInterface, which raises no notification itself; OnServerStartedAsync and
    /// StopServerAsync set or clear it before IsServerRunning changes, so the refreshed value is
    /// correct.
    /// </summary>
    public string CopyableAddress => IsServerRunning && _runningInterface is not null
        ? $"{_runningInterface.Address}:{EffectivePort}"
        : "";

    /// <summary>
    /// An empty CopyableAddress means the receiver is stopped, so a placeholder is shown instead.
    /// </summary>
    public string AddressDisplay => CopyableAddress.Length > 0 ? CopyableAddress : "Ative o receptor para ver o endereço.";

    public string ConnectionTestUrl => IsServerRunning && _runningInterface is not null
        ? $"https://{_runningInterface.Address}:{EffectivePort}/v1/info"
        : "";

    public string TestUrlDisplay => ConnectionTestUrl.Length > 0 ? ConnectionTestUrl : "Ative o receptor para gerar a URL de teste.";

    /// <summary>
    /// False while a probe runs, so that RunConnectionTestAsync cannot overlap itself.
    /// </summary>
    public bool CanTestConnection => IsServerRunning && !IsConnectionTestRunning;

    /// <summary>
    /// Passed as a delegate to the session manager, the server and the receiving view model, so
    /// each of their calls reloads the configuration.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<VideoImport.Models.DeviceProfile> GetExposedProfiles()
    {
        try
        {
            var config = _configService.Load();
            // Profiles without a destination root are dropped first, so an exposed or default id
            // that points at such a profile yields nothing.
            var all = (config.Profiles ?? new System.Collections.Generic.List<VideoImport.Models.DeviceProfile>())
                .Where(p => !string.IsNullOrWhiteSpace(p.DestinationRoot))
                .ToList();

            // Saved exposed ids form a set; duplicates and a null list are both harmless.
            var exposedIds = new System.Collections.Generic.HashSet<string>(
                config.WifiExposedProfileIds ?? new System.Collections.Generic.List<string>());
            // Sem padrão salvo, vale o mesmo padrão que a aba "Perfis Wi-Fi" mostra: o primeiro perfil elegível.
            var defaultId = (all.FirstOrDefault(p => p.Id == config.WifiDefaultProfileId) ?? all.FirstOrDefault())?.Id;
            // The default profile is always exposed, even when it is absent from the saved list.
            // Example: eligible A and C, saved exposed ids {C}, no saved default: the default
            // falls to A and the result is [A, C] in config order.
            if (!string.IsNullOrWhiteSpace(defaultId))
            {
                exposedIds.Add(defaultId);
            }

            return all.Where(p => exposedIds.Contains(p.Id)).ToList();
        }
        catch
        {
            // Any failure while loading config yields no exposed profiles instead of an exception
            // in the caller.
            return System.Array.Empty<VideoImport.Models.DeviceProfile>();
        }
    }

    public System.Collections.Generic.IReadOnlyList<VideoImport.Models.Category> GetCategories()
    {
        try
        {
            // A null category list becomes an empty list, and load errors give an empty array.
            return _configService.Load().Categories ?? new System.Collections.Generic.List<VideoImport.Models.Category>();
        }
        catch
        {
            return System.Array.Empty<VideoImport.Models.Category>();
        }
    }
    /// <summary>
    /// Raised on the UI thread when a new session is created and the auto-open setting is on; the
    /// argument is the receiving child view model.
    /// </summary>
    public event System.Action<ConnectReceivingViewModel>? AutoOpenReceivingRequested;

    public ConnectTransferEventHub EventHub => _eventHub;
    public ConnectReceivingViewModel ReceivingVm { get; }
    public ConnectProfilesViewModel ProfilesVm { get; }
    public ConnectHistoryViewModel HistoryVm { get; }

    /// <summary>
    /// Parameterless entry point: every dependency falls back to its real system implementation.
    /// </summary>
    public ConnectViewModel() : this(null, null, null, null)
    {
    }

    /// <param name="configService">Serviço de configuração (injetado nos testes para isolar o caminho do JSON).</param>
    /// <param name="descriptorProvider">Fonte das interfaces de rede. Padrão: leitura real do sistema.</param>
    /// <param name="clipboardWriter">Escrita na área de transferência. Padrão: <see cref="Clipboard.SetText"/>.</param>
    /// <param name="urlOpener">Abertura de URL. Padrão: <see cref="System.Diagnostics.Process.Start(System.Diagnostics.ProcessStartInfo)"/> com <see cref="System.Diagnostics.ProcessStartInfo.UseShellExecute"/>.</param>
    public ConnectViewModel(
        VideoImport.Services.Config.ConfigService? configService,
        System.Func<System.Collections.Generic.IEnumerable<VideoImport.Services.Connect.Hosting.NetworkInterfaceDescriptor>>? descriptorProvider,
        System.Action<string>? clipboardWriter = null,
        System.Action<string>? urlOpener = null)
    {
        // Each null argument is replaced by the real implementation, so tests can substitute only
        // what they need.
        _configService = configService ?? new VideoImport.Services.Config.ConfigService();
        _descriptorProvider = descriptorProvider
            ?? (() => VideoImport.Services.Connect.Hosting.NetworkInterfaceSelector.ReadSystemDescriptors());
        _clipboardWriter = clipboardWriter
            ?? (text => System.Windows.Clipboard.SetText(text));
        _urlOpener = urlOpener
            ?? (url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }));
        // Captures the creating thread's dispatcher, so the view model has to be built on the UI
        // thread for the marshalling in RunOnUi and ScheduleInterfaceRefresh to reach it.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Loaded before the RefreshNetworkInterfaces call below, which uses it to preselect the
        // saved interface.
        _preferredInterfaceId = LoadPreferredInterfaceId();
        // This assignment runs OnStartWithWindowsChanged, which finds the value already saved and
        // returns without touching the registry.
        StartWithWindows = _configService.Load().ConnectStartWithWindows;

        // One event hub is shared by the session manager, import service, receiving view model and
        // this class, so all of them see the same session and transfer events.
        _eventHub = new ConnectTransferEventHub();
        _certService = new TlsCertificateService();
        _credentialsStore = new DeviceCredentialsStore();
        _pairingManager = new PairingManager(_credentialsStore);
        _database = new ConnectDatabase();
        _storageManager = new ConnectStorageManager();
        // Profiles and categories are passed as delegates, not values, so each session reads the
        // current configuration.
        _sessionManager = new ConnectSessionManager(_database, _storageManager, _eventHub, () => GetExposedProfiles(), () => GetCategories());
        _importService = new VideoImport.Services.Connect.Import.WifiImportService(_database, _storageManager, null, _eventHub);
        _reconciler = new VideoImport.Services.Connect.Recovery.ConnectSessionReconciler(_database, _storageManager);
        _mdnsService = new VideoImport.Services.Connect.Discovery.MdnsDiscoveryService();
        ProfilesVm = new ConnectProfilesViewModel(_configService, null,
            () => RunInMainWindow(vm => vm.EditProfileCommand),
            () => RunInMainWindow(vm => vm.NewProfileCommand));
        ReceivingVm = new ConnectReceivingViewModel(_eventHub, _sessionManager, _importService, _storageManager, () => GetExposedProfiles(), () => GetCategories(), _clipboardWriter);
        HistoryVm = new ConnectHistoryViewModel(_database, _clipboardWriter);

        // Hub and pairing handlers are attached before any server exists, so no event from the
        // first server is missed.
        _eventHub.SessionCreated += OnEventHubSessionCreated;
        WireLifecycleEvents();

        _pairingManager.OnPairingRequested += OnPairingRequested;

        // Both OS events only queue a refresh, because NetworkChange raises them off the UI
        // thread.
        _addressChangedHandler = (_, _) => ScheduleInterfaceRefresh();
        _availabilityChangedHandler = (_, _) => ScheduleInterfaceRefresh();
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += _addressChangedHandler;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += _availabilityChangedHandler;

        // Fills AvailableInterfaces and PairedDevices, which TryAutoStartReceiverAsync reads for
        // its decision and which supply display names for notifications.
        RefreshNetworkInterfaces();
        RefreshPairedDevices();
        // A failure here only sets an error status; construction still completes, with
        // _tlsIdentity left null.
        InitializeCertificates();

        // Started without awaiting, so the constructor returns while history loads.
        HistoryVm.LoadHistoryAsync();
    }

    /// <summary>O editor de perfis existe na janela principal: ela é mostrada (pode estar na bandeja) e o comando roda nela.</summary>
    private static void RunInMainWindow(Func<MainViewModel, System.Windows.Input.ICommand> command)
    {
        App.Current.ShowMainWindow();
        // Nothing runs if the main window's DataContext is not a MainViewModel or if the command
        // refuses to execute.
        if (App.Current.MainWindow?.DataContext is MainViewModel vm && command(vm).CanExecute(null)) command(vm).Execute(null);
    }

    private void RunOnUi(Action action)
    {
        // Runs inline when already on the dispatcher thread; otherwise it queues the action
        // asynchronously without waiting.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    private void OnEventHubSessionCreated(VideoImport.Services.Connect.Models.ConnectSessionRecord session)
    {
        // The handler may be called off the UI thread, so RunOnUi moves the config check, the tab
        // switch and the event onto the dispatcher.
        RunOnUi(() =>
        {
            var config = _configService.Load();
            if (config.WifiAutoOpenReceiving)
            {
                // Switches to the first tab before raising AutoOpenReceivingRequested.
                SelectedTabIndex = 0;
                AutoOpenReceivingRequested?.Invoke(ReceivingVm);
            }
        });
    }

    private void InitializeCertificates()
    {
        try
        {
            // Reuses or creates the server certificate. Both fingerprint forms come from the same
            // identity; the hex form is also used for the mDNS prefix, manual pairing and the
            // connection probe.
            _tlsIdentity = _certService.GetOrCreateServerCertificate();
            SpkiFingerprint = _tlsIdentity.SpkiSha256Hex;
            FormattedFingerprint = _tlsIdentity.ReadableFingerprint;
        }
        catch (Exception ex)
        {
            SetStatus("Erro ao carregar certificado TLS: " + ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Lê a interface salva em configuração. Nunca tornaria <see cref="SelectedInterface"/> obrigatório
    /// por si só: só é respeitada depois de validada contra as interfaces encontradas no sistema.
    /// </summary>
    private string? LoadPreferredInterfaceId()
    {
        try
        {
            // Only reads the value; RefreshNetworkInterfaces ignores an id that matches no current
            // candidate.
            return _configService.Load().ConnectLastInterfaceId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void ScheduleInterfaceRefresh()
    {
        if (_disposed) return;
        // BeginInvoke queues the refresh on the UI thread, because it rewrites bound collections.
        _dispatcher.BeginInvoke(() =>
        {
            // Dispose can run between queuing and execution, so the flag is checked again.
            if (!_disposed) RefreshNetworkInterfaces();
        });
    }

    [RelayCommand]
    private void ReloadNetworkInterfaces() => RefreshNetworkInterfaces();

    private void RefreshNetworkInterfaces()
    {
        // A provider failure gives an empty list, which leads to no candidates and a null
        // selection.
        var descriptors = SafeReadDescriptors();
        var selection = VideoImport.Services.Connect.Hosting.NetworkInterfaceSelector.Select(descriptors);

        // Durante uma atualização automática o receptor não está iniciando: não devemos sobrescrever a
        // interface persistida só porque a lista mudou de ordem temporariamente. A transação integral
        // (limpar coleção + escolher) roda com o salvamento suprimido.
        _suppressSave = true;
        try
        {
            // Clearing and refilling keeps the same ObservableCollection instance bound to the
            // view.
            AvailableInterfaces.Clear();
            foreach (var c in selection.Candidates) AvailableInterfaces.Add(c);

            VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate? chosen;
            // While running, the selection follows the bound interface instead of the saved
            // preference.
            if (IsServerRunning && _runningInterface is not null)
            {
                chosen = selection.Candidates.FirstOrDefault(c => c.Equals(_runningInterface));
                // If the bound interface has disappeared, the selection becomes null and the
                // server keeps running; only a warning status is set.
                if (chosen is null)
                {
                    SetStatus(
                        $"Atenção: a interface {_runningInterface.Address} ({_runningInterface.Name}) não está mais disponível. " +
                        "O receptor pode deixar de aceitar conexões. Desative e ative o receptor para usar outra interface.",
                        isError: true);
                }
            }
            else
            {
                // Priority while stopped: the saved id, then the selector's recommendation, then
                // the first candidate; the result is null when there are no candidates.
                chosen = selection.Candidates.FirstOrDefault(c => c.Id == _preferredInterfaceId)
                    ?? selection.Recommended
                    ?? selection.Candidates.FirstOrDefault();
            }
            // Triggers OnSelectedInterfaceChanged, which sees _suppressSave and skips saving.
            SelectedInterface = chosen;
        }
        finally
        {
            // Reset in finally, so an exception during the refresh cannot leave saving disabled
            // for later user selections.
            _suppressSave = false;
        }

        // Runs after the selection settles, so the text reflects the new candidates.
        UpdateInterfaceDiagnostics();
    }

    private List<VideoImport.Services.Connect.Hosting.NetworkInterfaceDescriptor> SafeReadDescriptors()
    {
        try
        {
            return _descriptorProvider().ToList();
        }
        catch (Exception)
        {
            return new List<VideoImport.Services.Connect.Hosting.NetworkInterfaceDescriptor>();
        }
    }

    [RelayCommand]
    public async Task ToggleServerAsync()
    {
        // One command serves the toggle button; the path taken depends only on IsServerRunning at
        // the time of the click.
        if (IsServerRunning) await StopServerAsync();
        else await StartServerAsync();
    }

    public async Task StartServerAsync()
    {
        // Returns silently when the receiver is already running or starting, so repeated clicks do
        // nothing.
        if (IsServerRunning || _isStarting) return;
        // The interface is captured once, so a refresh during the awaits cannot change which one
        // is used.
        var iface = SelectedInterface;
        if (iface is null || _tlsIdentity is null)
        {
            SetStatus("Selecione uma interface de rede válida.", isError: true);
            return;
        }
        // Validated before the scan even in automatic mode, because Port is always the first
        // candidate.
        if (!IsValidPort(Port))
        {
            SetStatus(PortRangeMessage, isError: true);
            return;
        }

        _isStarting = true;
        try
        {
            // Manual mode tries only Port. Automatic mode puts Port first, then every port from
            // DefaultPort to LastFallbackPort in ascending order. Distinct removes the later copy
            // when Port already lies in that range, so with Port equal to DefaultPort + 2 the
            // order is Port, DefaultPort, DefaultPort + 1, DefaultPort + 3 and onward.
            var ports = _portChosenManually
                ? new[] { Port }
                : Enumerable.Range(DefaultPort, LastFallbackPort - DefaultPort + 1).Prepend(Port).Distinct().ToArray();

            var lastMessage = "";
            foreach (var candidatePort in ports)
            {
                // Attempts run one after another, and each failed attempt disposes its own server
                // before the next one starts.
                var attempt = await TryStartServerOnAsync(iface, candidatePort);
                if (attempt.Started)
                {
                    await OnServerStartedAsync(iface, candidatePort);
                    return;
                }

                lastMessage = attempt.Message;
                // A non-retryable error, such as the address no longer existing, ends the scan
                // because another port would fail the same way.
                if (!attempt.Retryable) break;
            }

            // The extra sentence is appended whenever the candidate list held more than one port.
            if (ports.Length > 1)
            {
                lastMessage += $" Também tentei as portas {DefaultPort} a {LastFallbackPort}, sem sucesso.";
            }

            // Leaves the receiver stopped and shows the last attempt's message in both the status
            // line and the diagnostics.
            IsServerRunning = false;
            _runningInterface = null;
            SetStatus(lastMessage, isError: true);
            DiagnosticSummary = "Falha ao iniciar receptor: " + lastMessage;
            UpdateInterfaceDiagnostics();
        }
        finally
        {
            // Cleared in finally, so a thrown exception cannot block later starts.
            _isStarting = false;
        }
    }

    /// <summary>Reconciliação executada apenas na primeira ativação de cada processo.</summary>
    private async Task ReconcileOnceAsync()
    {
        if (_reconciledThisProcess) return;
        // Set before awaiting, so a reconciler that throws is not called again on later starts;
        // its error only goes to DiagnosticSummary.
        _reconciledThisProcess = true;
        try
        {
            await _reconciler.ReconcileAsync();
        }
        catch (Exception ex)
        {
            DiagnosticSummary = "Reconciliação de sessões anteriores falhou: " + ex.Message;
        }
    }

    /// <summary>Pré-checa a porta e tenta subir o receptor por completo em uma porta específica.</summary>
    private async Task<StartAttempt> TryStartServerOnAsync(VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate iface, int port)
    {
        // A port that already has a listener is reported as in use and retryable, without any bind
        // being tried.
        if (IsPortListening(port))
        {
            return new StartAttempt(false, true, DescribePortInUse(port));
        }

        ConnectServer? serverAttempt = null;
        try
        {
            // Database initialization runs on every attempt; ReconcileOnceAsync then reconciles
            // earlier sessions only the first time.
            await _database.InitializeAsync();
            await ReconcileOnceAsync();

            // The server listens only on the selected interface's address, not on every local
            // address.
            var config = new ConnectServerConfig(DesktopId, PcName, port, new System.Net.IPAddress[] { iface.Address });
            serverAttempt = new ConnectServer(config, _tlsIdentity!, _pairingManager, _credentialsStore, _sessionManager, _importService, () => GetExposedProfiles(), () => GetCategories());
            await serverAttempt.StartAsync();
            // Assigned only after StartAsync succeeds, so a failed attempt never leaves a
            // half-started server in the field.
            _server = serverAttempt;
            return new StartAttempt(true, false, "");
        }
        catch (Exception ex)
        {
            // serverAttempt is still null when the failure came before construction, for example
            // in database initialization, and then there is nothing to dispose.
            if (serverAttempt is not null)
            {
                // Disposal errors are swallowed, so the bind error is the one reported.
                await SafeDisposeAsync(serverAttempt);
            }

            // The classification decides whether StartServerAsync moves on to the next port.
            var (retryable, message) = DescribeBindError(ex, port, iface.Address);
            return new StartAttempt(false, retryable, message);
        }
    }

    private async Task OnServerStartedAsync(VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate iface, int port)
    {
        // Running interface and port are set before IsServerRunning, so the address properties
        // notified by that change read the new values.
        _runningInterface = iface;
        EffectivePort = port;
        // Both values are saved so that the next auto-start can reuse this port and interface.
        RememberLastPort(port);
        RememberLastInterface(iface.Id);
        IsServerRunning = true;

        // Compared against the requested Port; for example, Port 50200 busy and a start on 50201
        // gives a suffix that names both.
        var suffix = port != Port ? $" (a porta {Port} estava ocupada; usando a porta {port})" : "";
        SetStatus($"Receptor ativo em https://{iface.Address}:{port}{suffix}");
        // Falls back to "Padrão" when the profiles view model has no default profile selected.
        var profileName = ProfilesVm.SelectedDefaultProfile?.Name ?? "Padrão";
        ReceivingVm.SetServerInfo($"https://{iface.Address}:{port}", profileName);

        try
        {
            // Advertises the desktop id, PC name, port and address, plus the first 8 hex
            // characters of the SPKI hash.
            await _mdnsService.StartAdvertisingAsync(DesktopId, PcName, port, _tlsIdentity!.SpkiSha256Hex.Substring(0, 8), new[] { iface.Address });
            DiagnosticSummary = $"Receptor: Ativo | Interface: {iface.Name} ({iface.Address}) | Porta: {port} | mDNS: Anunciando";
        }
        catch (Exception mdnsEx)
        {
            // An mDNS failure is recorded in the diagnostics but leaves the receiver running.
            DiagnosticSummary = $"Receptor: Ativo | Interface: {iface.Name} ({iface.Address}) | Porta: {port} | mDNS: Falha ({mdnsEx.Message})";
        }

        FirewallInstruction = $"Para permitir conexões do Android pela rede local, certifique-se de que a porta {port} TCP está liberada no Firewall do Windows para redes Privadas. O VideoImport nunca altera o Firewall automaticamente.";

        // Every start issues a fresh QR and PIN, tied to the address and port just bound.
        RenewPairingSecret();
        UpdateInterfaceDiagnostics();
    }

    public async Task StopServerAsync()
    {
        try
        {
            // Advertising is stopped first, then the server is stopped, disposed and released.
            _mdnsService.StopAdvertising();
            if (_server != null)
            {
                await _server.StopAsync();
                await _server.DisposeAsync();
                _server = null;
            }
            // The timer and image are cleared so that no pairing code is shown while the receiver
            // is stopped.
            _qrTimer?.Stop();
            QrCodeImage = null;
            // Cleared before IsServerRunning changes, so the dependent address properties read
            // empty values.
            _runningInterface = null;
            IsServerRunning = false;
            SetStatus("Receptor Wi-Fi desligado.");
            DiagnosticSummary = "Receptor inativo.";
            UpdateInterfaceDiagnostics();
        }
        catch (Exception ex)
        {
            SetStatus("Erro ao parar receptor: " + ex.Message, isError: true);
        }
    }

    [RelayCommand]
    public void RenewPairingSecret()
    {
        var iface = _runningInterface;
        // Needs a running receiver, because both payloads embed the running address and port.
        if (!IsServerRunning || iface is null || _tlsIdentity is null) return;

        var address = $"{iface.Address}:{EffectivePort}";
        // The QR payload carries the base64 SPKI hash; the manual payload carries the hex hash and
        // the readable fingerprint.
        var qrPayload = _pairingManager.GenerateQrPairing(DesktopId, PcName, new[] { address }, _tlsIdentity.SpkiSha256Base64);
        var manualPayload = _pairingManager.GenerateManualPairing(DesktopId, PcName, new[] { address }, _tlsIdentity.SpkiSha256Hex, FormattedFingerprint);

        // Only the QR secret is kept here; the manual short code is shown as the PIN.
        _currentPairingSecret = qrPayload.PairingSecret;
        ManualPinCode = manualPayload.ShortCode;

        try
        {
            // If QR rendering fails, the image is cleared while the manual PIN stays available.
            QrCodeImage = VideoImport.Helpers.QrCodeHelper.GenerateQrBitmap(qrPayload.ToUri());
        }
        catch
        {
            QrCodeImage = null;
        }

        // Validity window in seconds; UpdateCountdownText shows 300 as "05:00".
        _qrSecondsRemaining = 300;
        UpdateCountdownText();

        // Timer and Tick handler are created once and reused by later renewals, so the handler is
        // never attached twice.
        if (_qrTimer == null)
        {
            _qrTimer = new System.Windows.Threading.DispatcherTimer();
            _qrTimer.Interval = TimeSpan.FromSeconds(1);
            _qrTimer.Tick += (_, _) =>
            {
                _qrSecondsRemaining--;
                // At zero the timer stops and the image is removed; 300 ticks at one second each
                // make five minutes.
                if (_qrSecondsRemaining <= 0)
                {
                    _qrTimer.Stop();
                    QrCountdownText = "QR Code expirado. Clique em 'Renovar QR' para gerar outro.";
                    QrCodeImage = null;
                }
                else
                {
                    UpdateCountdownText();
                }
            };
        }
        // Stop followed by Start restarts the one-second interval, so the first tick of a new
        // countdown comes a full second after renewal.
        _qrTimer.Stop();
        _qrTimer.Start();
    }

    private void UpdateCountdownText()
    {
        // Integer division and remainder split the seconds; for example, 125 shows as 02:05.
        var min = _qrSecondsRemaining / 60;
        var sec = _qrSecondsRemaining % 60;
        QrCountdownText = $"Válido por {min:D2}:{sec:D2} (Uso único)";
    }

    private void OnPairingRequested(PendingPairingRequest req)
    {
        // Invoke blocks the calling thread until the UI thread has handled the request; nothing
        // happens when there is no current application.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            // A request whose RequestId is already listed is not added again.
            if (!PendingApprovals.Any(p => p.RequestId == req.RequestId))
            {
                PendingApprovals.Add(req);
            }
        });
    }

    [RelayCommand]
    public void ApproveDevice(PendingPairingRequest req)
    {
        if (req == null) return;
        // The pairing manager is updated first, then the list is rebuilt from the credentials
        // store so the new device appears.
        _pairingManager.ApprovePairing(req.RequestId);
        PendingApprovals.Remove(req);
        RefreshPairedDevices();
    }

    [RelayCommand]
    public void RejectDevice(PendingPairingRequest req)
    {
        if (req == null) return;
        _pairingManager.RejectPairing(req.RequestId);
        PendingApprovals.Remove(req);
    }

    [RelayCommand]
    public void RevokeDevice(PairedDevice? device)
    {
        if (device == null) return;
        // The device is removed from the store, and the list is rebuilt from it.
        _credentialsStore.RevokeDevice(device.DeviceId);
        RefreshPairedDevices();
    }

    [RelayCommand]
    public void RefreshPairedDevices()
    {
        // Rebuilt from the store each time, keeping the same collection instance bound.
        PairedDevices.Clear();
        foreach (var dev in _credentialsStore.GetAllDevices())
        {
            PairedDevices.Add(dev);
        }
    }

    [RelayCommand]
    private void CopyAddress()
    {
        // Copies nothing while stopped, because the address is empty then.
        if (IsServerRunning) CopyText(CopyableAddress, "Endereço copiado");
    }

    [RelayCommand]
    private void CopyTestUrl()
    {
        if (IsServerRunning) CopyText(ConnectionTestUrl, "URL de teste copiada");
    }

    [RelayCommand]
    private void OpenTestUrl()
    {
        // The URL is empty while stopped, so nothing is opened.
        if (!IsServerRunning) return;
        try
        {
            _urlOpener(ConnectionTestUrl);
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível abrir o navegador: " + ex.Message, isError: true);
        }
    }

    [RelayCommand]
    private async Task RunConnectionTestAsync()
    {
        var iface = _runningInterface;
        // Returns when a probe is already running, the receiver is stopped or no certificate is
        // loaded.
        if (!CanTestConnection || iface is null || _tlsIdentity is null) return;

        IsConnectionTestRunning = true;
        ConnectionTestResult = "Testando a conexão com o receptor...";
        try
        {
            // The probe receives the running address, the effective port, the expected hex SPKI
            // hash and the timeout; its message is shown as returned.
            var result = await VideoImport.Services.Connect.Diagnostics.ReachabilityProbe.ProbeAsync(
                iface.Address.ToString(),
                EffectivePort,
                _tlsIdentity.SpkiSha256Hex,
                ConnectionProbeTimeout);
            ConnectionTestResult = result.Message;
        }
        finally
        {
            // Reset in finally, so the test button comes back even if the probe throws.
            IsConnectionTestRunning = false;
        }
    }

    private void CopyText(string text, string successMessage)
    {
        try
        {
            // On success the copied text is repeated in the status line.
            _clipboardWriter(text);
            SetStatus(successMessage + ": " + text);
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível copiar para a área de transferência: " + ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Derived from the lower-cased machine name, for example "vi-desktop-office-pc" for a machine
    /// named OFFICE-PC; the same id is sent to the server config, mDNS and both pairing payloads.
    /// </summary>
    private string DesktopId => "vi-desktop-" + Environment.MachineName.ToLowerInvariant();

    private void SetStatus(string message, bool isError = false)
    {
        // Every status update also sets or clears the error flag, so a plain message removes any
        // earlier error color.
        StatusMessage = message;
        IsStatusError = isError;
    }

    /// <summary>
    /// Bounds are inclusive: 1023 is rejected, while 1024 and 65535 are accepted.
    /// </summary>
    public static bool IsValidPort(int port) => port >= 1024 && port <= 65535;

    /// <summary>Verifica se já existe um listener TCP na porta UMA vez, sem tentar bindar (muito mais seguro e determinístico que retentar o bind logo em seguida).</summary>
    public static bool IsPortListening(int port)
    {
        try
        {
            // Checks listeners on every local address, not only the chosen interface, so a port
            // used anywhere on the machine is skipped.
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(ep => ep.Port == port);
        }
        catch (Exception)
        {
            // If the listeners cannot be read, the port is treated as free and the bind attempt
            // decides.
            return false;
        }
    }

    /// <summary>Traduz uma falha de bind em uma mensagem em português e indica se vale a pena tentar outra porta.</summary>
    public static (bool Retryable, string Message) DescribeBindError(Exception ex, int port, System.Net.IPAddress address)
    {
        // Uses the first SocketException found in the exception chain; without one, the switch
        // falls through to the generic message.
        var socketError = FindNativeSocketError(ex);
        switch (socketError)
        {
            case WinErrAddressInUse: // WSAEADDRINUSE — porta já em uso
                return (true, DescribePortInUse(port));
            case WinErrAccessDenied: // WSAEACCES — permissão negada ou porta reservada pelo Windows
                return (true,
                    $"O Windows não permitiu abrir a porta {port} (permissão negada, porta reservada pelo sistema ou exclusiva de outro programa). " +
                    $"Escolha outra porta ou a interface física. Para ver as faixas reservadas, execute no PowerShell como administrador: " +
                    $"netsh int ipv4 show excludedportrange protocol=tcp");
            case WinErrAddressNotAvailable: // WSAEADDRNOTAVAIL — o IP selecionado não existe mais nesta máquina
                // Not retryable, because the address is the problem and not the port.
                return (false, $"O endereço {address} não está mais disponível nesta interface. Clique em 'Atualizar interfaces' e escolha outra.");
        }

        // Any other error stops the scan and shows the raw exception message.
        return (false, $"Falha ao iniciar o receptor em {address}:{port}: {ex.Message}");
    }

    /// <summary>
    /// Suggests the next port number and a netstat filter; for example, port 50200 suggests 50201
    /// and findstr :50200.
    /// </summary>
    private static string DescribePortInUse(int port) =>
        $"A porta {port} já está em uso por outro programa. Escolha outra porta (ex.: {port + 1}) " +
        $"ou veja quem a usa com: netstat -ano | findstr :{port}";

    private static int? FindNativeSocketError(Exception ex)
    {
        // Walks from the outer exception inward through InnerException until it finds a
        // SocketException or reaches the end of the chain.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketEx)
            {
                return socketEx.NativeErrorCode;
            }
        }

        return null;
    }

    private static async Task SafeDisposeAsync(ConnectServer server)
    {
        try
        {
            // All errors are swallowed, so cleanup of a failed attempt cannot replace the original
            // failure.
            await server.DisposeAsync();
        }
        catch (Exception)
        {
        }
    }

    private void UpdateInterfaceDiagnostics()
    {
        var sb = new StringBuilder();
        // The first line names the running interface and effective port, or states that the
        // receiver is inactive.
        sb.AppendLine(IsServerRunning && _runningInterface is not null
            ? $"Interface em uso: {_runningInterface.Label} | porta efetiva {EffectivePort}"
            : "Interface em uso: nenhuma (receptor inativo)");
        // The next-activation line appears only while stopped, since the running interface stays
        // fixed until a restart.
        if (!IsServerRunning && SelectedInterface is not null)
        {
            sb.AppendLine($"Interface selecionada para a próxima ativação: {SelectedInterface.Label}");
        }
        sb.AppendLine();
        sb.AppendLine("Interfaces candidatas (a pontuação mais alta é recomendada):");
        if (AvailableInterfaces.Count == 0)
        {
            sb.AppendLine("  (nenhuma interface IPv4 ativa encontrada)");
        }
        foreach (var c in AvailableInterfaces)
        {
            // One line for each candidate, with its score, its recommendation flag and the
            // selector's reason.
            sb.AppendLine($"  • {c.Label} | pontuação {c.Score} | {(c.IsRecommended ? "RECOMENDADA" : "não recomendada")}: {c.Reason}");
        }
        // TrimEnd drops the trailing newline left by the last AppendLine.
        InterfaceDiagnostics = sb.ToString().TrimEnd();
    }

    partial void OnPortChanged(int value)
    {
        // Every change marks the port as manual, including programmatic ones;
        // TryAutoStartReceiverAsync saves and restores the flag around its own assignment.
        _portChosenManually = true;
    }

    /// <summary>Grava a escolha e a aplica no registro como o App faz a cada início.</summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        try
        {
            var config = _configService.Load();
            // Skips both the save and the registry write when nothing changed, which is also the
            // path taken by the constructor's initial assignment.
            if (config.ConnectStartWithWindows == value) return;
            config.ConnectStartWithWindows = value;
            _configService.Save(config);
            // The registry entry is written with the current executable's path.
            new VideoImport.Services.Shell.StartupRegistration(new VideoImport.Services.Shell.RegistryRunKeyStore(), Environment.ProcessPath!).SetEnabled(value);
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível alterar o início com o Windows: " + ex.Message, isError: true);
        }
    }

    partial void OnSelectedInterfaceChanged(VideoImport.Services.Connect.Hosting.NetworkInterfaceCandidate? value)
    {
        // Null selections and automatic refreshes are not saved, so only a user choice or a
        // successful start changes the saved interface.
        if (_suppressSave || value is null) return;
        RememberLastInterface(value.Id);
    }

    /// <summary>Grava a interface escolhida (ou em que o receptor subiu) para a próxima ativação e o início automático.</summary>
    private void RememberLastInterface(string interfaceId)
    {
        // The in-memory preference is updated even when saving fails, so later refreshes in this
        // run still prefer it.
        _preferredInterfaceId = interfaceId;
        try
        {
            var config = _configService.Load();
            config.ConnectLastInterfaceId = interfaceId;
            _configService.Save(config);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Raised with a title and a text when a tracked transfer starts or ends; the subscriber
    /// decides how to show it.
    /// </summary>
    public event Action<string, string>? NotificationRequested;
    /// <summary>
    /// Same value as IsServerRunning.
    /// </summary>
    public bool IsReceiverActive => IsServerRunning;
    /// <summary>
    /// Holds sessions between a received manifest and a terminal state; the lock keeps hub handlers
    /// and HasActiveTransfer readers consistent when they run on different threads.
    /// </summary>
    private readonly object _activeTransferLock = new();
    private readonly HashSet<string> _activeTransferSessionIds = new();
    public bool HasActiveTransfer
    {
        get
        {
            lock (_activeTransferLock)
            {
                // True while any session has a manifest but no terminal state yet.
                return _activeTransferSessionIds.Count > 0;
            }
        }
    }

    private void WireLifecycleEvents()
    {
        // Separate from the SessionCreated handler: these two only track activity and raise
        // notifications.
        _eventHub.ManifestReceived += OnManifestReceivedForLifecycle;
        _eventHub.SessionStateChanged += OnSessionStateChangedForLifecycle;
    }

    private void OnManifestReceivedForLifecycle(string sessionId, System.Collections.Generic.IReadOnlyList<VideoImport.Services.Connect.Models.ConnectFileRecord> files)
    {
        lock (_activeTransferLock)
        {
            // The HashSet ignores a repeated manifest for the same session.
            _activeTransferSessionIds.Add(sessionId);
        }
        // Fire-and-forget; the notification task swallows its own errors, so the hub caller is
        // never affected.
        _ = NotifyManifestAsync(sessionId, files.Count);
    }

    private void OnSessionStateChangedForLifecycle(string sessionId, VideoImport.Services.Connect.Models.ConnectSessionState state)
    {
        // Only Completed, Cancelled and Interrupted end tracking; every other state is ignored.
        if (state is not (VideoImport.Services.Connect.Models.ConnectSessionState.Completed
            or VideoImport.Services.Connect.Models.ConnectSessionState.Cancelled
            or VideoImport.Services.Connect.Models.ConnectSessionState.Interrupted))
        {
            return;
        }

        bool removed;
        lock (_activeTransferLock)
        {
            removed = _activeTransferSessionIds.Remove(sessionId);
        }

        // Notifies only when the session was being tracked, so a second terminal state, or one for
        // a session whose manifest never arrived, raises nothing.
        if (removed)
        {
            _ = NotifyCompletionAsync(sessionId, state);
        }
    }

    private async Task NotifyManifestAsync(string sessionId, int fileCount)
    {
        try
        {
            // A missing session gives null ids, which the display helpers turn into generic names.
            var session = await _database.GetSessionAsync(sessionId);
            var device = DeviceDisplayName(session?.DeviceId);
            var profile = ProfileDisplayName(session?.ProfileId);
            RaiseNotification("Recebimento iniciado", $"{device}: {fileCount} arquivo(s) para o perfil {profile}.");
        }
        catch
        {
        }
    }

    private async Task NotifyCompletionAsync(string sessionId, VideoImport.Services.Connect.Models.ConnectSessionState state)
    {
        try
        {
            var session = await _database.GetSessionAsync(sessionId);
            var files = await _database.GetFilesForSessionAsync(sessionId);
            // Only verified imports count as saved and only explicit failures as failed; files in
            // other states are in neither count.
            var saved = files.Count(f => f.TransferState == VideoImport.Services.Connect.Models.ConnectFileTransferState.ImportedVerified);
            var failed = files.Count(f => f.TransferState == VideoImport.Services.Connect.Models.ConnectFileTransferState.Failed);
            var device = DeviceDisplayName(session?.DeviceId);
            // Uses the folder of the first file that has a final path; for example,
            // D:\Videos\clip.mp4 gives D:\Videos.
            var destination = files.Select(f => f.FinalDestinationPath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            var destinationText = destination is null ? "destino configurado" : (Path.GetDirectoryName(destination) ?? "destino configurado");
            // Cancelled and Interrupted both get the interrupted title.
            var title = state == VideoImport.Services.Connect.Models.ConnectSessionState.Completed ? "Recebimento concluído" : "Recebimento interrompido";
            // For example, 3 saved and 1 failed reads "3 salvo(s), 1 falha(s)"; the failure part
            // is left out when the failed count is zero.
            var text = $"{device}: {saved} salvo(s)" + (failed > 0 ? $", {failed} falha(s)" : "") + $". Destino: {destinationText}";
            RaiseNotification(title, text);
        }
        catch
        {
        }
    }

    private string DeviceDisplayName(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return "Dispositivo";
        // Looks up the currently loaded PairedDevices list; a blank id, an unknown device or a
        // blank name all give "Dispositivo".
        var device = PairedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        return string.IsNullOrWhiteSpace(device?.DeviceName) ? "Dispositivo" : device!.DeviceName;
    }

    private string ProfileDisplayName(string? profileId)
    {
        // Searches only exposed profiles, so a session whose profile is no longer exposed shows
        // "padrão".
        var profile = GetExposedProfiles().FirstOrDefault(p => p.Id == profileId);
        return profile?.Name ?? "padrão";
    }

    private void RaiseNotification(string title, string text)
    {
        NotificationRequested?.Invoke(title, text);
    }

    public async Task TryAutoStartReceiverAsync()
    {
        // Same re-entry guard as StartServerAsync.
        if (IsServerRunning || _isStarting) return;

        var config = _configService.Load();
        // The policy decides from the auto-start setting, whether any device is paired, the saved
        // interface and port, and the interface ids available now.
        var decision = VideoImport.Services.Connect.Lifecycle.ConnectLifecyclePolicy.DecideAutoStart(
            config.ConnectAutoStartReceiver,
            PairedDevices.Count > 0,
            config.ConnectLastInterfaceId,
            config.ConnectLastPort,
            AvailableInterfaces.Select(c => c.Id));

        switch (decision.Outcome)
        {
            case VideoImport.Services.Connect.Lifecycle.AutoStartOutcome.Start:
                // Matched case-insensitively against the interface id returned by the policy.
                var iface = AvailableInterfaces.First(c => string.Equals(c.Id, decision.InterfaceId, StringComparison.OrdinalIgnoreCase));
                // Define a interface diretamente e sobe a partir dela: sem depender de
                // seleção+re-ordenação assíncrona da lista de interfaces.
                SelectedInterface = iface;
                // Assigning Port triggers OnPortChanged, so the earlier manual flag is restored;
                // the fallback scan then stays enabled unless the user had chosen the port.
                var portChosenManually = _portChosenManually;
                Port = decision.Port;
                _portChosenManually = portChosenManually;
                await StartServerAsync();
                break;
            // The saved interface is absent, so the receiver stays off and the reason goes to the
            // status line, the diagnostics and a notification.
            case VideoImport.Services.Connect.Lifecycle.AutoStartOutcome.InterfaceMissing:
                SetStatus("Receptor parado: " + decision.Reason, isError: true);
                DiagnosticSummary = "Início automático não realizado: " + decision.Reason;
                RaiseNotification("Receptor não iniciado", decision.Reason);
                break;
            // For these outcomes, nothing is started or reported.
            case VideoImport.Services.Connect.Lifecycle.AutoStartOutcome.SkippedNoPairedDevice:
            default:
                break;
        }
    }

    public async Task PrepareForExitAsync()
    {
        // The server is stopped before the database marks open sessions as interrupted.
        if (IsServerRunning) await StopServerAsync();
        await _database.MarkOpenSessionsAsInterruptedAsync();
        lock (_activeTransferLock)
        {
            // Cleared so that HasActiveTransfer reports false afterwards, without raising
            // completion notifications.
            _activeTransferSessionIds.Clear();
        }
    }

    /// <summary>Grava a última porta usada pelo receptor sem depender de um clique do usuário.</summary>
    private void RememberLastPort(int port)
    {
        try
        {
            var config = _configService.Load();
            // Skips the save when the port is unchanged; save failures are ignored.
            if (config.ConnectLastPort == port) return;
            config.ConnectLastPort = port;
            _configService.Save(config);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;

        // NetworkChange events are static, so these handlers stay attached until removed here.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= _addressChangedHandler;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= _availabilityChangedHandler;
        _qrTimer?.Stop();
        _mdnsService.Dispose();
        ReceivingVm.Dispose();

        if (_server != null)
        {
            // Runs DisposeAsync on the thread pool, where awaits do not resume on the dispatcher,
            // and blocks until it finishes.
            Task.Run(async () =>
            {
                await _server.DisposeAsync();
            }).Wait();
            _server = null;
        }
    }

    /// <summary>
    /// Result of one port attempt: Started on success, Retryable tells StartServerAsync whether to
    /// try the next port, and Message explains a failure.
    /// </summary>
    private sealed record StartAttempt(bool Started, bool Retryable, string Message);
}
