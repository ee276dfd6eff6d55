using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class ViewportReportPolicyTests
{
    [Fact]
    public void TheReportWaitsLongerOnlyWhileTheWindowOpens()
    {
        Assert.Equal(ViewportReportPolicy.SteadyDebounceMs, ViewportReportPolicy.DebounceMs(-1, true));
        Assert.Equal(ViewportReportPolicy.OpeningDebounceMs, ViewportReportPolicy.DebounceMs(0, true));
        Assert.Equal(ViewportReportPolicy.OpeningDebounceMs, ViewportReportPolicy.DebounceMs(ViewportReportPolicy.OpeningMs - 1, true));
        Assert.Equal(ViewportReportPolicy.SteadyDebounceMs, ViewportReportPolicy.DebounceMs(ViewportReportPolicy.OpeningMs, true));
        // With the opening hold switched off every report keeps the steady pace.
        Assert.Equal(ViewportReportPolicy.SteadyDebounceMs, ViewportReportPolicy.DebounceMs(0, false));
    }
}
