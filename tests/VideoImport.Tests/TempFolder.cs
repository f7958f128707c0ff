namespace VideoImport.Tests;

/// <summary>A temp folder per test, deleted at the end.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance, 32 hex digits, keeps tests that run in parallel in separate
    /// folders.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vi-tests-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>Writes a file under the folder (folders created) and returns its full path.</summary>
    public string Write(string relative, byte[] content, DateTime? lastWrite = null)
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        // Set after writing, since the write itself updates the time.
        if (lastWrite is { } date) File.SetLastWriteTime(full, date);
        return full;
    }

    public string Write(string relative, string content, DateTime? lastWrite = null) =>
        Write(relative, System.Text.Encoding.UTF8.GetBytes(content), lastWrite);

    public void Dispose()
    {
        // A folder that cannot be deleted, such as one with a file still open, is left in temp
        // rather than failing the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Tests that set VIDEOIMPORT_MTP_ROOT, which is process-wide, run one at a time.</summary>
[CollectionDefinition("MtpRoot", DisableParallelization = true)]
public sealed class MtpRootCollection;
