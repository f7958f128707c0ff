/*
 * Standalone window that shows whatever receiving view model the caller passes in as its data
 * context; its close button just closes the window.
 */
using System.Windows;
using VideoImport.ViewModels;

namespace VideoImport.Views;

/// <summary>
/// Janela independente do modo recebimento.
/// </summary>
public partial class ReceivingWindow : Window
{
    public ReceivingWindow(ConnectReceivingViewModel receivingVm)
    {
        InitializeComponent();
        DataContext = receivingVm;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
