namespace IceCandidates;

/// <summary>
/// Frame-rate ceilings and intervals: what the viewers and the capture allow, what the bitrate
/// affords, and when the next frame is due.
/// </summary>
internal static class FrameRate
{
    /// <summary>The supported frame rates, highest first; the last is the lowest supported.</summary>
    public static readonly int[] FpsTiers = { 60, 30, 24, 15, 8 };

    public static int MinFps => FpsTiers[^1];

    /// <summary>
    /// The viewers' requested rate, never above the capture rate nor below the lowest tier. No
    /// request (zero or less) leaves the capture rate.
    /// </summary>
    public static int ClampFps(int requestedFps, int captureFps)
    {
        if (requestedFps <= 0) return captureFps;
        return Math.Clamp(requestedFps, Math.Min(MinFps, captureFps), captureFps);
    }

    /// <summary>
    /// The milliseconds a frame takes at the given rate when each frame gets at least
    /// MinBitsPerFrame; zero when there is no rate.
    /// </summary>
    public static int FrameIntervalMs(int targetKbps)
        => targetKbps <= 0 ? 0 : AgentPipeClient.TuningDefaults.MinBitsPerFrame / targetKbps;

    /// <summary>
    /// The frame rate the bitrate affords (each frame at least MinBitsPerFrame), between the lowest
    /// tier and the ceiling. No rate leaves the ceiling.
    /// </summary>
    public static int ResolveIntervalMs(int targetKbps, int ceilingFps)
    {
        int interval = FrameIntervalMs(targetKbps);
        if (interval <= 0) return ceilingFps;
        return Math.Clamp(1000 / interval, Math.Min(MinFps, ceilingFps), ceilingFps);
    }

    /// <summary>
    /// True when a frame at the target rate is due. Captured frames arrive on the capture rate's
    /// grid, so half a capture interval early still counts.
    /// </summary>
    public static bool IsDue(long sinceLastMs, int targetFps, int captureFps)
    {
        if (targetFps <= 0) return true;
        long slack = captureFps > 0 ? 1000 / captureFps / 2 : 0;
        return sinceLastMs + slack >= 1000 / targetFps;
    }
}
