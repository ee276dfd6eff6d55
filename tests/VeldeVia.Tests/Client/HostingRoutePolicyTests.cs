using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class HostingRoutePolicyTests
{
    [Theory]
    [InlineData(true, false, HostingRoute.Service)]
    [InlineData(false, false, HostingRoute.InProcess)]
    [InlineData(true, true, HostingRoute.InProcess)]
    public void TheServiceHostsOnlyWhenInstalledAndNotForcedInProcess(bool installed, bool forceInProcess, HostingRoute expected)
    {
        Assert.Equal(expected, HostingRoutePolicy.Choose(installed, forceInProcess));
    }
}
