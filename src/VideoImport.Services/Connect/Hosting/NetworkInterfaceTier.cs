using System.Net.NetworkInformation;

namespace VideoImport.Services.Connect.Hosting;

/// <summary>
/// Preference tier of a network interface: a real LAN adapter ranks above any
/// virtual or restricted one.
/// </summary>
public enum NetworkInterfaceTier
{
    /// <summary>
    /// Physical is value 0, so it is the enum's default.
    /// </summary>
    Physical,
    Virtual,
    Restricted,
    Loopback
}
