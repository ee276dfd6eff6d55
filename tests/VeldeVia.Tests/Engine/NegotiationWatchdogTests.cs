using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class NegotiationWatchdogTests
{
    [Fact]
    public void ANotedChangeFallsDueOnceAfterTheSettleTime()
    {
        var watchdog = new NegotiationWatchdog();
        Assert.False(watchdog.ShouldProbe());
        Assert.Equal(-1, watchdog.MillisecondsUntilDue(1000));

        watchdog.NoteNetworkChange(1000);
        Assert.True(watchdog.ShouldProbe());
        Assert.Equal(NegotiationWatchdog.SettleMs - 500, watchdog.MillisecondsUntilDue(1500));
        Assert.Equal(0, watchdog.MillisecondsUntilDue(1000 + NegotiationWatchdog.SettleMs));
        Assert.Equal(-1, watchdog.MillisecondsUntilDue(1000 + NegotiationWatchdog.SettleMs));
    }
}
