using System.Globalization;
using System.Windows.Data;
using VideoImport.Helpers;

namespace VideoImport.Converters;

/// <summary>Bytes → tamanho legível ("1,5 GB").</summary>
public sealed class BytesConverter : IValueConverter
{
    /// <summary>
    /// Null becomes empty text. Any other value goes through Convert.ToInt64 with the invariant
    /// culture, so numeric strings and other numeric types work, while a non-numeric value throws.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? "" : ByteSizeFormatter.Format(System.Convert.ToInt64(value, CultureInfo.InvariantCulture));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
