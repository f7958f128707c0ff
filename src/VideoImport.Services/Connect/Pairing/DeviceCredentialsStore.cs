using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.Json;
using VideoImport.Services.Connect.Security;

namespace VideoImport.Services.Connect.Pairing;

/// <summary>
/// 已配对设备信息（token 仅以 SHA-256 存储）。
/// </summary>
public class PairedDevice
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string TokenHashHex { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsRevoked { get; set; }
}

/// <summary>
/// 配对设备持久化存储，使用 DPAPI 加密保护。
/// token 使用 SHA-256 存储，比较时使用 CryptographicOperations.FixedTimeEquals。
/// </summary>
public class DeviceCredentialsStore : IDeviceCredentialsStore
{
    private readonly string _filePath;
    private readonly ISecretProtector _protector;
    private readonly object _lock = new();
    private List<PairedDevice> _devices = new();

    public DeviceCredentialsStore(string? storageDir = null, ISecretProtector? protector = null)
    {
        var dir = storageDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VideoImport", "Connect");
        _filePath = Path.Combine(dir, "paired_devices.dpapi");
        _protector = protector ?? new DpapiSecretProtector();
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_filePath))
            {
                _devices = new List<PairedDevice>();
                return;
            }
            try
            {
                var protectedData = File.ReadAllBytes(_filePath);
                var json = _protector.Unprotect(protectedData);
                var str = Encoding.UTF8.GetString(json);
                // Any failure here (unprotect error, corrupt bytes, bad JSON) falls to the catch
                // and starts an empty list, so every device must pair again. The unreadable file
                // stays until the next Persist replaces it.
                _devices = JsonSerializer.Deserialize<List<PairedDevice>>(str) ?? new();
            }
            catch
            {
                _devices = new List<PairedDevice>();
            }
        }
    }

    private void Persist()
    {
        // Callers already hold _lock. A C# lock is re-entrant, so this nested lock does not block.
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var json = JsonSerializer.Serialize(_devices, new JsonSerializerOptions { WriteIndented = false });
            var plain = Encoding.UTF8.GetBytes(json);
            var protectedData = _protector.Protect(plain);
            // The file is written beside the target and then moved over it, so an interrupted
            // write leaves the previous contents in place.
            var tempPath = _filePath + ".tmp";
            File.WriteAllBytes(tempPath, protectedData);
            File.Move(tempPath, _filePath, overwrite: true);
        }
    }

    public void SaveDevice(PairedDevice device)
    {
        lock (_lock)
        {
            // Saving an existing DeviceId replaces the first entry with that id instead of adding
            // a second one.
            var idx = _devices.FindIndex(d => d.DeviceId == device.DeviceId);
            if (idx >= 0) _devices[idx] = device;
            else _devices.Add(device);
            Persist();
        }
    }

    /// <summary>
    /// 通过明文 token 查找匹配的已配对设备。
    /// 计算 token 的 SHA-256 哈希后使用恒定时间比较。
    /// </summary>
    public PairedDevice? FindByToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var tokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(token));

        lock (_lock)
        {
            foreach (var device in _devices)
            {
                if (device.IsRevoked) continue;
                // FixedTimeEquals returns false when lengths differ, so an empty stored hash never
                // matches. Malformed hex makes FromHexString throw.
                var storedHash = Convert.FromHexString(device.TokenHashHex);
                if (CryptographicOperations.FixedTimeEquals(tokenHash, storedHash))
                    return device;
            }
            return null;
        }
    }

    public PairedDevice? FindById(string deviceId)
    {
        lock (_lock) { return _devices.FirstOrDefault(d => d.DeviceId == deviceId); }
    }

    public IReadOnlyList<PairedDevice> GetAllDevices()
    {
        // These are copies, so callers cannot change stored entries this way. FindById returns the
        // stored instance itself.
        lock (_lock) { return _devices.Select(d => new PairedDevice
        {
            DeviceId = d.DeviceId, DeviceName = d.DeviceName,
            TokenHashHex = d.TokenHashHex, CreatedAt = d.CreatedAt,
            LastSeenAt = d.LastSeenAt, IsRevoked = d.IsRevoked
        }).ToList(); }
    }

    public bool RevokeDevice(string deviceId)
    {
        lock (_lock)
        {
            var d = _devices.FirstOrDefault(dev => dev.DeviceId == deviceId);
            // Revoked entries stay in the file, but FindByToken skips them. RemoveDevice deletes
            // the entry instead.
            if (d != null) { d.IsRevoked = true; Persist(); return true; }
            return false;
        }
    }

    public bool RemoveDevice(string deviceId)
    {
        lock (_lock)
        {
            var removed = _devices.RemoveAll(d => d.DeviceId == deviceId) > 0;
            if (removed) Persist();
            return removed;
        }
    }

    public void UpdateLastSeen(string deviceId)
    {
        lock (_lock)
        {
            var d = _devices.FirstOrDefault(dev => dev.DeviceId == deviceId);
            // Each call rewrites and re-encrypts the whole file.
            if (d != null) { d.LastSeenAt = DateTimeOffset.UtcNow; Persist(); }
        }
    }

    public static string HashToken(string token)
    {
        // The output is 64 uppercase hex characters, the form kept in TokenHashHex.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(hash);
    }
}
