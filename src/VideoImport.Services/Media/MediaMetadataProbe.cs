using VideoImport.Models;

namespace VideoImport.Services.Media;

/// <summary>
/// What one open of a file taught us. A file can give none, either or both.
/// </summary>
public record MediaProbeResult(VideoOrientation Orientation, GeoCoordinate? Location, bool NeedsFullRead)
{
    public static readonly MediaProbeResult Nothing = new(VideoOrientation.Unknown, null, false);
}

/// <summary>
/// One stream in, every fact out.
///
/// Orientation and location come from a single pass over the same header bytes. The
/// caller supplies the bytes; this code only parses. If it needs more than the header
/// it says so rather than reading further.
/// </summary>
public static class MediaMetadataProbe
{
    public static async Task<MediaProbeResult> ProbeAsync(
        Stream stream, string fileName, bool wantOrientation, bool wantLocation, CancellationToken cancellationToken)
    {
        // Video formats are checked first, so a file the video detector accepts never reaches the
        // photo reader. NeedsFullRead is passed on even when neither fact was asked for.
        if (VideoOrientationDetector.IsSupported(fileName))
        {
            var video = await VideoOrientationDetector.DetectAsync(stream, cancellationToken);
            return new MediaProbeResult(
                wantOrientation ? video.Orientation : VideoOrientation.Unknown,
                wantLocation ? video.Location : null,
                video.NeedsFullRead);
        }

        // Photos give only a location, so when it is not wanted the file is not read at all.
        if (wantLocation && LocationReader.IsPhoto(fileName))
        {
            var photo = await LocationReader.ReadPhotoAsync(stream, fileName, cancellationToken);
            return new MediaProbeResult(VideoOrientation.Unknown, photo, false);
        }

        return MediaProbeResult.Nothing;
    }

    /// <summary>
    /// Form that opens a local file. Any failure other than cancellation yields
    /// <see cref="MediaProbeResult.Nothing"/>.
    /// </summary>
    public static async Task<MediaProbeResult> ProbeFileAsync(
        string path, bool wantOrientation, bool wantLocation, CancellationToken cancellationToken)
    {
        try
        {
            // FileShare.Read lets other readers keep the file open while it is probed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 12, useAsync: true);
            return await ProbeAsync(stream, Path.GetFileName(path), wantOrientation, wantLocation, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the catch-all below cannot turn it into Nothing.
            throw;
        }
        catch
        {
            return MediaProbeResult.Nothing;
        }
    }
}
