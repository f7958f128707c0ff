namespace VideoImport.Views;

/// <summary>
/// The three ways a two-button confirmation can resolve.
/// <see cref="Dismissed"/> is the one outcome the caller must never commit a
/// destructive change from.
/// </summary>
public enum ConfirmChoice
{
	/// <summary>The primary (affirmative, default-focus) button was pressed.</summary>
	Primary,

	/// <summary>The secondary (negative) button was pressed.</summary>
	Secondary,

	/// <summary>
	/// Closed without an explicit choice. Never destructive on its own.
	/// </summary>
	Dismissed,
}
