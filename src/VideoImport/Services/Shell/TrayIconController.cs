/*
 * Puts a NotifyIcon in the Windows notification area with a context menu whose items call into App
 * and its Connect object. The receiver item's label follows Connect's state through its
 * PropertyChanged event. Balloon messages requested by Connect are queued onto the App dispatcher.
 * After Dispose hides and releases the icon, ShowInfo does nothing.
 */
using System;
using System.Windows.Forms;

namespace VideoImport.Services.Shell;

/// <summary>
/// Windows tray icon for the Wi-Fi transfer server. Double-click it to open the app,
/// or right-click for a menu that opens the windows, toggles the receiver or exits.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _receiverItem;
    private bool _disposed;

    public TrayIconController(App app)
    {
        _app = app;

        // The label starts from the current state; later changes arrive through the
        // PropertyChanged handler below.
        _receiverItem = new ToolStripMenuItem(ReceiverLabel(app.Connect.IsReceiverActive));
        _receiverItem.Click += (_, _) => app.Connect.ToggleServerAsync();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir VideoImport", null, (_, _) => app.ShowMainWindow());
        menu.Items.Add("Abrir Receptor Wi-Fi", null, (_, _) => app.ShowConnectWindow());
        menu.Items.Add(_receiverItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => app.RequestExitFromTray());

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "VideoImport",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // A double click opens the main window.
        _icon.DoubleClick += (_, _) => app.ShowMainWindow();

        // The menu label has to track the real state.
        app.Connect.PropertyChanged += (_, e) =>
        {
            // Only IsServerRunning notifications refresh the label, and the text comes from
            // IsReceiverActive rather than from the event.
            if (e.PropertyName == "IsServerRunning")
                _receiverItem.Text = ReceiverLabel(app.Connect.IsReceiverActive);
        };
        app.Connect.NotificationRequested += (title, text) => ShowInfo(title, text);
    }

    public void ShowInfo(string title, string text)
    {
        if (_disposed) return;
        // The balloon is shown on the App dispatcher; the flag is checked again inside because
        // Dispose may run between queueing and running.
        _app.Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            // 5000 is the display timeout in milliseconds.
            _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
        });
    }

    private static string ReceiverLabel(bool active) => active ? "Receptor: Ativo" : "Receptor: Parado";

    /// <summary>
    /// Falls back to the generic application icon when the process path is unknown, when extraction
    /// returns null or when it throws.
    /// </summary>
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            return (path != null ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null)
                   ?? System.Drawing.SystemIcons.Application;
        }
        catch
        {
            return System.Drawing.SystemIcons.Application;
        }
    }

    public void Dispose()
    {
        // Repeat calls return early, and setting the flag first makes queued ShowInfo callbacks
        // skip the released icon.
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
