using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Inverte um bool, nos dois sentidos.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values become true in both directions, so ConvertBack of an unset value
    /// also gives true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
