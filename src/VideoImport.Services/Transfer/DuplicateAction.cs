namespace VideoImport.Services.Transfer;

/// <summary>
/// What a user has decided to do with a file that collides with an existing
/// destination file.
/// </summary>
public enum DuplicateUserChoice
{
	/// <summary>Replace the existing file, then verify the replacement.</summary>
	Overwrite,

	/// <summary>Queue the file to import under a '-copy' name instead.</summary>
	Rename,

	/// <summary>Leave both files alone; do not delete the source.</summary>
	Skip,
}

/// <summary>
/// The value the duplicate-resolution step resolves to for a row, used by the
/// driver to decide the next state and the filesystem operation to perform.
/// </summary>
public enum DuplicateAction
{
	/// <summary>Continue to write/verify the destination.</summary>
	Proceed,

	/// <summary>Transition straight to Skipped; the destination is untouched.</summary>
	Skip,
}
