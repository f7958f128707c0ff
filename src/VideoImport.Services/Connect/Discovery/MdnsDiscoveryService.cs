/*
 * Announces this desktop on the local network via mDNS/DNS-SD as a "_videoimport._tcp" service
 * whose TXT properties carry a version, id, name, port and fingerprint prefix. It holds at most
 * one multicast service, discovery object and profile at a time; starting again tears down the
 * previous set first, and StopAdvertising, Dispose and DisposeAsync all release and clear them.
 * Startup errors are swallowed and show only as IsAdvertising being false. The returned Task is
 * already complete because the work runs synchronously.
 */
using System.Net;
using Makaretu.Dns;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VideoImport.Services.Connect.Discovery;

public class MdnsDiscoveryService : IAsyncDisposable, IDisposable
{
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private ServiceProfile? _profile;

    private bool _isAdvertising;
    public bool IsAdvertising => _isAdvertising;

    public Task StartAdvertisingAsync(string desktopId, string desktopName, int port, string spkiFingerprintPrefix, IReadOnlyList<IPAddress>? targetAddresses = null)
    {
        // Parar anúncios existentes se houver
        StopAdvertising();

        try
        {
            // With addresses given, only interfaces that are up and own one of those unicast
            // addresses are used; a null or empty list uses the library's default interface
            // choice.
            if (targetAddresses != null && targetAddresses.Count > 0)
                _mdns = new MulticastService(interfaces => interfaces.Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.GetIPProperties().UnicastAddresses.Any(u => targetAddresses.Contains(u.Address))));
            else
                _mdns = new MulticastService();

            _sd = new ServiceDiscovery(_mdns);

            var instanceName = $"{desktopName} (VideoImport)";

            _profile = new ServiceProfile(
                instanceName,
                "_videoimport._tcp",
                (ushort)port);

            _profile.AddProperty("v", "1.0");
            _profile.AddProperty("id", desktopId);
            _profile.AddProperty("name", desktopName);
            _profile.AddProperty("port", port.ToString());
            _profile.AddProperty("fp", spkiFingerprintPrefix);

            _sd.Advertise(_profile);
            _mdns.Start();
            _isAdvertising = true;
        }
        catch (Exception)
        {
            // Anything created before the exception stays assigned until the next StopAdvertising
            // clears it.
            _isAdvertising = false;
        }

        return Task.CompletedTask;
    }

    public void StopAdvertising()
    {
        try
        {
            // Errors while stopping or disposing are ignored, and the finally block always resets
            // every field, so repeated calls are harmless.
            if (_profile != null && _sd != null)
            {
                _sd.Unadvertise(_profile);
            }
            _mdns?.Stop();
            _mdns?.Dispose();
            _sd?.Dispose();
        }
        catch { }
        finally
        {
            _mdns = null;
            _sd = null;
            _profile = null;
            _isAdvertising = false;
        }
    }

    public void Dispose()
    {
        StopAdvertising();
    }

    public ValueTask DisposeAsync()
    {
        StopAdvertising();
        return ValueTask.CompletedTask;
    }
}
