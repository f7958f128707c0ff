namespace VideoImport.Services.Shell;

/// <summary>
/// The minimal Windows Registry surface start-on-sign-in needs:
/// read, write, and delete one named value under a single, fixed key. Exists as
/// its own interface — rather than leaning directly on <c>Microsoft.Win32.RegistryKey</c>
/// — so the service's per-user/machine-wide switching, duplicate cleanup, and
/// rollback logic is unit-testable against an in-memory fake.
/// </summary>
/// <remarks>
/// Every member works against the Windows <c>Run</c> key for the scope selected
/// at construction (HKCU or HKLM).
/// </remarks>
public interface IRunKeyStore
{
	/// <summary>
	/// Reads a <c>Run</c> key value by name. Returns null when the value does
	/// not exist — absence is a normal state, never an error.
	/// </summary>
	/// <param name="name">Value name to read.</param>
	string? GetValue(string name);

	/// <summary>
	/// Writes a <c>Run</c> key value by name, creating it if absent.
	/// </summary>
	/// <param name="name">Value name to write.</param>
	/// <param name="value">Value data.</param>
	void SetValue(string name, string value);

	/// <summary>
	/// Deletes a <c>Run</c> key value by name. A no-op (not an error) when the
	/// value does not exist — reconciliation calls this speculatively to clean
	/// up orphaned or duplicate entries.
	/// </summary>
	/// <param name="name">Value name to delete.</param>
	void DeleteValue(string name);
}
