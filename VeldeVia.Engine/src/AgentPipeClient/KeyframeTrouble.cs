namespace AgentPipeClient;

/// <summary>Which viewers' keyframe trouble counts when a shared keyframe is sized.</summary>
internal static class KeyframeTrouble
{
    public static bool IsTroubled(long troubleAt, long now) => KeyframeTiming.IsRecentTrouble(troubleAt, now);

    /// <summary>True when another connected viewer, besides the one asking, is clean.</summary>
    public static bool AnyOtherClean(int connected, int clean) => connected > 1 && clean > 0;

    /// <summary>
    /// A troubled or locked viewer is left out while others are clean and its trouble is recent.
    /// </summary>
    public static bool ShouldExclude(bool locked, bool troubled, long troubleAt, long now, int connected, int clean)
        => (locked || troubled && now - troubleAt < KeyframeTiming.TroubleWindowMs) && AnyOtherClean(connected, clean);
}
