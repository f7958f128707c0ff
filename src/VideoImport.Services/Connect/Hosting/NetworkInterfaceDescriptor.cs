using System.Net;
using System.Net.NetworkInformation;

namespace VideoImport.Services.Connect.Hosting;

/// <summary>
/// Descrição mínima de uma interface de rede IPv4, independente de plataforma.
///
/// <para>Permite que o seletor de interfaces seja testado sem acessar a rede real.</para>
/// </summary>
public sealed record NetworkInterfaceDescriptor(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    bool IsUp,
    IPAddress Address,
    IPAddress Mask,
    IReadOnlyList<IPAddress> Gateways);
