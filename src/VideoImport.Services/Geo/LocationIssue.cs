namespace VideoImport.Services.Geo;

/// <summary>
/// Explains why a video has no imported location, in plain language. Shown in the
/// preview area for a video with no valid GPS and no imported location — a normal
/// state, not an error.
/// </summary>
public enum LocationIssue
{
	/// <summary>No issue — the video has a valid GPS pair, or an imported location the user accepted.</summary>
	None,

	/// <summary>The video carries no usable latitude/longitude pair.</summary>
	NoGps,

	/// <summary>GPS coordinates exist, but no place name resolved at them.</summary>
	NoPlaceName,

	/// <summary>The place name still needs to be downloaded.</summary>
	NeedsDownload,

	/// <summary>The reverse-geocoding service could not be reached.</summary>
	LookupUnavailable,
}
