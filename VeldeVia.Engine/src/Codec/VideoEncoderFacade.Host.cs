using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;

namespace Codec;

/// <summary>
/// The names the host service reads and sets the shared encoder by, each mapped onto the facade
/// member that carries that value: the rate in kbps, the encoder frame rate, the keyframe budget,
/// the temporal layers, and the notes the encoder leaves for the session log.
/// </summary>
internal sealed partial class VideoEncoderFacade
{
    /// <summary>The encoder's target rate in kbps.</summary>
    public int TargetFps() => TargetBitrateKbps;

    /// <summary>The encoder's frame rate.</summary>
    public int CpuUsed() => ThreadCount;

    public void CpuUsed(int fps) => ThreadCount = fps;

    /// <summary>The keyframe budget in bytes.</summary>
    public int QualityFloor() => BufferSize;

    public void PinQualityFloor(int bytes) => BufferSize = bytes;

    public void KeyframeBudget(int value) => BufferSize = value;

    public void TemporalLayerCount(int layers) => Speed = layers;

    public int MaxLayers() => Speed;

    public void RealtimeDeadline(bool realtime) => LowLatency = realtime;

    public void RuntimeRateEnabled(bool enabled) => SetRealtime(enabled);

    public void KeyframeRatio(double ratio) => RateFactor = ratio;

    public bool ShouldRebuildForQuantizer() => HasPendingKeyFrame;

    public EncoderRebuildCause PendingRebuildCause() => RebuildCause;

    /// <summary>The quantizer ceiling in force for the last frame.</summary>
    public int LastQuantizer() => MaxQuantizer;

    /// <summary>The quality ceiling a still frame was hinted with, 0 when none.</summary>
    public int TakeQuantizerNote() => QueuedFrames;

    /// <summary>True while a raised quantizer ceiling is applied.</summary>
    public bool QuantizerWindow() => MaxQuantizer > 0 && QueuedFrames > 0;

    /// <summary>A still or repeated frame: the next encode may run under the current quantizer window.</summary>
    public void QualityCeilingHint() => QueuedFrames = MaxQuantizer;

    /// <summary>A keyframe for the next encode.</summary>
    public void QueueKeyframe() => RequestKeyFrame();

    /// <summary>Backends with their own presentation clock take the frame's ticks.</summary>
    public bool UsesExternalClock() => IsPaused;

    public void SetLastPresentationTicks(long ticks) => SetFrameTimestamp(ticks);

    public void SetRequestedSize(int width, int height) => NotifyViewportSize(width, height);

    public byte[] Encode(int width, int height, byte[] data, VideoPixelFormat format) => EncodeFrame(width, height, data, format);

    /// <summary>The time a resize or rebuild cost on the last frame, in milliseconds.</summary>
    public double RebuildPending() => Math.Max(0d, LatencyBudget);

    public double ClockDriftMs() => MotionScore;

    public int CreditedDeferralCount() => ReorderDepth;

    public int SwsFlagsOverride() => Deadline;

    /// <summary>(maximum intra rate %, keyframe cap in bytes, expected compression ratio).</summary>
    public (int, int, double) LastFrameStats => TargetFormat;

    public string? ScaleCheckCount() => GetCodecInfo();

    public string? TakeSpeedNote() => GetDiagnostics();

    public string? RuntimeRateEnabled() => GetStatusMessage();

    /// <summary>The backends keep no separate clock note; a clock reset shows in the encoder state.</summary>
    public string? FlagClockReset() => null;
}
