namespace AgentPipeClient;

internal static class BackoffCalculator
{
    /// <summary>A tuning profile's minor-change frame cap: a positive value is the cap, anything else turns it off.</summary>
    public static int? ComputeWindowSize(int raw) => raw > 0 ? raw : null;

    /// <summary>
    /// A still screen may encode again once a frame interval at <paramref name="fps"/> has passed
    /// since the last encode, or while local input came within that interval.
    /// </summary>
    public static bool IsThresholdMet(long sinceEncodeMs, long sinceInputMs, int fps)
    {
        long intervalMs = 1000L / Math.Max(1, fps);
        return sinceEncodeMs >= intervalMs || sinceInputMs <= intervalMs;
    }
}

internal static class BackoffRules
{
    /// <summary>While active, a retry delay never falls below the last one; a zero last delay leaves it as given.</summary>
    public static long ExtendDelay(bool active, long delayMs, long lastMs)
    {
        if (!active || lastMs == 0L) return delayMs;
        return Math.Max(delayMs, lastMs);
    }
}
