namespace VeldeVia.Engine.Services;

/// <summary>
/// Pure decision for the streamer's own-PC shutdown/restart grace.
/// </summary>
public enum ShutdownStreamAction
{
    KeepStreaming,
    StopNoViewers,
    StopNoFrames,
    StopBudgetSpent,
}

public static class ShutdownStreamPolicy
{
    public const int BudgetMs = 10000;
    public const int NoFrameTimeoutMs = 2500;

    public const string ViewerNotice =
        "This computer is shutting down. The screen will keep showing until it switches off.";

    /// <param name="elapsedMs">How long the exit block has been running.</param>
    /// <param name="sinceLastFrameMs">Ms since the last real screen frame; &lt; 0 = none yet this session.</param>
    /// <param name="viewerCount">Connected viewers.</param>
    public static ShutdownStreamAction Decide(long elapsedMs, long sinceLastFrameMs, int viewerCount)
    {
        // The checks run in priority order: no viewers first, then stalled frames, then the time
        // budget.
        if (viewerCount <= 0) return ShutdownStreamAction.StopNoViewers;
        // A negative value means no frame has arrived yet this session, which stops the stream
        // just like a 2500 ms stall.
        if (sinceLastFrameMs < 0 || sinceLastFrameMs >= NoFrameTimeoutMs) return ShutdownStreamAction.StopNoFrames;
        if (elapsedMs >= BudgetMs) return ShutdownStreamAction.StopBudgetSpent;
        return ShutdownStreamAction.KeepStreaming;
    }
}
