using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>true → Collapsed; false (ou vazio) → Visible.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Mirror of BoolToVisibilityConverter: null and non-bool values show the element. ConvertBack
    /// gives true for Collapsed, for Hidden and for any value that is not a Visibility.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}
