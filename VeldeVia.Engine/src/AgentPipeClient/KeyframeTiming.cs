namespace AgentPipeClient;

/// <summary>
/// When keyframes are asked for and sent: trouble windows, the lone-sufferer rules, and the safety
/// keyframe interval.
/// </summary>
internal static class KeyframeTiming
{
    /// <summary>A trouble stamp within this long counts as trouble.</summary>
    public const long TroubleWindowMs = 5000;
    /// <summary>A lone sufferer can't shrink the shared keyframe below this.</summary>
    public const int LoneFloorBytes = 32 * 1024;
    /// <summary>Requests in shared trouble are spaced at least this far from the last keyframe.</summary>
    public const long SharedSpacingMs = 2000;
    /// <summary>A link is clean after this long with no join and no loss.</summary>
    public const long CleanLinkMs = 10000;
    public const long BaseSafetyMs = 10000;
    public const long MaxSafetyMs = 120000;
    /// <summary>Safety keyframes may take at most 1/20 of the link.</summary>
    public const int SafetyShareDivisor = 20;

    /// <summary>A zero stamp means never troubled.</summary>
    public static bool IsRecentTrouble(long troubleAt, long now) => troubleAt != 0 && now - troubleAt < TroubleWindowMs;

    public static bool IsTroubledAt(long troubleAt, long now) => IsRecentTrouble(troubleAt, now);

    /// <summary>The viewer is in trouble alone when it has company and at least one other is clean.</summary>
    public static bool IsLoneSufferer(int connected, int clean) => connected > 1 && clean > 0;

    /// <summary>Shared trouble: two or more viewers troubled, and at least half of those connected.</summary>
    public static bool IsSharedTrouble(int connected, int troubled) => troubled >= 2 && troubled * 2 >= connected;

    public static long IntervalMs(int seconds) => seconds * 1000L;

    /// <summary>A lone sufferer's request is due an interval after its last keyframe; anyone else's now.</summary>
    public static long NextRequestTick(bool lone, long now, long lastKeyframe, long intervalMs)
        => lone && lastKeyframe != 0 ? lastKeyframe + intervalMs : now;

    public static long SharedSpacingDeadline(long now, long lastKeyframe)
        => lastKeyframe == 0 ? now : Math.Max(now, lastKeyframe + SharedSpacingMs);

    /// <summary>
    /// Floors a lone sufferer's shrink target; 0 when the floor leaves nothing to step to.
    /// </summary>
    public static int ApplyLoneFloor(int target, int budget)
    {
        if (target <= 0) return 0;
        int floored = Math.Max(target, LoneFloorBytes);
        return floored >= budget ? 0 : floored;
    }

    /// <summary>
    /// A holed report is left to the isolation lane when that is on, the holes are tracked, the
    /// viewer has company, and, where required, another viewer is clean.
    /// </summary>
    public static bool LeaveToLane(bool enabled, bool requiresClean, bool holesTracked, int connected, int clean)
        => enabled && holesTracked && connected > 1 && (!requiresClean || clean > 0);

    /// <summary>
    /// The clean viewers' estimate when there is one, else the overall one, never above the mode's
    /// rate; with no estimate the mode's rate.
    /// </summary>
    public static int ChooseBitrate(int estimateKbps, int cleanEstimateKbps, int modeKbps)
    {
        int estimate = cleanEstimateKbps > 0 ? cleanEstimateKbps : estimateKbps;
        if (estimate <= 0) return modeKbps;
        return modeKbps > 0 ? Math.Min(estimate, modeKbps) : estimate;
    }

    public static bool ShouldStampJoin(bool enabled, bool excluded) => enabled && !excluded;

    /// <summary>Clean: viewers for a while, and no join or loss in that time. A zero stamp means never.</summary>
    public static bool IsCleanLink(long tick, long firstViewerTick, long lastJoinTick, long lastLossTick)
        => firstViewerTick != 0 && tick - firstViewerTick >= CleanLinkMs
           && (lastJoinTick == 0 || tick - lastJoinTick >= CleanLinkMs)
           && (lastLossTick == 0 || tick - lastLossTick >= CleanLinkMs);

    /// <summary>
    /// Long enough that the last keyframe's size takes at most 1/20 of the rate, at least the base
    /// interval; doubled on a clean link; at most MaxSafetyMs.
    /// </summary>
    public static long SafetyInterval(int lastKeyframeBytes, int kbps, bool cleanLink)
    {
        long interval = BaseSafetyMs;
        if (lastKeyframeBytes > 0 && kbps > 0)
            interval = Math.Max(interval, lastKeyframeBytes * 8L / kbps * SafetyShareDivisor);
        if (cleanLink) interval *= 2;
        return Math.Min(interval, MaxSafetyMs);
    }

    /// <summary>A still screen on a clean link stretches the interval to the still-screen one.</summary>
    public static long StillScreenInterval(long interval, int stillMs, bool keyframeNeeded, bool cleanLink)
        => !keyframeNeeded && cleanLink && stillMs > interval ? stillMs : interval;

    /// <summary>With feedback evidence the interval stretches to the evidence interval.</summary>
    public static long EvidenceInterval(long interval, int evidenceMs) => Math.Max(interval, evidenceMs);
}
