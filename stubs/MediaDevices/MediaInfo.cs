// Stand-in for the MediaDevices NuGet package (see MediaDevice.cs): drives, folders and files of a
// folder-backed device, read from the disk for real.
namespace MediaDevices;

/// <summary>
/// Wraps device paths as drive, folder and file objects that resolve them through the owning device
/// to disk paths, so listings, file details and reads come from local files, not an MTP device.
/// </summary>
public sealed class MediaDriveInfo
{
    internal MediaDriveInfo(MediaDirectoryInfo root) => RootDirectory = root;

    public string Name => RootDirectory.Name;

    public string VolumeLabel => RootDirectory.Name;

    public MediaDirectoryInfo RootDirectory { get; }
}

public sealed class MediaDirectoryInfo
{
    private readonly MediaDevice _device;

    internal MediaDirectoryInfo(MediaDevice device, string fullName)
    {
        _device = device;
        FullName = fullName;
    }

    public string Name => FullName.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

    public string FullName { get; }

    public IEnumerable<MediaDirectoryInfo> EnumerateDirectories() =>
        Directory.EnumerateDirectories(_device.ToLocalPath(FullName))
            .Select(d => new MediaDirectoryInfo(_device, _device.ToDevicePath(d)));

    public IEnumerable<MediaFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption) =>
        Directory.EnumerateFiles(_device.ToLocalPath(FullName), searchPattern, searchOption)
            .Select(f => new MediaFileInfo(_device, _device.ToDevicePath(f)));
}

public sealed class MediaFileInfo
{
    private readonly MediaDevice _device;
    private readonly FileInfo _file;

    internal MediaFileInfo(MediaDevice device, string fullName)
    {
        _device = device;
        FullName = fullName;
        _file = new FileInfo(device.ToLocalPath(fullName));
    }

    public string Name => _file.Name;

    public string FullName { get; }

    public ulong Length => (ulong)_file.Length;

    public DateTime? LastWriteTime => _file.LastWriteTime;

    /// <summary>A folder holds no authoring date: always null here.</summary>
    public DateTime? DateAuthored => null;

    public DateTime? CreationTime => _file.CreationTime;

    public Task<Stream> OpenReadAsync(CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(new FileStream(_device.ToLocalPath(FullName), FileMode.Open, FileAccess.Read, FileShare.Read));
}
