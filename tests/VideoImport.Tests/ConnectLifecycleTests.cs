/*
 * Tests the Connect lifecycle policies and the network adapter choice as pure functions, with no
 * server or real adapters. Each case passes inputs straight in and checks the decision returned.
 */
using System.Net;
using System.Net.NetworkInformation;
using VideoImport.Services.Connect.Hosting;
using VideoImport.Services.Connect.Lifecycle;

namespace VideoImport.Tests;

public class ConnectLifecycleTests
{
    /// <summary>
    /// Rows: an explicit tray setting decides (true hides, false exits); unset falls back to
    /// whether the receiver is active; a phone sending with tray off asks instead of exiting.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, CloseAction.HideToTray)]
    [InlineData(null, true, false, CloseAction.HideToTray)]
    [InlineData(null, false, false, CloseAction.Exit)]
    [InlineData(false, true, false, CloseAction.Exit)]
    [InlineData(false, true, true, CloseAction.PromptActiveTransfer)]
    public void Closing_the_window_hides_to_the_tray_asks_while_a_phone_sends_or_exits(
        bool? closeToTray, bool receiverActive, bool sending, CloseAction expected)
    {
        Assert.Equal(expected, ConnectLifecyclePolicy.DecideClose(closeToTray, receiverActive, sending));
    }

    /// <summary>
    /// Unset auto-start counts as enabled; disabled or no paired phone skip the start, and a saved
    /// interface absent from the available list gives InterfaceMissing.
    /// </summary>
    [Theory]
    [InlineData(null, true, "wifi|192.168.0.10", AutoStartOutcome.Start)]
    [InlineData(false, true, "wifi|192.168.0.10", AutoStartOutcome.SkippedDisabled)]
    [InlineData(true, false, "wifi|192.168.0.10", AutoStartOutcome.SkippedNoPairedDevice)]
    [InlineData(true, true, "eth|10.0.0.2", AutoStartOutcome.InterfaceMissing)]
    public void The_receiver_starts_by_itself_only_with_a_paired_phone_and_the_saved_interface(
        bool? autoStart, bool paired, string savedInterface, AutoStartOutcome expected)
    {
        var decision = ConnectLifecyclePolicy.DecideAutoStart(autoStart, paired, savedInterface, 50205, ["wifi|192.168.0.10"]);

        Assert.Equal(expected, decision.Outcome);
        // The saved port comes back in every outcome, while the interface id is returned only when
        // the receiver is to start.
        Assert.Equal(50205, decision.Port);
        Assert.Equal(expected == AutoStartOutcome.Start ? savedInterface : null, decision.InterfaceId);
    }

    [Fact]
    public void A_physical_wifi_or_ethernet_address_is_recommended_over_virtual_adapters_and_loopback()
    {
        // Every adapter is up with a /24 mask; a null gateway gives an empty gateway list.
        static NetworkInterfaceDescriptor Nic(string name, string description, NetworkInterfaceType type, string ip, string? gateway) =>
            new(name, description, type, true, IPAddress.Parse(ip), IPAddress.Parse("255.255.255.0"),
                gateway is null ? [] : [IPAddress.Parse(gateway)]);

        // Expected ranking: the Wi-Fi address with a gateway is physical and recommended, the
        // Hyper-V adapter virtual, the link-local 169.254 address without gateway restricted
        // (below virtual despite an Ethernet type), and loopback last.
        var selection = NetworkInterfaceSelector.Select(
        [
            Nic("Loopback", "Localhost", NetworkInterfaceType.Loopback, "127.0.0.1", null),
            Nic("vEthernet (WSL)", "Hyper-V Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet, "172.20.0.1", "172.20.0.254"),
            Nic("Wi-Fi", "Intel Wireless", NetworkInterfaceType.Wireless80211, "192.168.0.10", "192.168.0.1"),
            Nic("Ethernet 2", "Realtek", NetworkInterfaceType.Ethernet, "169.254.3.4", null),
        ]);

        Assert.Equal("Wi-Fi", selection.Recommended!.Name);
        Assert.Equal([NetworkInterfaceTier.Physical, NetworkInterfaceTier.Virtual, NetworkInterfaceTier.Restricted, NetworkInterfaceTier.Loopback],
            selection.Candidates.Select(c => c.Tier));
        Assert.Single(selection.Candidates, c => c.IsRecommended);
    }
}
