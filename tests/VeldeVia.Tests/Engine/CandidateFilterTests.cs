using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class CandidateFilterTests
{
    private static readonly NetworkAdapterInfo Wired = new("eth0", NetworkInterfaceType.Ethernet, false, ["10.0.0.5"], true);
    private static readonly NetworkAdapterInfo Wireless = new("wlan0", NetworkInterfaceType.Wireless80211, false, ["10.1.0.7"], true);
    private static readonly NetworkAdapterInfo Vpn = new("vpn0", NetworkInterfaceType.Ethernet, true, ["10.8.0.2"], true);

    private static string Host(string address) => $"candidate:1 1 udp 2130706431 {address} 50000 typ host";

    private static CandidateFilter Filter(string preference) =>
        new(NullLogger.Instance, preference, [Wired, Wireless, Vpn]);

    [Fact]
    public void RelayAndReflexiveCandidatesAlwaysPass()
    {
        var filter = Filter("wifi");

        Assert.True(filter.Allows("candidate:2 1 udp 16777215 203.0.113.9 3478 typ relay raddr 10.0.0.5 rport 50000"));
        Assert.True(filter.Allows("candidate:3 1 udp 1694498815 198.51.100.4 50000 typ srflx raddr 10.0.0.5 rport 50000"));
    }

    [Fact]
    public void HostCandidatesOnlyFromThePreferredAdapter()
    {
        var filter = Filter("wifi");

        Assert.True(filter.Allows(Host("10.1.0.7")));
        Assert.False(filter.Allows(Host("10.0.0.5")));
        // An address on no known adapter (loopback, mDNS) is not judged.
        Assert.True(filter.Allows(Host("127.0.0.1")));
    }

    [Fact]
    public void AutoPrefersTheWiredAdapterAndLeavesVirtualOnesOut()
    {
        var filter = Filter("auto");

        Assert.True(filter.Allows(Host("10.0.0.5")));
        Assert.False(filter.Allows(Host("10.1.0.7")));
        Assert.False(filter.Allows(Host("10.8.0.2")));
    }

    [Fact]
    public void APreferredAdapterThatIsNotThereBlocksNothing()
    {
        var filter = Filter("usb-modem");

        Assert.True(filter.Allows(Host("10.0.0.5")));
        Assert.True(filter.Allows(Host("10.1.0.7")));
    }
}
