namespace AgentPipeClient;

/// <summary>
/// The bytes encoded over the last second against what the target rate allows. Record stamps a
/// frame at the tick of the last Scale call.
/// </summary>
internal sealed class RateBudget
{
    public const long WindowMs = 1000;
    private readonly Queue<(long Tick, int Bytes)> frames = new();
    private long windowBytes;
    private long now;

    /// <summary>
    /// The share of the budget spent over the last second: 1 is on budget, above 1 over it, 0 with
    /// nothing sent or no target.
    /// </summary>
    public double Scale(int targetKbps, long tick)
    {
        now = tick;
        while (frames.Count > 0 && tick - frames.Peek().Tick >= WindowMs)
            windowBytes -= frames.Dequeue().Bytes;
        if (targetKbps <= 0) return 0;
        double budgetBytes = targetKbps * 1000d / 8d * WindowMs / 1000d;
        return windowBytes / budgetBytes;
    }

    public void Record(int bytes)
    {
        frames.Enqueue((now, bytes));
        windowBytes += bytes;
    }
}
