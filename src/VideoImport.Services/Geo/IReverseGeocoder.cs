using VideoImport.Services.Media;

namespace VideoImport.Services.Geo;

/// <summary>
/// Result of a single reverse-geocoding lookup. Distinguishes a successful lookup
/// that produced a usable place name, a successful lookup that simply found nothing
/// at that coordinate, and a failure of the service itself.
/// </summary>
public enum GeocodeStatus
{
	/// <summary>The service returned a coordinate resolving to a usable place name.</summary>
	Found,

	/// <summary>The service reported no place at that coordinate; not an error.</summary>
	NoPlace,

	/// <summary>No network path to the geocoding service, or the service is otherwise unreachable.</summary>
	Unavailable,
}

/// <summary>
/// Resolves a coordinate to a human-readable place name. Tests substitute an
/// in-memory implementation.
/// </summary>
public interface IReverseGeocoder
{
	/// <summary>Looks up the coordinate; never throws for ordinary service/network failure (returns <see cref="GeocodeStatus.Unavailable"/>).</summary>
	Task<GeocodeResult> LookupAsync(GeoCoordinate coordinate, CancellationToken cancellationToken);
}
