using VideoImport.Models;
using VideoImport.Services.Media;

namespace VideoImport.Services.Geo;

/// <summary>Turns a file's GPS metadata into a locality and explains the result.</summary>
/// <remarks>
/// Combines the metadata snapshot (no network) with the reverse geocoder (cached network call),
/// so the scanner can use it on every file without repeating work already done once per place.
/// </remarks>
public class LocationResolver
{
    private readonly IReverseGeocoder _geocoder;

    public LocationResolver(IReverseGeocoder geocoder)
    {
        _geocoder = geocoder;
    }

    /// <summary>Resolves the locality for one scanned file.</summary>
    public async Task<LocationOutcome> ResolveAsync(MediaProbeResult probe, CancellationToken cancellationToken)
    {
        if (probe.Location is not { } coordinate)
        {
            // Without a GPS fix in the probed metadata, the whole file may still have to be read.
            return probe.NeedsFullRead
                ? new LocationOutcome(null, LocationIssue.NeedsDownload)
                : new LocationOutcome(null, LocationIssue.NoGps);
        }

        var result = await _geocoder.LookupAsync(coordinate, cancellationToken);
        return result.Status switch
        {
            GeocodeStatus.Found => new LocationOutcome(result.Place, LocationIssue.None),
            GeocodeStatus.NoPlace => new LocationOutcome(null, LocationIssue.NoPlaceName),
            _ => new LocationOutcome(null, LocationIssue.LookupUnavailable, result.Message),
        };
    }
}
