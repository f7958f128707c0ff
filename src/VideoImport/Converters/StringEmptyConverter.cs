/*
 * Null, empty and whitespace-only text count as empty. Result is shared with
 * StringNotEmptyConverter: for a Visibility target the bool becomes Visible or Collapsed, and for
 * any other target the bool itself is returned.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Texto vazio → true (ou Visible, quando o alvo é Visibility).</summary>
public sealed class StringEmptyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Result(string.IsNullOrWhiteSpace(value?.ToString()), targetType);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;

    internal static object Result(bool condition, Type targetType) =>
        targetType == typeof(Visibility) ? (condition ? Visibility.Visible : Visibility.Collapsed) : condition;
}
