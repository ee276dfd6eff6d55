namespace AgentPipeClient;

/// <summary>The upload a mode may use, and how keyframes are spread over it.</summary>
internal static class ModeBudget
{
    /// <summary>Frames at or above this size are paced rather than sent in one burst.</summary>
    public const int PaceBytes = 16 * 1024;
    public const int MaxSpreadMs = 500;

    /// <summary>The upload limit; with no limit set, the interval leaves 0 (no limit).</summary>
    public static int Compute(int uploadLimitKbps, int intervalMs) => uploadLimitKbps > 0 && intervalMs >= 0 ? uploadLimitKbps : 0;

    public static bool IsOversized(int bytes, bool keyFrame) => keyFrame && bytes >= PaceBytes;

    public static bool ShouldPace(int bytes, bool keyFrame) => IsOversized(bytes, keyFrame);

    /// <summary>
    /// The time to send a frame at the rate the upload leaves, shared by the viewers, times the
    /// spread factor; at most MaxSpreadMs. No rate means no spreading.
    /// </summary>
    public static double SpreadMs(int bytes, int packets, int targetKbps, int spread, int viewers, int uploadLimitKbps)
    {
        int kbps = uploadLimitKbps > 0 ? Math.Min(uploadLimitKbps / Math.Max(1, viewers), Math.Max(targetKbps, 1)) : targetKbps;
        if (kbps <= 0 || packets <= 1) return 0d;
        return Math.Min(MaxSpreadMs, bytes * 8d / kbps * Math.Max(1, spread));
    }
}
