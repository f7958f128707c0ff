using System.IO;

namespace VideoImport.Services.Discovery;

/// <summary>
/// Build-once index of the destination folder contents, keyed by extension + exact size,
/// used for duplicate detection.
/// </summary>
public class DestinationIndex
{
    /// <summary>
    /// Paths are grouped by lowercase extension and exact size. A missing key yields an empty
    /// sequence rather than an exception.
    /// </summary>
    private readonly ILookup<(string Extension, long Size), string> _byExtensionAndSize;

    private DestinationIndex(ILookup<(string Extension, long Size), string> byExtensionAndSize)
    {
        _byExtensionAndSize = byExtensionAndSize;
    }

    /// <summary>
    /// Walks <paramref name="destinationRoot"/> once (recursively) and records every file's
    /// path plus its extension and size. Returns an empty index if the root doesn't exist.
    /// </summary>
    public static DestinationIndex Build(string destinationRoot)
    {
        var entries = new List<((string Extension, long Size), string Path)>();
        if (!string.IsNullOrWhiteSpace(destinationRoot) && Directory.Exists(destinationRoot))
        {
            // Setting AttributesToSkip to 0 includes hidden and system files, which the default
            // options skip.
            foreach (string file in Directory.EnumerateFiles(destinationRoot, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                long size;
                try
                {
                    size = new FileInfo(file).Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be measured is left out rather than aborting the walk.
                    continue;
                }

                entries.Add(((Path.GetExtension(file).ToLowerInvariant(), size), file));
            }
        }

        return new DestinationIndex(entries.ToLookup(
            entry => entry.Item1,
            entry => entry.Path));
    }

    /// <summary>
    /// Returns the path of an indexed file that matches <paramref name="sourceFileName"/> by
    /// extension + exact size + file-name-prefix, or null. The prefix match is partial
    /// (Path.GetFileNameWithoutExtension(candidate).StartsWith(sourceBase, OrdinalIgnoreCase)).
    /// </summary>
    public string? FindExisting(string sourceFileName, long sizeBytes)
    {
        string extension = Path.GetExtension(sourceFileName).ToLowerInvariant();
        string baseName = Path.GetFileNameWithoutExtension(sourceFileName);

        // For example, "CLIP.MP4" of 1,000 bytes matches "clip_0001.mp4" of 1,000 bytes. An empty
        // base name matches any candidate with the same extension and size.
        return _byExtensionAndSize[(extension, sizeBytes)]
            .FirstOrDefault(candidate => Path.GetFileNameWithoutExtension(candidate)
                .StartsWith(baseName, StringComparison.OrdinalIgnoreCase));
    }
}
