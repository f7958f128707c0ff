using VideoImport.Models;
using VideoImport.Services.Media;

namespace VideoImport.Services.Geo;

/// <summary>The locality attached to one file plus an explanation when none is available.</summary>
/// <param name="Place">Locality resolved from the file's GPS fix; <c>null</c> when unresolved.</param>
/// <param name="Issue">Why <paramref name="Place"/> is missing, or
/// <see cref="LocationIssue.None"/> when a locality was found.</param>
/// <param name="Detail">Short human-readable explanation for the manual step, when there is one.</param>
public record LocationOutcome(PlaceInfo? Place, LocationIssue Issue, string? Detail = null)
{
    /// <summary>True when the locality may still be resolved later (download needed or lookup failure).</summary>
    public bool IsPending => Issue is LocationIssue.NeedsDownload or LocationIssue.LookupUnavailable;
}
