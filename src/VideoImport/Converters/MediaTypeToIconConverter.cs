using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Tipo de mídia ("Video", "Photo"/"Image") → ícone em texto.</summary>
public sealed class MediaTypeToIconConverter : IValueConverter
{
    /// <summary>
    /// The text is lowercased before matching, so "Video", "VIDEO" and an enum value named Video
    /// all give the play glyph. Null and unknown kinds get the bullet.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString()?.ToLowerInvariant() switch
        {
            "video" => "▶",
            "photo" or "image" => "▣",
            _ => "•",
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
