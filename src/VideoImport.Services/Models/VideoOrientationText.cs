/*
 * Maps each orientation to its Portuguese display label. Any value other than Portrait or
 * Landscape, including Unknown, shows as "Desconhecida".
 */
namespace VideoImport.Models;

public static class VideoOrientationText
{
    public const string Portrait = "Retrato";
    public const string Landscape = "Paisagem";
    public const string Unknown = "Desconhecida";

    public static string ToDisplay(VideoOrientation orientation) => orientation switch
    {
        VideoOrientation.Portrait => Portrait,
        VideoOrientation.Landscape => Landscape,
        _ => Unknown,
    };
}
