namespace AgentPipeClient;

/// <summary>
/// Spaces encodes on the precise clock: a frame goes when a target-rate interval has passed since
/// the last one committed, less half a capture interval of slack.
/// </summary>
internal sealed class FrameSendGate
{
    private double lastCommitMs = double.NaN;

    public bool ShouldSend(double nowMs, int targetFps, int captureFps)
        => double.IsNaN(lastCommitMs) || IceCandidates.FrameRate.IsDue((long)Math.Round(nowMs - lastCommitMs), targetFps, captureFps);

    public void Commit(double nowMs) => lastCommitMs = nowMs;
}
