using AgentPipeClient;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;

namespace Streaming.Host;

/// <summary>
/// The encoder of one isolation lane: viewers whose link cannot carry the shared stream get the
/// picture encoded again at the lane's own rate, for the slowest of them. The lane's encoder is
/// created on its first frame and released again when the lane has stood idle. Lanes need the
/// FFmpeg VP8 encoder; without FFmpeg they encode nothing.
/// </summary>
internal sealed class IsolationLaneEncoder : IDisposable
{
    private const long IdleReleaseMs = 10_000;
    private const int MinKeyframeBudgetBytes = 16 * 1024;

    /// <summary>The shared stream's encode size, frame rate and rate for this frame.</summary>
    public readonly record struct EncodeParameters(int Width, int Height, int Fps, bool OverBudget, int TargetKbps);

    /// <summary>One encoded lane frame.</summary>
    public sealed class EncodedFrame
    {
        private readonly byte[] data;
        private readonly bool keyFrame;
        private readonly int targetKbps;

        public EncodedFrame(byte[] data, bool keyFrame, int targetKbps)
        {
            this.data = data;
            this.keyFrame = keyFrame;
            this.targetKbps = targetKbps;
        }

        public byte[] Data() => data;
        public bool KeyFrame() => keyFrame;
        public int TargetKbps() => targetKbps;
    }

    private readonly ILogger? logger;
    private readonly FrameStats stats = new();
    private readonly object gate = new();
    private Vp8Encoder? encoder;
    private int laneKbps, laneWidth, laneHeight;
    private long lastEncodeTick;
    private bool keyframeRequested;
    private int budgetHalvings;

    public IsolationLaneEncoder(ILogger? logger = null)
    {
        this.logger = logger;
    }

    public int LaneKbps() => Volatile.Read(ref laneKbps);
    public int LaneWidth() => laneWidth;
    public int LaneHeight() => laneHeight;

    /// <summary>The quantizer ceiling the lane's encoder runs with; 0 before it exists.</summary>
    public int QualityTarget()
    {
        lock (gate) return encoder?.QuantizerWindow ?? 0;
    }

    /// <summary>The keyframe budget the lane's encoder runs with; 0 before it exists.</summary>
    public int AppliedBudgetBytes()
    {
        lock (gate) return encoder?.KeyframeBudget ?? 0;
    }

    /// <summary>Frames, keyframes, sizes and quantizers of the lane's output, a window at a time.</summary>
    public FrameStats SendStats() => stats;

    /// <summary>The next lane frame is a keyframe.</summary>
    public void RequestKeyframe()
    {
        lock (gate) keyframeRequested = true;
    }

    /// <summary>
    /// Encodes <paramref name="frame"/> for the lane at the shared stream's size and frame rate and
    /// at <paramref name="slowestKbps"/> (the shared target when 0). An unchanged frame is not
    /// encoded again unless a keyframe is due. While members lose packets
    /// (<paramref name="lossPercent"/>), keyframes are kept smaller, so that fewer of their packets
    /// are at risk. Returns null when nothing was produced.
    /// </summary>
    public EncodedFrame? EncodeFrame(CapturedFrame frame, int memberCount, EncodeParameters meta, int slowestKbps, bool unchanged, long tick, int tier, int lossPercent)
    {
        lock (gate)
        {
            if (unchanged && !keyframeRequested && encoder != null || !VideoCodecs.FFmpegAvailable)
                return null;
            if (encoder == null)
            {
                encoder = new Vp8Encoder(logger);
                keyframeRequested = true;
                logger?.LogDebug("Isolation lane {Tier} encoder created for {Members} viewer(s)", tier, memberCount);
            }

            int kbps = slowestKbps > 0 ? slowestKbps : meta.TargetKbps;
            encoder.TargetBitrateKbps = kbps;
            encoder.TargetFps = meta.Fps;
            encoder.SetRequestedSize(meta.Width, meta.Height);
            // The tuned keyframe target, less the members' loss (at most half).
            int budget = Math.Max(MinKeyframeBudgetBytes, (TuningDefaults.KeyFrameTargetBytes >> budgetHalvings) * (100 - Math.Clamp(lossPercent, 0, 50)) / 100);
            if (budget != encoder.KeyframeBudget)
                encoder.RequestKeyframeBudget(budget);
            if (keyframeRequested)
            {
                encoder.MarkReconfigured();
                keyframeRequested = false;
            }

            byte[] data = encoder.Encode(frame.Width, frame.Height, frame.Data, frame.Format == VideoPixelFormat.I420);
            lastEncodeTick = tick;
            Volatile.Write(ref laneKbps, kbps);
            laneWidth = meta.Width > 0 ? Math.Min(meta.Width, frame.Width) : frame.Width;
            laneHeight = meta.Height > 0 ? Math.Min(meta.Height, frame.Height) : frame.Height;
            if (data.Length == 0)
                return null;
            // Bit 0 of a VP8 frame tag is clear on a keyframe.
            bool keyFrame = (data[0] & 1) == 0;
            stats.Record(data.Length, encoder.PreferredSpeed, keyFrame, encoder.QuantizerWindow);
            return new EncodedFrame(data, keyFrame, kbps);
        }
    }

    /// <summary>
    /// A member reported the lane's keyframes arriving holed: when <paramref name="shrink"/>, the
    /// lane's keyframe budget halves (at most twice) until the lane is released.
    /// </summary>
    public void ReduceBudgetForKeyframe(long now, bool shrink)
    {
        if (!shrink)
            return;
        lock (gate)
            budgetHalvings = Math.Min(budgetHalvings + 1, 2);
    }

    /// <summary>Frees the lane's encoder once the lane has had no frame for ten seconds.</summary>
    public void ReleaseIdleLane(long now)
    {
        lock (gate)
        {
            if (encoder == null || now - lastEncodeTick < IdleReleaseMs)
                return;
            encoder.Dispose();
            encoder = null;
            budgetHalvings = 0;
            Volatile.Write(ref laneKbps, 0);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            encoder?.Dispose();
            encoder = null;
        }
    }
}
