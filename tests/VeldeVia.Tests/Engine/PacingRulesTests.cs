using Activity;
using AgentPipeClient;
using IceCandidates;

namespace VeldeVia.Tests.Engine;

public class PacingRulesTests
{
    // Frames every 200 ms; returns the first change the controller makes.
    private static BitrateController.BitrateChange? Feed(BitrateController controller, long startMs, int frames,
        int bytes, int frameCeiling, int targetKbps)
    {
        for (int i = 0; i < frames; i++)
        {
            var change = controller.Evaluate(startMs + i * 200L, bytes, frameCeiling, 30, targetKbps, viewers: 3, viewerLevel: 1);
            if (change != null) return change;
        }
        return null;
    }

    [Fact]
    public void BitrateControllerStepsUpWhenSendingOverTargetAtTheCeilingAndBackDownWhenTheRoomGoesUnused()
    {
        var controller = new BitrateController();

        var up = Feed(controller, 0, 12, bytes: 50000, frameCeiling: 30, targetKbps: 1000);
        Assert.NotNull(up);
        Assert.Equal(1, controller.Level);
        Assert.Equal(30, up.Value.FromCeiling);
        Assert.Equal(38, up.Value.ToCeiling);

        // Within the 10 s hold nothing is lowered, however idle the ceiling is.
        Assert.Null(Feed(controller, 2000, 12, bytes: 1000, frameCeiling: 20, targetKbps: 1000));
        var down = Feed(controller, 12000, 12, bytes: 1000, frameCeiling: 20, targetKbps: 1000);
        Assert.NotNull(down);
        Assert.Equal(0, controller.Level);
        Assert.Equal("room unused", down.Value.Reason);
    }

    [Fact]
    public void BitrateControllerCutsOnSustainedLossHoldsUntilCleanThenGrows()
    {
        long now = 10000;
        var controller = new BitrateController(() => now);
        var quiet = new TransportGradient(100, 0, 0, 0, 0);
        Assert.True(controller.Apply(new FrameSample(100, 0, 0, 1000), 4000, quiet));
        Assert.Equal(4000, controller.EstimateKbps());

        // One lossy report inside a clean two-second window is declined.
        for (int i = 0; i < 9; i++) { now += 100; controller.Apply(new FrameSample(100, 0, 0, 1000), 4000, quiet); }
        now += 100;
        controller.Apply(new FrameSample(100, 5, 0, 1000), 4000, quiet);
        Assert.Equal(1, controller.DeclinedCutCount());
        Assert.Equal(4000, controller.EstimateKbps());

        // Loss over the whole window cuts by half the loss rate and holds.
        var window = new BitrateController(() => now);
        window.Apply(new FrameSample(100, 0, 0, 1000), 4000, quiet);
        now += 100;
        Assert.False(window.Apply(new FrameSample(0, 0, 0, 1000), 4000, quiet));
        window.Apply(new FrameSample(100, 20, 0, 1000), 4000, quiet);
        int cut = window.EstimateKbps();
        Assert.True(cut < 4000);
        Assert.Equal(1, window.HoldGeneration());
        Assert.True(window.IsLossLimited());
        now += 1000;
        window.Apply(new FrameSample(100, 0, 0, 1000), 4000, quiet);
        Assert.Equal(cut, window.EstimateKbps());

        // Five seconds after the last loss the link is clean again and the estimate grows.
        now += BitrateController.CleanHoldMs;
        window.Apply(new FrameSample(100, 0, 0, 1000), 4000, quiet);
        Assert.False(window.IsLossLimited());
        Assert.True(window.EstimateKbps() > cut);
        Assert.Equal(Math.Min(cut, 3000), window.TargetKbps(3000));
    }

    [Fact]
    public void BitrateControllerCapsAtTheMeasuredThroughputWhenDelayRisesWithoutLoss()
    {
        long now = 1000;
        var controller = new BitrateController(() => now);
        controller.Apply(new FrameSample(100, 0, 0, 1000), 5000, new TransportGradient(100, 0, 0, 0, 0));
        now += 100;
        var rising = new TransportGradient(100, 100, 2500, TuningDefaults.GradientBackoffMicros + 1000, 9000);
        controller.Apply(new FrameSample(100, 0, 0, 1000), 5000, rising);
        Assert.True(controller.PreLossBackoff());
        Assert.True(controller.IsMeasured());
        Assert.Equal(2500, controller.EstimateKbps());
    }

    [Fact]
    public void RateCalculatorCutsTheUploadOnSharedLossAndGrowsOnlyAfterTenCleanSecondsUnderTheBreak()
    {
        var calculator = new RateCalculator();
        calculator.SetRememberBreak(true);
        calculator.SetStartKbps(4000);
        Assert.Equal(StreamState.Value1, calculator.RateSource());

        // One of four viewers losing is its own link; two of four is the upload.
        Assert.Equal(StreamReason.Value0, calculator.Evaluate(1000, 4, 1, 0, 3900, 3800, true, false, 0, 0, false));
        Assert.Equal(StreamReason.Value1, calculator.Evaluate(2000, 4, 2, 0, 3900, 3000, true, false, 0, 0, false));
        Assert.Equal(2700, calculator.CurrentKbps());
        Assert.Equal(4000, calculator.BreakKbps());

        // Clean, but not yet for ten seconds.
        Assert.Equal(StreamReason.Value0, calculator.Evaluate(5000, 4, 0, 0, 2700, 2700, true, false, 0, 0, false));
        Assert.Equal(StreamReason.Value3, calculator.Evaluate(12000, 4, 0, 0, 2700, 2700, true, false, 0, 0, false));
        Assert.Equal(2970, calculator.CurrentKbps());
        // Raises stay under 0.9 of the rate that broke.
        for (long t = 13000; t < 20000; t += 1000)
            calculator.Evaluate(t, 4, 0, 0, 3600, 3600, true, false, 0, 0, false);
        Assert.Equal(3600, calculator.CurrentKbps());
        Assert.True(calculator.HeldUnderBreak());
    }

    [Fact]
    public void RateBudgetComparesTheLastSecondsBytesWithTheTarget()
    {
        var budget = new RateBudget();
        Assert.Equal(0d, budget.Scale(1000, 0));
        budget.Record(125000 / 2);
        Assert.Equal(0.5, budget.Scale(1000, 500), 3);
        budget.Record(125000);
        Assert.Equal(1.5, budget.Scale(1000, 900), 3);
        // The first frame leaves the one-second window.
        Assert.Equal(1.0, budget.Scale(1000, 1200), 3);
    }

    [Fact]
    public void SwitchHysteresisHoldsChangesForTheDwellButLetsLargeDropsThrough()
    {
        var hysteresis = new SwitchHysteresis();
        long t = 100000;
        Assert.True(hysteresis.AllowsFpsChange(30, 20, 30, t));
        // A small change soon after is held, with a reason.
        Assert.False(hysteresis.AllowsFpsChange(20, 24, 30, t + 500));
        Assert.NotEqual("", hysteresis.FpsHoldReason(20, 24, 30, t + 500));
        // A drop of a third or more is not held.
        Assert.True(hysteresis.AllowsFpsChange(20, 12, 30, t + 600));
        // After the dwell a rise of one fps is still too small, unless it reaches the ask.
        long later = t + 600 + TuningDefaults.TierDwellMs;
        Assert.False(hysteresis.AllowsFpsChange(12, 13, 30, later));
        Assert.True(hysteresis.AllowsFpsChange(29, 30, 30, later));
    }

    [Fact]
    public void DegradationTierFollowsTheRateButHoldsEachTierForTheDwell()
    {
        long changed = 0;
        long now = 50000;
        var tier = DegradationTierText.Evaluate(600, 0, true, ProbeMode.Value0, ref changed, now);
        Assert.Equal(ProbeMode.Value2, tier);
        Assert.Equal(now, changed);
        Assert.Equal(15, DegradationTierText.FpsCap(tier));

        // The rate recovers at once, but the tier waits out the dwell.
        Assert.Equal(ProbeMode.Value2, DegradationTierText.Evaluate(2000, 0, true, tier, ref changed, now + 1000));
        Assert.Equal(ProbeMode.Value0, DegradationTierText.Evaluate(2000, 0, true, tier, ref changed, now + TuningDefaults.TierDwellMs));
        // A still screen nobody controls is judged one tier better.
        changed = 0;
        Assert.Equal(ProbeMode.Value1, DegradationTierText.Evaluate(600, 0.95, false, ProbeMode.Value0, ref changed, now));
    }

    [Fact]
    public void FrameRateClampsFollowTheAskTheDeliveryAndTheBitrate()
    {
        Assert.Equal(30, FpsClamp.ClampFps(0, 30, 24));
        Assert.Equal(25, FpsClamp.ClampFps(20, 30, 24));
        Assert.Equal(30, FpsClamp.ClampFps(40, 30, 24));
        Assert.Equal(FpsClamp.MinFps, FpsClamp.ClampFps(1, 30, 24));
        Assert.Equal(0, FpsClamp.ClampFps(20, 30, 25));

        Assert.Equal(30, FrameRate.ClampFps(0, 30));
        Assert.Equal(30, FrameRate.ClampFps(60, 30));
        Assert.Equal(FrameRate.MinFps, FrameRate.ClampFps(2, 30));
        // 1200 kbps at 60000 bits a frame affords 20 fps; a lower ceiling wins.
        Assert.Equal(20, FrameRate.ResolveIntervalMs(1200, 30));
        Assert.Equal(15, FrameRate.ResolveIntervalMs(1200, 15));

        Assert.Equal(10, ThrottleMath.ComputeTargetFps(100, 30));
        Assert.Equal(30, ThrottleMath.ComputeTargetFps(0, 30));
    }

    [Fact]
    public void KeyframeTimingSpacesLoneRequestsAndStretchesTheSafetyIntervalOnACleanStillLink()
    {
        long now = 100000;
        Assert.Equal(now, KeyframeTiming.NextRequestTick(false, now, now - 1000, 10000));
        Assert.Equal(now + 9000, KeyframeTiming.NextRequestTick(true, now, now - 1000, 10000));
        Assert.True(KeyframeTiming.IsRecentTrouble(now - 4999, now));
        Assert.False(KeyframeTiming.IsRecentTrouble(0, now));
        Assert.True(KeyframeTiming.IsLoneSufferer(3, 2));
        Assert.False(KeyframeTiming.IsLoneSufferer(1, 0));

        // 100 KB at 800 kbps is 1 s of link; at most 1/20 of the link gives 20 s.
        Assert.Equal(20000, KeyframeTiming.SafetyInterval(100000, 800, false));
        Assert.Equal(40000, KeyframeTiming.SafetyInterval(100000, 800, true));
        Assert.Equal(KeyframeTiming.BaseSafetyMs, KeyframeTiming.SafetyInterval(0, 800, false));
        Assert.Equal(60000, KeyframeTiming.StillScreenInterval(40000, 60000, false, true));
        Assert.Equal(40000, KeyframeTiming.StillScreenInterval(40000, 60000, true, true));

        Assert.False(KeyframeTiming.IsCleanLink(now, now - 20000, now - 5000, 0));
        Assert.True(KeyframeTiming.IsCleanLink(now, now - 20000, now - 15000, 0));
    }
}
