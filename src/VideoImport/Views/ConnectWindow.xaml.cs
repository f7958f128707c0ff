/*
 * Shows the app-wide ConnectViewModel and tracks the most recently opened instance in
 * CurrentActiveWindow, which App checks before opening anything for an incoming transfer. When the
 * view model asks to auto-open receiving, a visible window switches to tab 0 and restores itself;
 * otherwise the standalone ReceivingWindow opens. The static ShowReceivingWindow keeps at most one
 * such standalone window, shared by App and every instance. Closing clears the registration only
 * if this window still holds it, and unsubscribes from the long-lived view model.
 */
using System.Windows;
using VideoImport.ViewModels;

namespace VideoImport.Views;

public partial class ConnectWindow : Window
{
    /// <summary>
    /// Holds the newest constructed window; an older window closing later does not clear it.
    /// </summary>
    public static ConnectWindow? CurrentActiveWindow { get; private set; }
    private const int HistoryTabIndex = 4;
    /// <summary>
    /// Static, so every ConnectWindow and App reuse the same standalone receiving window.
    /// </summary>
    private static ReceivingWindow? _autoReceivingWindow;

    public ConnectWindow()
    {
        InitializeComponent();
        CurrentActiveWindow = this;
        DataContext = App.Current.Connect;

        if (DataContext is ConnectViewModel vm)
        {
            SetupViewModel(vm);
        }
        else
        {
            // If the view model is not a ConnectViewModel at construction, subscription waits
            // until DataContext changes to one.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is ConnectViewModel vm)
                {
                    SetupViewModel(vm);
                }
            };
        }
    }

    private void SetupViewModel(ConnectViewModel vm)
    {
        vm.AutoOpenReceivingRequested += OnAutoOpenReceivingRequested;
    }

    private void OnAutoOpenReceivingRequested(ConnectReceivingViewModel receivingVm)
    {
        // Queued on this window's dispatcher so visibility and window state are read and changed
        // on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (IsLoaded && IsVisible)
            {
                if (DataContext is ConnectViewModel vm)
                {
                    vm.SelectedTabIndex = 0;
                }
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
            }
            else
            {
                ShowReceivingWindow(receivingVm);
            }
        });
    }

    /// <summary>Abre (ou traz à frente) a tela de recebimento avulsa; o App a usa quando nenhuma janela Connect está aberta.</summary>
    public static void ShowReceivingWindow(ConnectReceivingViewModel receivingVm)
    {
        // A closed window reports IsLoaded as false, so a fresh one is created instead of reusing
        // it.
        if (_autoReceivingWindow is null || !_autoReceivingWindow.IsLoaded)
        {
            _autoReceivingWindow = new ReceivingWindow(receivingVm);
            // Appears without taking focus from whatever the user is doing.
            _autoReceivingWindow.ShowActivated = false;
            _autoReceivingWindow.Show();
        }
        else
        {
            _autoReceivingWindow.Activate();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>"Histórico de pedidos": mostra a aba do histórico (o comando do botão o recarrega).</summary>
    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectViewModel vm) vm.SelectedTabIndex = HistoryTabIndex;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        // A newer window that replaced this one keeps its registration.
        if (ReferenceEquals(CurrentActiveWindow, this))
        {
            CurrentActiveWindow = null;
        }

        if (DataContext is ConnectViewModel vm)
        {
            // Unsubscribing stops the shared view model from keeping this closed window alive and
            // calling into it.
            vm.AutoOpenReceivingRequested -= OnAutoOpenReceivingRequested;
        }
    }
}
