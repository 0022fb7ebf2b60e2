using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PadWin;

/// <summary>
/// Which of this PC's network addresses the headset can actually reach, decided from the
/// kind of adapter rather than guessed from an address range. Kept free of WinForms so the
/// whole argument is testable without a network card.
///
/// Enumerating "every private IPv4 that is up", which is the obvious implementation, hands
/// back virtual adapter addresses - WSL, Hyper-V, VPN tunnels - and a phone can reach none of them.
/// </summary>
public sealed record AdapterFacts(
    string Id, string Name, string Description, NetworkInterfaceType Type, bool IsUp,
    IReadOnlyList<IPAddress> IPv4, bool HasGateway)
{
    /// <summary>
    /// Every adapter on this machine, gathered once. If the adapters cannot be enumerated
    /// at all, the result is an empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<AdapterFacts> Current()
    {
        var all = new List<AdapterFacts>();

        NetworkInterface[] interfaces;
        // If enumeration throws, the walk runs over nothing and returns an empty list, so a caller
        // never needs its own catch.
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { interfaces = []; }
        foreach (var ni in interfaces)
        {
            try
            {
                var props = ni.GetIPProperties();
                // Only IPv4 is kept, because the usability checks below read addresses as four
                // bytes.
                var v4 = props.UnicastAddresses.Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
                var gw = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                // A down adapter is still recorded, and Pick filters it out later, so callers see
                // every adapter the walk could describe.
                all.Add(new(ni.Id, ni.Name, ni.Description, ni.NetworkInterfaceType, ni.OperationalStatus == OperationalStatus.Up, v4, gw));
            }
            catch
            {
                // An adapter that cannot be described is worth less than the ones that can:
                // skip it rather than fail the whole walk.
            }
        }

        return all;
    }
}

public static class DiscoveryAddresses
{
    private static readonly string[] VirtualDescriptions =
    [
        "VirtualBox Host-Only", "VMware Virtual Ethernet Adapter",
        "TAP-Windows", "TAP-NordVPN", "Wintun",
        "WireGuard", "Tailscale", "ZeroTier", "Npcap Loopback",
        "Hamachi", "AnyConnect", "Fortinet", "PANGP", "Juniper", "OpenVPN",
    ];

    /// <summary>
    /// Hyper-V and WSL switches, recognised by the adapter's name rather than its description.
    /// </summary>
    private static readonly string[] VirtualNames =
    [
        "vEthernet (Default Switch)", "vEthernet (WSL", "vEthernet (nat)",
    ];

    /// <summary>
    /// Tunnel, loopback and virtual miniport adapters are never how a headset on the home
    /// network reaches a PC, whatever addresses they hold. Matching on Description as well as
    /// the type code because VPN clients vary in which they present as.
    /// </summary>
    public static bool IsVirtualOrTunnel(AdapterFacts a)
    {
        // Descriptions may match anywhere in the text, but names must match from the start;
        // "vEthernet (WSL" is left open so any WSL switch suffix matches.
        bool byName = VirtualDescriptions.Any(d => a.Description.Contains(d, StringComparison.OrdinalIgnoreCase))
                   || VirtualNames.Any(n => a.Name.StartsWith(n, StringComparison.OrdinalIgnoreCase));
        // A type code alone is enough to exclude an adapter, whatever its description says.
        return a.Type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                      or NetworkInterfaceType.Ppp
                   || byName;
    }

    /// <summary>
    /// The one kind of interface that is legitimately both virtual and the way a headset gets
    /// at this PC: a mobile hotspot. Its adapter is virtual, it has no gateway of its own
    /// (it IS the gateway, for the client), and Windows' hosted network gives it an address
    /// in 192.168.137.0/24.
    /// </summary>
    public static bool IsHotspotHost(AdapterFacts a)
    {
        // A Wi-Fi Direct adapter counts as a hotspot host even before it holds an address.
        if (a.Description.Contains("Wi-Fi Direct Virtual Adapter", StringComparison.OrdinalIgnoreCase))
            return true;
        return a.IPv4.Any(ip => ip.AddressFamily == AddressFamily.InterNetwork
            && ip.GetAddressBytes() is { Length: 4 } b
            && b[0] == 192 && b[1] == 168 && b[2] == 137);
    }

    /// <summary>
    /// True for an address a headset on the ordinary home network could reach: IPv4, and
    /// neither loopback nor link-local. Link-local (169.254/16) is handed out when DHCP fails
    /// and cannot be routed beyond the segment.
    /// </summary>
    public static bool IsUsable(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(ip)) return false;
        var b = ip.GetAddressBytes();
        return !(b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// The interfaces worth advertising. Up, not virtual, and holding a usable IPv4 make the
    /// base set. Within that, adapters with a gateway or hosting a hotspot are preferred;
    /// if there are none, the whole base set is returned.
    /// </summary>
    public static IReadOnlyList<AdapterFacts> Pick(IEnumerable<AdapterFacts> all)
    {
        var real = all
            .Where(a => a.IsUp && !IsVirtualOrTunnel(a) && a.IPv4.Any(IsUsable))
            .ToList();
        // The preferred set is chosen from real adapters only, so a hotspot adapter still has to
        // pass the virtual filter first.
        var routable = real.Where(a => a.HasGateway || IsHotspotHost(a)).ToList();
        // With no gateway or hotspot anywhere, for example on an isolated switch, every real
        // adapter is offered rather than none.
        return routable.Count > 0 ? routable : real;
    }

    /// <summary>
    /// Distinct stops an address held by two adapters from being advertised twice.
    /// </summary>
    public static IReadOnlyList<IPAddress> Addresses(IEnumerable<AdapterFacts> picked) =>
        picked.SelectMany(a => a.IPv4).Where(IsUsable).Distinct().ToList();
}
