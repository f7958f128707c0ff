namespace VideoImport.Services.Sources;

/// <summary>
/// Abstracts listing, reading, and deleting video files on a camera or mobile
/// device, regardless of transport (USB mass storage or MTP). Listing is
/// recursive and covers every video format the camera app may have produced;
/// a non-recursive listing per format is never correct.
/// </summary>
public interface ISourceProvider
{
	/// <summary>Lists every video file under <paramref name="folderPath"/>, recursively.</summary>
	Task<IReadOnlyList<SourceFile>> ListFilesAsync(string folderPath, CancellationToken cancellationToken);

	/// <summary>Opens an already-enumerated source for reading.</summary>
	Task<Stream> OpenReadAsync(string sourceIdentifier, CancellationToken cancellationToken);

	/// <summary>Deletes a source (only ever invoked when the delete predicate holds).</summary>
	Task DeleteAsync(string sourceIdentifier, CancellationToken cancellationToken);
}
