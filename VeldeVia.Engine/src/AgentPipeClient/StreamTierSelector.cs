using Diagnostics;

namespace AgentPipeClient;

/// <summary>
/// Judges the video of a viewer's connection: Value0 fine (or nothing to judge), Value1 no video
/// yet after the start, Value2 video that stopped.
/// </summary>
internal static class StreamTierSelector
{
    public const long NoVideoMs = 5000;
    public const long StallMs = 3000;

    public static ChannelState SelectTier(bool isCurrent, bool connected, long receivedBytes, long sinceStartMs, long sinceLastVideoMs)
    {
        if (!isCurrent || !connected) return ChannelState.Value0;
        if (receivedBytes <= 0) return sinceStartMs >= NoVideoMs ? ChannelState.Value1 : ChannelState.Value0;
        return sinceLastVideoMs >= StallMs ? ChannelState.Value2 : ChannelState.Value0;
    }
}
