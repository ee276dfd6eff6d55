using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class CaptureSizingTests
{
    [Fact]
    public void NackGraceGrowsOnlyAfterTwoRedundantWindows()
    {
        int streak = 0;
        // Half of 100 requested packets arrived anyway: the grace should grow from 200 ms.
        int target = CaptureSizing.ComputeTrendSize(200, 100, 100, 50);
        Assert.True(target > 200);

        Assert.Equal(200, CaptureSizing.ApplyHysteresis(200, target, ref streak));
        Assert.Equal(target, CaptureSizing.ApplyHysteresis(200, target, ref streak));
    }
}
