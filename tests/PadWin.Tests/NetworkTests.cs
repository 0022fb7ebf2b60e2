/*
 * Checks which network adapters and addresses are offered for tablet discovery, and the watch that
 * reports network setup readings. A builds the facts for an up Ethernet adapter whose id and name
 * are the same. Tests change the name, type or up state with a with expression.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace PadWin.Tests;

public class NetworkTests
{
    static AdapterFacts A(string name, string description, bool gateway, params string[] ips) =>
        new(name, name, description, NetworkInterfaceType.Ethernet, true, ips.Select(IPAddress.Parse).ToList(), gateway);

    /// <summary>
    /// An adapter is virtual or a tunnel if its name starts with vEthernet, its description names a
    /// virtual adapter or tunnel, or it is point-to-point. vEthernet later in the name does not
    /// count.
    /// </summary>
    [Theory]
    [InlineData("Ethernet", "Intel(R) Ethernet Connection", NetworkInterfaceType.Ethernet, false)]
    [InlineData("vEthernet (WSL (Hyper-V firewall))", "Hyper-V Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet, true)]
    [InlineData("Local Area Connection", "wireguard tunnel", NetworkInterfaceType.Ethernet, true)]
    [InlineData("My vEthernet (nat)", "Realtek", NetworkInterfaceType.Ethernet, false)]
    [InlineData("Wi-Fi", "Realtek", NetworkInterfaceType.Ppp, true)]
    public void VirtualByNamePrefixDescriptionOrType(string name, string description, NetworkInterfaceType type, bool expected) =>
        Assert.Equal(expected, DiscoveryAddresses.IsVirtualOrTunnel(A(name, description, false) with { Name = name, Type = type }));

    [Theory]
    [InlineData("Microsoft Wi-Fi Direct Virtual Adapter #2", "", true)]
    [InlineData("Hosted", "192.168.137.1", true)]
    [InlineData("Hosted", "192.168.138.1", false)]
    public void HotspotHostByAdapterOrAddress(string description, string ip, bool expected) =>
        Assert.Equal(expected, DiscoveryAddresses.IsHotspotHost(A("x", description, false, ip.Length > 0 ? [ip] : [])));

    /// <summary>
    /// Only routable addresses are usable: link-local IPv4, loopback and IPv6 link-local are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5", true)]
    [InlineData("169.254.3.3", false)]
    [InlineData("127.0.0.2", false)]
    [InlineData("fe80::1", false)]
    public void UsableAddress(string ip, bool expected) => Assert.Equal(expected, DiscoveryAddresses.IsUsable(IPAddress.Parse(ip)));

    [Fact]
    public void PickPrefersRoutableRealAdaptersAndAddressesAreDistinct()
    {
        // Picked are eth and eth2, which are up, real and have a gateway, plus the hotspot host
        // even without one. Left out are wifi without a gateway, the adapter that is down, the VPN
        // and the adapter with only a link-local address. Addresses then drops the link-local
        // address and the duplicate 192.168.1.5.
        var picked = DiscoveryAddresses.Pick(
        [
            A("eth", "Intel", true, "192.168.1.5", "169.254.3.3"),
            A("eth2", "Intel", true, "192.168.1.5"),
            A("wifi", "Realtek", false, "10.0.0.2"),
            A("hotspot", "Hosted", false, "192.168.137.1"),
            A("down", "Intel", true, "10.1.1.1") with { IsUp = false },
            A("vpn", "TAP-Windows Adapter V9", true, "10.8.0.2"),
            A("dhcp failed", "Intel", true, "169.254.9.9"),
        ]);
        Assert.Equal(["eth", "eth2", "hotspot"], picked.Select(a => a.Name));
        Assert.Equal(["192.168.1.5", "192.168.137.1"], DiscoveryAddresses.Addresses(picked).Select(a => a.ToString()));
    }

    /// <summary>
    /// When no adapter has a gateway, the gateway rule no longer filters, and every real adapter is
    /// offered.
    /// </summary>
    [Fact]
    public void PickWithNoGatewayAnywhereOffersEveryRealAdapter() =>
        Assert.Equal(["a", "b"], DiscoveryAddresses.Pick([A("a", "x", false, "10.0.0.2"), A("b", "y", false, "10.0.1.2")]).Select(a => a.Name));

    [Fact]
    public void WatchReportsOnlyChangedNetworkReadings()
    {
        // Changed is a static event, so the handler is removed in finally to keep it from hearing
        // other tests.
        var heard = new List<SetupStatus>();
        NetworkWatch.Changed += heard.Add;
        try
        {
            NetworkWatch.Report(new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkNoRule, SetupAction.FixFirewall, "Home", "Private"));
            NetworkWatch.Report(new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkNoRule, SetupAction.FixFirewall, "Home", "Private"));
            NetworkWatch.Report(new(SetupItem.Encoder, CheckState.Ok, SetupMessage.EncoderHardware));
            // The repeated reading and the reading for another item raise nothing; only a network
            // reading that differs, here in the network name, fires again. A network Problem
            // reading leaves KeepsTabletsOut true.
            Assert.Single(heard);
            Assert.True(NetworkWatch.KeepsTabletsOut);
            NetworkWatch.Report(new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkNoRule, SetupAction.FixFirewall, "Work", "Private"));
            Assert.Equal(2, heard.Count);
        }
        finally { NetworkWatch.Changed -= heard.Add; }
    }
}
