namespace AgentPipeClient;

/// <summary>
/// The encode-bound still speed: when encoding can't keep up with the asked rate the encoder
/// switches to a faster speed, held for at least the hold time.
/// </summary>
internal sealed class ActivityThrottle
{
    private bool active;
    private long since;
    private long holdMs;

    public bool IsActive() => active;

    public long IntervalMs() => holdMs;

    /// <summary>The encode time predicted at the faster speed: the encode part halves, resizing stays.</summary>
    public static double ComputeBackoffTarget(double frameMs, double resizeMs)
        => resizeMs + Math.Max(0d, frameMs - resizeMs) / 2d;

    /// <summary>
    /// Switches on when encoding holds the rate below the ask and a pinned speed or CPU limit
    /// doesn't forbid it; switches off after the hold once the ask is met. True when it switched.
    /// </summary>
    public bool EvaluateTrigger(long tick, int hold, bool pinned, bool belowAsk, int targetFps, double frameMs, double resizeMs, int askedFps)
    {
        bool encodeBound = !pinned && belowAsk && askedFps > 0 && frameMs * askedFps > 1000d;
        if (!active && encodeBound)
        {
            active = true;
            since = tick;
            holdMs = hold;
            return true;
        }
        if (active && !encodeBound && tick - since >= holdMs && targetFps >= askedFps)
        {
            active = false;
            return true;
        }
        return false;
    }
}
