using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VideoImport.Services.Connect.Hosting;

/// <summary>
/// Uma interface de rede apresentada para escolha manual e proposta no diagnóstico.
/// Virtual e loopback existem, mas nunca são a selecionada por padrão quando há rede física.
/// </summary>
public sealed record NetworkInterfaceCandidate(
    string Id,
    string Name,
    string Description,
    IPAddress Address,
    IPAddress Mask,
    NetworkInterfaceTier Tier,
    int Score,
    IReadOnlyList<IPAddress> Gateways,
    bool IsRecommended,
    string Label,
    string Reason)
{
    public bool IsVirtual => Tier == NetworkInterfaceTier.Virtual;

    public bool IsLoopback => Tier == NetworkInterfaceTier.Loopback;

    /// <summary>
    /// Equality uses only the Id, so a copy made with `with { IsRecommended = true }` still equals
    /// the unflagged original. GetHashCode uses the same Id.
    /// </summary>
    public bool Equals(NetworkInterfaceCandidate? other)
        => other is not null && Id == other.Id;

    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);

    public override string ToString() => Label;
}

/// <summary>
/// Resultado da seleção de interfaces: candidatos ordenados e o recomendado.
/// </summary>
public sealed record NetworkInterfaceSelection(
    IReadOnlyList<NetworkInterfaceCandidate> Candidates,
    NetworkInterfaceCandidate? Recommended);

/// <summary>
/// Escolhe a interface de rede mais adequada para expor o servidor LAN.
///
/// Enumeram-se as interfaces ativas com IPv4. Cada uma é classificada em faixa:
/// <list type="bullet">
///   <item><description><b>Physical</b> — interfaces que não caem em nenhuma das faixas abaixo (Ethernet/Wi-Fi reais).</description></item>
///   <item><description><b>Virtual</b> — adaptadores de VM/contêiner/VPN (VMware, Hyper-V vEthernet, Docker, WSL, VPN).</description></item>
///   <item><description><b>Restricted</b> — APIPA 169.254 e túneis.</description></item>
///   <item><description><b>Loopback</b> — só serve para testes em localhost.</description></item>
/// </list>
/// A pontuação favorece gateway padrão, Wi-Fi/Ethernet, IP privado e interface física.
/// A `Recommended` é o melhor candidato físico; na falta dele, o melhor virtual; e fica
/// null quando não há nenhum dos dois. Loopback e faixas restritas nunca são recomendadas.
/// </summary>
public static class NetworkInterfaceSelector
{
    /// <summary>
    /// This is matched against the name and the description together. The bare word Virtual already
    /// covers many adapters. The \b anchors stop TAP, TUN, WSL and VPN from matching inside longer
    /// words.
    /// </summary>
    private static readonly Regex VirtualPattern = new(
        "VMware|VirtualBox|Virtual|Hyper-V|vEthernet|Docker|\\bWSL\\b|\\bTAP\\b|\\bTUN\\b|" +
        "Tailscale|ZeroTier|\\bVPN\\b|Npcap|Bluetooth|Loopback Adapter",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static NetworkInterfaceSelection Select(IEnumerable<NetworkInterfaceDescriptor> descriptors)
    {
        var entries = new List<NetworkInterfaceCandidate>();
        // Down interfaces and non-IPv4 addresses are dropped here, so the reader can list a down
        // adapter without it ever becoming a candidate.
        foreach (var d in descriptors.Where(d => d.IsUp && d.Address.AddressFamily == AddressFamily.InterNetwork))
        {
            entries.Add(Describe(d));
        }

        // Ids are name|address, so DistinctBy drops only a repeated pair and keeps the first. Name
        // and Id break score ties so the order is stable.
        var ordered = entries
            .DistinctBy(c => c.Id)
            .OrderBy(c => c.Tier)
            .ThenByDescending(c => c.Score)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();

        // Each tier is already sorted by score, so the first Physical entry is the best physical
        // one. Restricted and Loopback are never considered.
        var best = ordered.FirstOrDefault(c => c.Tier == NetworkInterfaceTier.Physical)
              ?? ordered.FirstOrDefault(c => c.Tier == NetworkInterfaceTier.Virtual);

        // Only the entry with the matching Id is flagged. When best is null, nothing is flagged
        // and Recommended is null.
        var final = ordered.Select(c => c.Id == best?.Id
            ? c with { IsRecommended = true }
            : c).ToList();

        return new NetworkInterfaceSelection(
            final,
            final.FirstOrDefault(c => c.IsRecommended));
    }

    /// <summary>
    /// Lista as interfaces reais do sistema no formato de trabalho do seletor.
    /// Adaptadores virtuais do Windows (Npcap, Bluetooth, adaptadores loopback) são
    /// classificados como Virtual pelo seletor; se nenhum endereço loopback aparecer,
    /// um descritor de localhost é acrescentado.
    /// </summary>
    public static IReadOnlyList<NetworkInterfaceDescriptor> ReadSystemDescriptors()
    {
        var result = new List<NetworkInterfaceDescriptor>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var props = nic.GetIPProperties();
                var gateways = props.GatewayAddresses.Select(g => g.Address).ToList();
                bool isUp = nic.OperationalStatus == OperationalStatus.Up;

                foreach (var addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    // There is one descriptor per IPv4 address, so an interface with two addresses
                    // yields two candidates with distinct Ids.
                    result.Add(new NetworkInterfaceDescriptor(
                        nic.Name,
                        nic.Description,
                        nic.NetworkInterfaceType,
                        isUp,
                        addr.Address,
                        addr.IPv4Mask,
                        gateways));
                }
            }
            catch (NetworkInformationException)
            {
                // Interface mal comportada no Windows: é ignorada nesta enumeração.
            }
        }

        if (!result.Any(d => IPAddress.IsLoopback(d.Address)))
        {
            result.Add(new NetworkInterfaceDescriptor(
                "Loopback",
                "Localhost",
                NetworkInterfaceType.Loopback,
                true,
                IPAddress.Loopback,
                IPAddress.Parse("255.0.0.0"),
                Array.Empty<IPAddress>()));
        }

        return result;
    }

    private static NetworkInterfaceCandidate Describe(NetworkInterfaceDescriptor d)
    {
        // Loopback is never counted as virtual, even when its name matches the pattern.
        bool isLoopback = d.Type == NetworkInterfaceType.Loopback || IPAddress.IsLoopback(d.Address);
        bool isApipa = IsApipa(d.Address);
        bool isTunnel = d.Type == NetworkInterfaceType.Tunnel;
        var virtualMatch = VirtualPattern.Match(d.Name + " " + d.Description);
        bool isVirtual = !isLoopback && virtualMatch.Success;

        // Precedence is loopback, then APIPA or tunnel, then virtual, then physical. A tunnel
        // named like a VPN lands in Restricted, yet its reasons still say virtual.
        var tier = isLoopback ? NetworkInterfaceTier.Loopback
                 : (isApipa || isTunnel) ? NetworkInterfaceTier.Restricted
                 : isVirtual ? NetworkInterfaceTier.Virtual
                 : NetworkInterfaceTier.Physical;

        var gateway = d.Gateways.FirstOrDefault(IsUsableGateway);
        int score = 0;
        var reasons = new List<string>();

        // Example: a Wi-Fi with a usable gateway and a 192.168 address scores 100 + 50 + 30 + 20 =
        // 200. The same adapter matched as virtual scores 180.
        if (gateway is not null) { score += 100; reasons.Add("gateway padrão " + gateway); }
        else reasons.Add("sem gateway padrão");

        if (d.Type == NetworkInterfaceType.Wireless80211) { score += 50; reasons.Add("Wi-Fi"); }
        else if (d.Type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet)
        { score += 50; reasons.Add("Ethernet"); }

        if (IsPrivate(d.Address)) { score += 30; reasons.Add("rede privada"); }

        // The Physical tier already implies not virtual and not loopback, so only Physical
        // candidates get this bonus.
        if (!isVirtual && !isLoopback && tier == NetworkInterfaceTier.Physical) score += 20;

        if (isVirtual) reasons.Add("virtual (" + virtualMatch.Value + ")");
        if (isApipa) reasons.Add("APIPA 169.254 (sem DHCP)");
        if (isTunnel) reasons.Add("túnel");
        if (isLoopback) reasons.Add("loopback");

        string label = tier switch
        {
            NetworkInterfaceTier.Loopback =>
                $"{d.Name} — {d.Address} (somente testes neste PC)",
            NetworkInterfaceTier.Virtual =>
                $"{d.Name} — {d.Address}{GatewaySuffix(gateway)} (virtual)",
            NetworkInterfaceTier.Restricted =>
                $"{d.Name} — {d.Address} ({(isApipa ? "sem DHCP, não recomendada" : "túnel, não recomendada")})",
            _ => $"{d.Name} — {d.Address}{GatewaySuffix(gateway)}"
        };

        return new NetworkInterfaceCandidate(
            $"{d.Name}|{d.Address}",
            d.Name,
            d.Description,
            d.Address,
            d.Mask,
            tier,
            score,
            d.Gateways,
            false,
            label,
            string.Join("; ", reasons));
    }

    private static string GatewaySuffix(IPAddress? gateway)
        => gateway is null ? "" : $" (gateway {gateway})";

    private static bool IsUsableGateway(IPAddress g)
        => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any);

    private static bool IsApipa(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    private static bool IsPrivate(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b.Length == 4 && (
            b[0] == 10 ||
            (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168));
    }
}
