namespace AgentPipeClient;

/// <summary>How much of the recent picture stood still: the share of the last frames that were unchanged.</summary>
internal sealed class QualityProbe
{
    public const int Window = 60;
    private readonly Queue<bool> frames = new();
    private int unchanged;

    public void Record(bool frameUnchanged)
    {
        frames.Enqueue(frameUnchanged);
        if (frameUnchanged) unchanged++;
        if (frames.Count > Window && frames.Dequeue()) unchanged--;
    }

    public double StaticFraction() => frames.Count == 0 ? 0d : (double)unchanged / frames.Count;
}
