using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VeldeVia.Engine.Services;

/// <summary>One network adapter that is up: its kind, its IPv4 addresses and whether it has a gateway.</summary>
internal sealed record NetworkAdapterInfo(string Name, NetworkInterfaceType Type, bool IsVirtual, IReadOnlyList<string> Addresses, bool HasGateway)
{
    /// <summary>An adapter with an address and a gateway can reach the server.</summary>
    public bool IsUsable => HasGateway && Addresses.Count > 0;

    public override string ToString() =>
        $"{Name}{(HasGateway ? " [gateway]" : "")}: {(Addresses.Count == 0 ? "no IPv4" : string.Join(" ", Addresses))}";
}

/// <summary>Snapshots of the adapters that are up, and what changed between two snapshots.</summary>
internal static class NetworkAdapters2
{
    public static IReadOnlyList<NetworkAdapterInfo> GetAdapters()
    {
        var list = new List<NetworkAdapterInfo>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var properties = nic.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .ToList();
                bool hasGateway = properties.GatewayAddresses.Any(g =>
                    g.Address != null && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
                bool isVirtual = nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel || IsVirtualName(nic.Name + " " + nic.Description);
                list.Add(new NetworkAdapterInfo(nic.Name, nic.NetworkInterfaceType, isVirtual, addresses, hasGateway));
            }
        }
        catch (NetworkInformationException)
        {
        }
        return list;
    }

    private static readonly string[] VirtualMarkers = ["virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "wsl", "vpn", "tap-", "tunnel", "docker"];

    private static bool IsVirtualName(string text) =>
        VirtualMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

    public static string DescribeAdapters(IReadOnlyList<NetworkAdapterInfo> adapters) =>
        adapters.Count == 0 ? "none up" : string.Join(" | ", adapters);

    /// <summary>The adapters that came and went between two snapshots, or null when none did.</summary>
    public static string? DiffAdapters(IReadOnlyList<NetworkAdapterInfo> previous, IReadOnlyList<NetworkAdapterInfo> now)
    {
        var before = previous.Select(a => a.ToString()).ToHashSet();
        var after = now.Select(a => a.ToString()).ToHashSet();
        var parts = after.Where(a => !before.Contains(a)).Select(a => "+" + a)
            .Concat(before.Where(a => !after.Contains(a)).Select(a => "-" + a))
            .ToList();
        return parts.Count == 0 ? null : string.Join("; ", parts);
    }
}
