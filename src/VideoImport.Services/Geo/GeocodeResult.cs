using VideoImport.Models;

namespace VideoImport.Services.Geo;

/// <summary>The answer of one reverse-geocoding lookup.</summary>
/// <param name="Status">Whether a place was found, none exists, or the lookup failed.</param>
/// <param name="Place">The place found; <c>null</c> unless <paramref name="Status"/> is found.</param>
/// <param name="Message">Why the lookup failed, when it did.</param>
public record GeocodeResult(GeocodeStatus Status, PlaceInfo? Place = null, string? Message = null);
