/*
 * Code-behind for a user control that only loads its layout defined in XAML.
 */
using System.Windows.Controls;

namespace VideoImport.Views;

public partial class ReceivingControl : UserControl
{
    public ReceivingControl()
    {
        InitializeComponent();
    }
}
