namespace AgentPipeClient;

/// <summary>
/// After a loss cut of the keyframe budget the next keyframe may use a coarser quantizer for a
/// while; these decide how much coarser and for how long.
/// </summary>
internal static class LossRetryMath
{
    /// <summary>Re-arms within this long of the last clean moment count as a run.</summary>
    public const long RearmWindowMs = 30000;
    public const int MaxRearms = 4;

    /// <summary>Arms when loss bound the budget and cut it by at least the threshold percentage.</summary>
    public static bool ShouldArm(IceCandidates.StreamStage bound, int previousBudget, int budget, int thresholdPercent)
        => bound == IceCandidates.StreamStage.Value2 && previousBudget > 0 && budget < previousBudget
           && (previousBudget - budget) * 100L >= (long)previousBudget * thresholdPercent;

    /// <summary>
    /// The tuned steps, one more when the last keyframe sat at the ceiling; none when the last
    /// keyframe already fits the new budget.
    /// </summary>
    public static int RetrySteps(int steps, int lastKeyframeBytes, bool atCeiling, int budget)
    {
        if (steps <= 0 || lastKeyframeBytes > 0 && lastKeyframeBytes <= budget) return 0;
        return atCeiling ? steps + 1 : steps;
    }

    /// <summary>The raised quantizer ceiling; 0 when there is nothing to raise.</summary>
    public static int QuantizerFor(int baseQuantizer, int steps) => steps <= 0 ? 0 : Diagnostics.SizeSteps.GrowSteps(baseQuantizer, steps);

    /// <summary>A re-arm soon after the last one adds to the run; a clean spell starts it again.</summary>
    public static int NextRearmCount(long now, long lastCleanTick, int rearms)
        => lastCleanTick != 0 && now - lastCleanTick >= RearmWindowMs ? 0 : Math.Min(rearms + 1, MaxRearms);

    /// <summary>The hold doubles with each re-arm in a run.</summary>
    public static long HoldMs(int holdMs, int rearms) => (long)holdMs << Math.Clamp(rearms, 0, MaxRearms);
}
