using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Percentual (0 a 100) → largura: a fração do percentual vezes a largura do parâmetro (1 quando não há parâmetro).</summary>
public sealed class PercentToWidthMultiplierConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var percent = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture);
        var width = parameter is null ? 1.0 : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return Math.Clamp(percent, 0, 100) / 100.0 * width;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
