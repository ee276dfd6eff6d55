using System.Net.NetworkInformation;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// This machine's network adapters as Wake-on-LAN sees them: the hardware addresses of the physical
/// adapters, and which adapters are virtual.
/// </summary>
public static class NetworkAdapters
{
    // Name or description fragments of adapters that no magic packet can wake: hypervisor switches,
    // VPN and tunnel drivers, container bridges.
    private static readonly string[] VirtualMarkers =
    {
        "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "tap-", "tun", "vpn",
        "wireguard", "tailscale", "zerotier", "docker", "wsl", "loopback", "pseudo",
    };

    /// <summary>True when the adapter's name or description names a virtual adapter.</summary>
    public static bool IsVirtualAdapterName(string? name, string? description)
    {
        foreach (var marker in VirtualMarkers)
        {
            if ((name?.Contains(marker, StringComparison.OrdinalIgnoreCase) ?? false)
                || (description?.Contains(marker, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The MAC addresses (upper case, colon separated) of the physical Ethernet and Wi-Fi adapters,
    /// wired ones first since those are the ones that usually wake; each address once.
    /// </summary>
    public static IReadOnlyList<string> GetLocalMacAddresses()
    {
        var found = new List<(bool Wired, string Mac)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var type = nic.NetworkInterfaceType;
            var wired = type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx;
            if ((!wired && type != NetworkInterfaceType.Wireless80211) || IsVirtualAdapterName(nic.Name, nic.Description))
            {
                continue;
            }

            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            if (bytes.Length != 6 || bytes.All(b => b == 0))
            {
                continue;
            }

            found.Add((wired, string.Join(":", bytes.Select(b => b.ToString("X2")))));
        }

        return found.OrderByDescending(f => f.Wired).Select(f => f.Mac).Distinct().ToList();
    }
}
