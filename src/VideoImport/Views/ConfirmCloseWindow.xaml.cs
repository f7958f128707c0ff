/*
 * A modal two-button confirmation that reports which button closed it.
 */
using System.Windows;

namespace VideoImport.Views;

public partial class ConfirmCloseWindow : Window
{
    /// <summary>
    /// Stays Dismissed when the window is closed any way other than the two buttons.
    /// </summary>
    private ConfirmChoice _choice = ConfirmChoice.Dismissed;

    private ConfirmCloseWindow(string title, string message, string primaryLabel, string secondaryLabel)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryLabel;
        SecondaryButton.Content = secondaryLabel;
    }

    public static ConfirmChoice Ask(Window? owner, string title, string message, string primaryLabel, string secondaryLabel)
    {
        var dialog = new ConfirmCloseWindow(title, message, primaryLabel, secondaryLabel);
        // An owner is set only when it is visible, for example not while the main window is hidden
        // in the tray.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;
        // Blocks until the dialog closes; the choice is read afterward.
        dialog.ShowDialog();
        return dialog._choice;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        _choice = ConfirmChoice.Primary;
        Close();
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        _choice = ConfirmChoice.Secondary;
        Close();
    }
}
