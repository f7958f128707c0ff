namespace VideoImport.Services.Validation;

/// <summary>
/// Confirms an imported destination file's on-disk size matches its expected size,
/// and reads back its container-reported duration. This is a separate, later check
/// from the source-vs-destination SHA-256 comparison.
/// </summary>
public interface IFileValidator
{
	/// <summary>Re-checks the destination's size + container duration.</summary>
	Task<ValidationResult> ValidateAsync(string destinationPath, long expectedSizeBytes, CancellationToken cancellationToken);
}
