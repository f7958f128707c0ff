using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Texto com conteúdo → true (ou Visible, quando o alvo é Visibility).</summary>
public sealed class StringNotEmptyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        StringEmptyConverter.Result(!string.IsNullOrWhiteSpace(value?.ToString()), targetType);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
