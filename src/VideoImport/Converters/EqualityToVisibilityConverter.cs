using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Visible quando o valor é igual ao parâmetro (comparados como texto); senão Collapsed.</summary>
public sealed class EqualityToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
