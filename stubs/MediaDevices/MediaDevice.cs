// Stand-in for the MediaDevices NuGet package (MTP devices on Windows), which no registry here serves.
// Only the members VideoImport calls. A device is a folder: every sub-folder of the folder named by the
// environment variable VIDEOIMPORT_MTP_ROOT is one connected device; each of its sub-folders is a drive.
// Device paths are backslash paths from the device root, such as \Armazenamento interno\DCIM\Camera.
namespace MediaDevices;

public enum MediaDeviceAccess { Default }

public enum MediaDeviceShare { Default }

public class MediaDeviceException : Exception
{
    public MediaDeviceException(string message) : base(message) { }
}

public class NotConnectedException : MediaDeviceException
{
    public NotConnectedException(string message) : base(message) { }
}

public sealed class MediaDeviceManager
{
    public const string RootVariable = "VIDEOIMPORT_MTP_ROOT";

    public static MediaDeviceManager Instance { get; } = new();

    private MediaDeviceManager() { }

    /// <summary>One device per sub-folder of VIDEOIMPORT_MTP_ROOT; none when the variable is unset.</summary>
    public IEnumerable<MediaDevice> GetDevices()
    {
        var root = Environment.GetEnvironmentVariable(RootVariable);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return Array.Empty<MediaDevice>();

        return Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(d => new MediaDevice(d)).ToList();
    }
}

public sealed class MediaDevice
{
    private readonly string _folder;

    internal MediaDevice(string folder) => _folder = folder;

    public bool IsConnected { get; private set; }

    public string FriendlyName => Path.GetFileName(_folder);

    public string SerialNumber => Path.GetFileName(_folder);

    public string Description => "Dispositivo em pasta (" + _folder + ")";

    public void Connect(MediaDeviceAccess access, MediaDeviceShare share, bool enableCache)
    {
        if (!Directory.Exists(_folder))
            throw new NotConnectedException($"Dispositivo {FriendlyName} não está conectado.");
        IsConnected = true;
    }

    public IEnumerable<MediaDriveInfo> GetDrives()
    {
        EnsureConnected();
        return Directory.GetDirectories(_folder).Order(StringComparer.Ordinal)
            .Select(d => new MediaDriveInfo(new MediaDirectoryInfo(this, "\\" + Path.GetFileName(d))))
            .ToList();
    }

    public Task<MediaDirectoryInfo> GetDirectoryInfoAsync(string path, CancellationToken cancellationToken)
    {
        var local = ToLocalPath(path);
        if (!Directory.Exists(local))
            throw new DirectoryNotFoundException($"Pasta não encontrada no dispositivo: {path}");
        return Task.FromResult(new MediaDirectoryInfo(this, ToDevicePath(local)));
    }

    public Task<MediaFileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        var local = ToLocalPath(path);
        if (!File.Exists(local))
            throw new FileNotFoundException($"Arquivo não encontrado no dispositivo: {path}", path);
        return Task.FromResult(new MediaFileInfo(this, ToDevicePath(local)));
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        var local = ToLocalPath(path);
        if (!File.Exists(local))
            throw new FileNotFoundException($"Arquivo não encontrado no dispositivo: {path}", path);
        File.Delete(local);
        return Task.CompletedTask;
    }

    private void EnsureConnected()
    {
        if (!IsConnected || !Directory.Exists(_folder))
            throw new NotConnectedException($"Dispositivo {FriendlyName} não está conectado.");
    }

    /// <summary>Maps a device path to the file on disk; a path that leaves the device folder is refused.</summary>
    internal string ToLocalPath(string devicePath)
    {
        EnsureConnected();
        var parts = devicePath.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".."))
            throw new MediaDeviceException($"Caminho inválido no dispositivo: {devicePath}");
        return Path.Combine([_folder, .. parts]);
    }

    internal string ToDevicePath(string localPath) =>
        "\\" + Path.GetRelativePath(_folder, localPath).Replace(Path.DirectorySeparatorChar, '\\');
}
