using System.Globalization;
using System.Windows.Data;
using VideoImport.Models;

namespace VideoImport.Converters;

/// <summary>
/// Orientação → texto de orientação ("Retrato", "Paisagem", "—"). Aceita <see cref="VideoOrientation"/> ou o
/// código do Connect (1 = paisagem, 2 = retrato).
/// </summary>
public sealed class OrientationGuideConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var orientation = value switch
        {
            VideoOrientation o => o,
            1 => VideoOrientation.Landscape,
            2 => VideoOrientation.Portrait,
            _ => VideoOrientation.Unknown,
        };
        return orientation == VideoOrientation.Unknown ? "—" : VideoOrientationText.ToDisplay(orientation);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
