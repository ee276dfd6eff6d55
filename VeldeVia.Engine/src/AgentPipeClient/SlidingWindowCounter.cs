namespace AgentPipeClient;

/// <summary>The frames and bytes sent over the last two seconds.</summary>
internal sealed class SlidingWindowCounter
{
    public const long WindowMs = 2000;
    private readonly Queue<(long Tick, int Bytes)> sent = new();
    private long windowBytes;

    public void RecordSent(int bytes, bool keyFrame, long tick)
    {
        sent.Enqueue((tick, bytes));
        windowBytes += bytes;
        Trim(tick);
    }

    /// <summary>Frames a second delivered over the window; 0 until a full window has passed.</summary>
    public int DeliveredFps(long tick)
    {
        Trim(tick);
        return sent.Count == 0 ? 0 : (int)(sent.Count * 1000L / WindowMs);
    }

    public int EstimateKbps(long tick)
    {
        Trim(tick);
        return (int)(windowBytes * 8 / WindowMs);
    }

    private void Trim(long tick)
    {
        while (sent.Count > 0 && tick - sent.Peek().Tick >= WindowMs)
            windowBytes -= sent.Dequeue().Bytes;
    }
}
