/*
 * Only a boxed true shows the element; null, false and any other type collapse it. ConvertBack
 * gives true only for Visible, so Hidden gives false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>true → Visible; false (ou vazio) → Collapsed.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Visibility.Visible;
}
