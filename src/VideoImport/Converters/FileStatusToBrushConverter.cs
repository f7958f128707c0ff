using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using VideoImport.Models;

namespace VideoImport.Converters;

/// <summary>Situação do arquivo na transferência → cor.</summary>
public sealed class FileStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// The value must be a boxed TransferStatus. Copying and Copied share blue, and every other
    /// status, null or value of another type falls through to gray. Each call returns one of the
    /// shared Brushes instances, not a new brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TransferStatus.Copying or TransferStatus.Copied => Brushes.DodgerBlue,
        TransferStatus.Validated => Brushes.ForestGreen,
        TransferStatus.Failed => Brushes.Firebrick,
        TransferStatus.Cancelled => Brushes.DarkOrange,
        _ => Brushes.Gray,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
