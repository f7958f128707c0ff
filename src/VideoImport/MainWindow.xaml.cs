/*
 * Hosts the main window and applies ConnectLifecyclePolicy when the user closes it: the window
 * either hides to the tray, asks the user while a transfer is running, or ends the whole app
 * through App.ExitAsync. It also keeps the log list scrolled to its newest entry.
 */
using System.ComponentModel;
using System.Windows;
using VideoImport.Services.Config;
using VideoImport.Services.Connect.Lifecycle;
using VideoImport.Services.Shell;
using VideoImport.ViewModels;
using VideoImport.Views;

namespace VideoImport;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        var app = App.Current;
        // Once ExitAsync has started, its Shutdown closes this window, and the close proceeds
        // without the policy.
        if (app.IsExiting) return;

        // The config is reloaded on every close, so a changed close-to-tray setting applies
        // without a restart.
        var config = new ConfigService().Load();
        var action = ConnectLifecyclePolicy.DecideClose(
            config.ConnectCloseToTray,
            app.Connect.IsReceiverActive,
            app.Connect.HasActiveTransfer);

        switch (action)
        {
            case CloseAction.HideToTray:
                // Every branch cancels the close; the window is only hidden or the app exits
                // through ExitAsync.
                e.Cancel = true;
                Hide();
                break;
            case CloseAction.PromptActiveTransfer:
                e.Cancel = true;
                var prompt = ConfirmCloseWindow.Ask(this,
                    "Recebimento em andamento",
                    "Há arquivos sendo recebidos pelo celular. Manter na bandeja deixa o recebimento seguir; cancelar e sair interrompe e guarda os parciais para retomada.",
                    "Manter na bandeja",
                    "Cancelar e sair");
                // Dismissed, meaning the dialog was closed without a button, leaves the window
                // open and the app running.
                if (prompt == ConfirmChoice.Primary)
                {
                    Hide();
                }
                else if (prompt == ConfirmChoice.Secondary)
                {
                    _ = app.ExitAsync();
                }
                break;
            default:
                e.Cancel = true;
                _ = app.ExitAsync();
                break;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // Subscribed on Loaded, after the DataContext set in the constructor exists.
            viewModel.LogEntries.CollectionChanged += LogEntries_CollectionChanged;
        }
    }

    private void LogEntries_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Auto-scroll to latest log entry
        if (LogListBox.Items.Count > 0)
        {
            // Scrolls to the ListBox's own last item, which is the newest entry.
            var lastItem = LogListBox.Items[LogListBox.Items.Count - 1];
            LogListBox.ScrollIntoView(lastItem);
        }
    }
}
