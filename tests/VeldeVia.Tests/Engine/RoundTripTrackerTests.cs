using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class RoundTripTrackerTests
{
    [Fact]
    public void OnlyTheOutstandingProbesEchoIsASample()
    {
        var tracker = new RoundTripTracker();
        Assert.True(tracker.TryBeginProbe(1000, 0, out var id));
        Assert.False(tracker.TryBeginProbe(1500, 0, out _));

        Assert.False(tracker.TryCompleteProbe(id + 1, 1040));
        Assert.True(tracker.TryCompleteProbe(id, 1040));
        Assert.False(tracker.TryCompleteProbe(id, 1050));

        Assert.Equal(40, tracker.GetSmoothedRtt(1050));
        Assert.True(tracker.ShouldReport(out var ms));
        Assert.Equal(40, ms);
        Assert.Equal(0, tracker.GetSmoothedRtt(1050 + RoundTripTracker.StaleAfterMs));
    }

    [Fact]
    public void NoProbeDuringABacklogAndALostOneCountsAsUnanswered()
    {
        var tracker = new RoundTripTracker();
        Assert.False(tracker.TryBeginProbe(0, 3, out _));
        Assert.True(tracker.TryBeginProbe(0, 0, out _));
        Assert.False(tracker.TryBeginProbe(4000, 0, out _));
        Assert.True(tracker.TryBeginProbe(RoundTripTracker.ProbeTimeoutMs, 0, out _));
        Assert.Equal(1, tracker.GetUnansweredCount());
    }
}
