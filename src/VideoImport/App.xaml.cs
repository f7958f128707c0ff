/*
 * Starts the desktop app as a single instance: a second launch signals the running instance and
 * shuts down, while the primary instance switches to explicit shutdown, applies the
 * start-with-Windows setting, and creates the shared ConnectViewModel and tray controller. It then
 * shows the main window unless the tray argument was passed, listens for activation signals, and
 * starts receiver auto-start without awaiting it. Every exit path ends in ExitAsync, which first
 * sets IsExiting so MainWindow.OnClosing lets the final close through, then prepares and disposes
 * the shared pieces before calling Shutdown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VideoImport.Services.Config;
using VideoImport.Services.Connect.Lifecycle;
using VideoImport.Services.Shell;
using VideoImport.ViewModels;
using VideoImport.Views;

namespace VideoImport;

public partial class App : Application
{
    /// <summary>
    /// Hides Application.Current with a typed cast so windows can reach Connect, Tray and the exit
    /// methods; the cast throws if the running application is not an App.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// Assigned only in OnStartup on the primary instance; a secondary instance returns before this
    /// point, so the property is never set there.
    /// </summary>
    public ConnectViewModel Connect { get; private set; } = null!;

    public TrayIconController? Tray => _tray;
    /// <summary>
    /// Set once by ExitAsync and never reset; MainWindow.OnClosing reads it to skip the tray and
    /// prompt policy during shutdown.
    /// </summary>
    public bool IsExiting { get; private set; }

    private SingleInstanceGuard? _guard;
    private CancellationTokenSource? _listenCts;
    private TrayIconController? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        _guard = new SingleInstanceGuard("Local\\VideoImport.Desktop.SingleInstance.v1", "Local\\VideoImport.Desktop.Activate.v1");
        if (!_guard.IsPrimaryInstance)
        {
            // Secondary instance: it pings the primary, releases its guard and returns before any
            // window or view model exists.
            _guard.SignalPrimaryInstance();
            _guard.Dispose();
            _guard = null;
            Shutdown();
            return;
        }

        // Bandeja + "fechar mantém em segundo plano": a app não encerra ao fechar a janela principal.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        base.OnStartup(e);
        // Matching is case-insensitive; when the flag is present the main window is still created
        // and assigned, just not shown.
        var startInTray = e.Args.Contains(StartupRegistration.TrayArgument, StringComparer.OrdinalIgnoreCase);

        // Runs before Connect is created and loads the configuration on its own.
        ApplyStartWithWindows();

        Connect = new ConnectViewModel();
        // Com a janela Connect aberta ela mesma mostra a aba "Recebendo"; sem ela, abre-se a tela de recebimento.
        Connect.AutoOpenReceivingRequested += vm =>
        {
            // When a ConnectWindow exists, its own handler switches to the receiving tab, so
            // nothing extra opens here.
            if (ConnectWindow.CurrentActiveWindow is null) ConnectWindow.ShowReceivingWindow(vm);
        };
        _tray = new TrayIconController(this);

        var main = new MainWindow();
        MainWindow = main;
        if (!startInTray)
        {
            main.Show();
        }

        // Escuta o sinal da segunda instância para trazer esta janela para frente.
        _listenCts = new CancellationTokenSource();
        // BeginInvoke queues ShowMainWindow on the UI dispatcher, so the listener's callback can
        // come from any thread.
        _guard.StartListening(() => Dispatcher.BeginInvoke(new Action(ShowMainWindow)), _listenCts.Token);

        // Not awaited, so startup finishes without waiting for the receiver.
        _ = Connect.TryAutoStartReceiverAsync();
    }

    /// <summary>Registra (ou remove) o início com o Windows na bandeja, conforme a configuração.</summary>
    private static void ApplyStartWithWindows()
    {
        try
        {
            // Any failure while loading the config or writing the registry falls into the catch
            // below and leaves startup unchanged.
            var enabled = new ConfigService().Load().ConnectStartWithWindows;
            new StartupRegistration(new RegistryRunKeyStore(), Environment.ProcessPath!).SetEnabled(enabled);
        }
        catch (Exception)
        {
            // Sem acesso ao registro: o programa segue sem mudar o início automático.
        }
    }

    public void ShowMainWindow()
    {
        var w = MainWindow;
        if (w is null) return;
        w.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it forward.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    public void ShowConnectWindow()
    {
        // Each call opens a new window; its constructor registers it as
        // ConnectWindow.CurrentActiveWindow.
        var window = new ConnectWindow();
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// This is async void because it runs from a tray action with no caller to await it.
    /// </summary>
    public async void RequestExitFromTray()
    {
        if (Connect.HasActiveTransfer)
        {
            var main = MainWindow;
            var choice = ConfirmCloseWindow.Ask(main,
                "Recebimento em andamento",
                "Há arquivos sendo recebidos. Ao sair, o recebimento é interrompido e os arquivos parciais ficam guardados para retomada pelo celular.",
                "Interromper e sair",
                "Voltar");
            // Both "Voltar" (Secondary) and closing the dialog (Dismissed) cancel the exit.
            if (choice != ConfirmChoice.Primary) return;
        }

        await ExitAsync();
    }

    public async Task ExitAsync()
    {
        // Guards against re-entry, since both the tray and the main window's close path call this.
        if (IsExiting) return;
        IsExiting = true;
        // Failures in PrepareForExitAsync are swallowed so shutdown always continues.
        try
        {
            await Connect.PrepareForExitAsync();
        }
        catch
        {
        }

        // Listening stops before the guard is disposed, and Connect is disposed only after
        // PrepareForExitAsync has finished.
        _listenCts?.Cancel();
        _tray?.Dispose();
        _guard?.Dispose();
        Connect.Dispose();
        // Needed because ShutdownMode is OnExplicitShutdown; closing windows alone would not end
        // the process.
        Shutdown();
    }
}
