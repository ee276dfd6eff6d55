using System.Net.NetworkInformation;
using AgentPipeClient;
using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class NetworkChangeDetectorTests
{
    private static NetworkAdapterInfo Nic(string name, string address, bool gateway = true) =>
        new(name, NetworkInterfaceType.Ethernet, false, [address], gateway);

    [Fact]
    public void ClassifiesByTheAdaptersThatCanReachTheServer()
    {
        NetworkAdapterInfo[] wired = [Nic("eth0", "10.0.0.5")];
        NetworkAdapterInfo[] wireless = [Nic("wlan0", "10.1.0.7")];
        NetworkAdapterInfo[] none = [];

        Assert.Equal(TaskTrigger.Value0, NetworkChangeDetector.ClassifyChange(wired, [Nic("eth0", "10.0.0.5")]));
        Assert.Equal(TaskTrigger.Value1, NetworkChangeDetector.ClassifyChange(wired, none));
        Assert.Equal(TaskTrigger.Value2, NetworkChangeDetector.ClassifyChange(none, wired));
        Assert.Equal(TaskTrigger.Value3, NetworkChangeDetector.ClassifyChange(wired, wireless));
        // An adapter without a gateway coming up leaves the route as it was.
        Assert.Equal(TaskTrigger.Value4, NetworkChangeDetector.ClassifyChange(wired, [.. wired, Nic("usb0", "169.254.1.1", false)]));

        Assert.True(NetworkChangeDetector.IsNetworkChange(TaskTrigger.Value3));
        Assert.False(NetworkChangeDetector.IsNetworkChange(TaskTrigger.Value1));
        Assert.False(NetworkChangeDetector.IsNetworkChange(TaskTrigger.Value4));
    }
}
