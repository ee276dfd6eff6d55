namespace AgentPipeClient;

/// <summary>The encoder's frame rate, following what is delivered but never above the ask.</summary>
internal static class FpsClamp
{
    public const int MinFps = 5;

    /// <summary>
    /// The new encoder rate, or 0 for no change. With no delivered rate measured yet the encoder
    /// runs at the asked rate; otherwise it runs a quarter above the delivered rate, so it can
    /// grow, between MinFps and the asked rate.
    /// </summary>
    public static int ClampFps(int deliveredFps, int targetFps, int currentFps)
    {
        if (targetFps <= 0) return 0;
        int next = deliveredFps <= 0
            ? targetFps
            : Math.Clamp(deliveredFps + (deliveredFps + 3) / 4, Math.Min(MinFps, targetFps), targetFps);
        return next == currentFps ? 0 : next;
    }
}
