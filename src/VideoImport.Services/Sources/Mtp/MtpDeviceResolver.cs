/*
 * Finds connected MTP devices through the MediaDevices library and picks the one a device profile
 * names. GetConnectedDevices tries to connect each enumerated device and keeps only those that do
 * not throw. ResolveOrThrow searches that list by serial number, then by friendly name, and throws
 * MtpDeviceNotFoundException when neither matches. The Safe helpers turn property reads that throw
 * into null, so one faulty device does not abort the search.
 */
using MediaDevices;
using VideoImport.Models;

namespace VideoImport.Services.Sources.Mtp;

/// <summary>Dispositivo configurado não está conectado.</summary>
public class MtpDeviceNotFoundException : Exception
{
    public MtpDeviceNotFoundException(string message) : base(message) { }
}

/// <summary>
/// Resolve/enumera dispositivos MTP.
/// </summary>
public static class MtpDeviceResolver
{
    /// <summary>Dispositivos MTP conectados.</summary>
    public static IReadOnlyList<MediaDevice> GetConnectedDevices()
    {
        // Throws when the manager cannot be obtained, instead of returning an empty list.
        var manager = MediaDeviceManager.Instance
            ?? throw new InvalidOperationException("MediaDeviceManager indisponível neste sistema.");

        var connected = new List<MediaDevice>();
        foreach (MediaDevice device in manager.GetDevices())
        {
            try
            {
                if (!device.IsConnected)
                {
                    // Devices that are already connected are kept as they are. The others are
                    // connected here, so every returned device has gone through Connect.
                    device.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default, true);
                }

                connected.Add(device);
            }
            catch
            {
                // Dispositivo que não pôde ser conectado; descartado da listagem.
            }
        }

        return connected;
    }

    /// <summary>
    /// Resolve o dispositivo do perfil: procura por serial; sem correspondência, cai para
    /// o primeiro cujo nome amigável coincide. Falha em vez de escolher errado.
    /// </summary>
    public static MediaDevice ResolveOrThrow(DeviceProfile profile)
    {
        IReadOnlyList<MediaDevice> all = GetConnectedDevices();
        MediaDevice? device = null;

        if (!string.IsNullOrWhiteSpace(profile.MtpDeviceSerialNumber))
        {
            // The serial comparison is exact and case-sensitive. A device whose serial read throws
            // yields null, so it never matches a non-blank configured serial.
            device = all.FirstOrDefault(d => SafeSerial(d) == profile.MtpDeviceSerialNumber);
        }

        if (device is null && !string.IsNullOrWhiteSpace(profile.MtpDeviceFriendlyName))
        {
            // Only reached when no serial is configured or no device carried it. The first
            // case-insensitive name match wins, so two devices with the same name resolve to
            // whichever was enumerated first.
            device = all.FirstOrDefault(d =>
                string.Equals(SafeFriendlyName(d), profile.MtpDeviceFriendlyName, StringComparison.OrdinalIgnoreCase));
        }

        if (device is not null)
        {
            return device;
        }

        // The error names the configured friendly name, or a placeholder when the profile has
        // none.
        string name = !string.IsNullOrWhiteSpace(profile.MtpDeviceFriendlyName)
            ? profile.MtpDeviceFriendlyName
            : "(nenhum dispositivo configurado)";

        throw new MtpDeviceNotFoundException(
            $"O dispositivo configurado \"{name}\" não foi encontrado. Selecione o dispositivo.");
    }

    public static string? SafeSerial(MediaDevice device)
    {
        try { return device.SerialNumber; } catch { return null; }
    }

    public static string? SafeFriendlyName(MediaDevice device)
    {
        try { return device.FriendlyName; } catch { return null; }
    }
}
