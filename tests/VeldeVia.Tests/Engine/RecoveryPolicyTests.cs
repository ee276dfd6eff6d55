using Activity;
using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class RecoveryPolicyTests
{
    [Fact]
    public void RebuildsUntilTheOutageOrConnectionLimitThenGivesUp()
    {
        Assert.Equal(ProbeKind.Value0, RecoveryPolicy.Decide(false, true, false, false, 0, 2, false, 0, 3, 6));
        Assert.Equal(ProbeKind.Value1, RecoveryPolicy.Decide(true, true, true, true, 1, 2, false, 1, 3, 6));
        Assert.Equal(ProbeKind.Value2, RecoveryPolicy.Decide(true, true, true, false, 1, 2, false, 1, 3, 6));
        Assert.Equal(ProbeKind.Value3, RecoveryPolicy.Decide(true, true, true, false, 2, 2, false, 2, 3, 6));
        // Channels that were open before get the larger per-outage budget.
        Assert.Equal(ProbeKind.Value2, RecoveryPolicy.Decide(true, true, false, true, 2, 2, true, 4, 3, 6));
        Assert.Equal(ProbeKind.Value3, RecoveryPolicy.Decide(true, true, false, true, 0, 2, true, 6, 3, 6));
    }

    [Fact]
    public void AnUpAssociationGetsTheLongerGrace()
    {
        Assert.True(RecoveryPolicy.IsGraceOver(10000, false, 30000));
        Assert.False(RecoveryPolicy.IsGraceOver(10000, true, 30000));
        Assert.True(RecoveryPolicy.IsGraceOver(30000, true, 30000));
    }
}
