using System.Windows;
using VideoImport.ViewModels;

namespace VideoImport;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
