namespace VeldeVia.Engine.Services;

/// <summary>
/// Colour statistics of one reporting window: the frames sampled, the mean chroma of the "ink"
/// (non-background) pixels, and the share of pixels that are ink.
/// </summary>
internal sealed record RuntimeStatistics(int Frames, double InkChroma, double InkPct);

/// <summary>
/// Gathers colour statistics under a label and hands them out one window at a time.
/// </summary>
internal sealed class ColorStatsCollector
{
    private readonly object gate = new();
    private RuntimeStatistics? window;
    private RuntimeStatistics? last;

    public string Label { get; init; } = "";

    /// <summary>
    /// The current window, which is then started afresh; null when nothing was sampled.
    /// </summary>
    public RuntimeStatistics? TakeSnapshot()
    {
        lock (gate)
        {
            var taken = window;
            window = null;
            if (taken != null) last = taken;
            return taken;
        }
    }

    /// <summary>
    /// (ink chroma, ink percent) of the latest window, or null before any.
    /// </summary>
    public (double, double)? GetBrightSummary()
    {
        lock (gate)
        {
            var latest = window ?? last;
            return latest == null ? null : (latest.InkChroma, latest.InkPct);
        }
    }
}
