namespace AgentPipeClient;

internal static class FrameGate
{
    /// <summary>Open once the warm-up window after the last rebuild has passed, or when there was none.</summary>
    public static bool IsGateOpen(long sinceRebuildMs, bool rebuilt, int warmupMs) => !rebuilt || sinceRebuildMs >= warmupMs;
}
