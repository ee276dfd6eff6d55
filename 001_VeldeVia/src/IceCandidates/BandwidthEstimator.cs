namespace IceCandidates;

/// <summary>
/// Converts between a keyframe byte budget and libvpx's max-intra-rate, which caps a keyframe at a
/// percentage of the average frame (bitrate / 8 / fps bytes).
/// </summary>
internal static class BandwidthEstimator
{
    private const int MinIntraRate = 100;
    private const int MaxIntraRate = 2000;

    /// <summary>
    /// The max-intra-rate that keeps a keyframe within <paramref name="keyframeBudgetBytes"/> when
    /// keyframes come out <paramref name="keyframeRatio"/> times larger than the cap asks, within
    /// 100..2000 %.
    /// </summary>
    public static int EstimateFromRate(int kbps, int fps, int keyframeBudgetBytes, double keyframeRatio)
    {
        double frameBytes = AverageFrameBytes(kbps, fps);
        if (frameBytes <= 0 || keyframeBudgetBytes <= 0)
            return MinIntraRate;
        double percent = keyframeBudgetBytes / (frameBytes * Math.Max(1d, keyframeRatio)) * 100d;
        return (int)Math.Clamp(Math.Round(percent), MinIntraRate, MaxIntraRate);
    }

    /// <summary>The keyframe size, in bytes, that <paramref name="intraRatePercent"/> allows at this rate.</summary>
    public static int BytesFor(int kbps, int fps, int intraRatePercent)
        => (int)(AverageFrameBytes(kbps, fps) * intraRatePercent / 100d);

    private static double AverageFrameBytes(int kbps, int fps) => kbps * 1000d / 8d / Math.Max(1, fps);
}
