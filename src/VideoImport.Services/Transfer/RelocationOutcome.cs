namespace VideoImport.Services.Transfer;

/// <summary>
/// The outcome of relocating an already-imported file to a new destination folder
/// ("Move To…" and "Move All To…"). Returned for every move
/// rather than throwing, so the caller decides how to react.
/// </summary>
public enum RelocationOutcome
{
	/// <summary>The file was relocated to its new folder.</summary>
	Moved,

	/// <summary>The file is already in the requested target folder; nothing was copied or deleted.</summary>
	AlreadyInPlace,

	/// <summary>The move could not be carried out.</summary>
	Failed,
}
