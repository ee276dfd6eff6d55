namespace VeldeVia.Shared.Models;

// Control-channel messages between a host and its viewers, sent as JSON payloads of a
// ControlEnvelope. A viewer's viewport (ViewportSize) travels as VeldeVia.Engine.Services.ViewportRequest.

/// <summary>Host → viewer: the degradation tier the host is in and its wording.</summary>
public sealed class DegradationTierDto
{
    public int Tier { get; init; }
    public string? Description { get; init; }
}

/// <summary>Host → viewer: the host's resolution, modes and monitors.</summary>
public sealed class DisplayInfoDto
{
    public int CurrentWidth { get; init; }
    public int CurrentHeight { get; init; }
    public List<DisplayModeDto> Modes { get; init; } = new();
    public string? SharedMonitorName { get; set; }
    public int MonitorCount { get; set; }
    /// <summary>Device name → label of each monitor a viewer may pick, in enumeration order.</summary>
    public Dictionary<string, string>? Monitors { get; set; }
    public string? SharedMonitorDevice { get; set; }
    public bool CanSwitchMonitor { get; set; }
    public string? MonitorNote { get; set; }
}

public sealed class DisplayModeDto
{
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>Host → viewer: the encoder's output over the last stats window.</summary>
public sealed class EncoderQualityDto
{
    public int WindowMs { get; init; }
    public int Frames { get; init; }
    public int KeyFrames { get; init; }
    public int InterFrameBytes { get; init; }
    public int KeyFrameBytes { get; init; }
    public double QMean { get; init; }
    public int QMin { get; init; }
    public int QMax { get; init; }
    public int AtCeiling { get; init; }
    public int QCeiling { get; init; }
    public int EncodeWidth { get; init; }
    public int EncodeHeight { get; init; }
    public int KeyFrameBudgetBytes { get; init; }
    public int TargetKbps { get; init; }
    public double InkChroma { get; init; }
    public double InkPct { get; init; }
    public int HostThrottleFlags { get; init; }
    public int HostThrottleFpsCap { get; init; }
    public int HostMaxFps { get; init; }
    public int? HostCpuPercent { get; init; }
    public int? HostAppCpuPercent { get; init; }
}

/// <summary>Host → viewer: the rate asked for and the rate the stream gets.</summary>
public sealed class EncoderRateDto
{
    public int RequestedKbps { get; init; }
    public int EffectiveKbps { get; init; }
    public bool Limited { get; init; }
    public int SharedUploadViewers { get; init; }
    public bool HostBusy { get; init; }
    public int UploadKbps { get; init; }
    public bool UploadAssumed { get; init; }
}

/// <summary>Host → viewer: fingerprint cells of a frame to compare a golden recovery against.</summary>
public sealed class GoldenCheckDto
{
    public string? Cells { get; init; }
    public uint RtpTimestamp { get; init; }
    public uint GoldenStamp { get; init; }
    public string? GoldenCells { get; init; }
}

/// <summary>Host → viewer: whether the host desktop can be shown, and why not.</summary>
public sealed class HostDesktopStateDto
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
}

public sealed class HostNetworkInfoDto
{
    public List<string> MacAddresses { get; init; } = new();
}

/// <summary>Host → viewer: a keyframe request is held and answered after DueInMs.</summary>
public sealed class KeyFrameDeferredDto
{
    public int DueInMs { get; init; }
    public bool Lane { get; init; }
}

/// <summary>Viewer → host: a keyframe request with the viewer's delivery counters.</summary>
public sealed class KeyFrameDemandDto
{
    public int Suppressed { get; init; }
    public int Queued { get; init; }
    public int Unanswered { get; init; }
    public int Undelivered { get; init; }
    public int UndeliveredBytes { get; init; }
    public bool GoldenAware { get; init; }
    public int[]? HeldGoldens { get; set; }
    public uint[]? HeldGoldenStamps { get; set; }
}

/// <summary>A round-trip probe, echoed back with the same Id.</summary>
public sealed class LatencyProbeDto
{
    public int Id { get; init; }
}

/// <summary>Viewer → host: resend Count packets starting at FromSequence.</summary>
public sealed class PacketNackDto
{
    public ushort FromSequence { get; init; }
    public int Count { get; init; }
    public bool AcceptBatch { get; init; }
    public bool AcceptVideoRepair { get; init; }
}

public sealed class PeerBuildInfoDto
{
    public string? Version { get; init; }
    public string? HostedBy { get; init; }
    public string? Os { get; init; }
    public string? Machine { get; init; }
    public string? SentAtUtc { get; init; }
}

public sealed class RecordingPolicyDto
{
    public bool AllowViewerRecording { get; init; }
}

/// <summary>Viewer → host: the viewer started or stopped recording.</summary>
public sealed class RecordingStateDto
{
    public bool Recording { get; init; }
    public string? ViewerName { get; init; }
}

public sealed class SelectMonitorDto
{
    public string DeviceName { get; init; } = "";
}

/// <summary>Viewer → host: transport-wide congestion feedback, base64.</summary>
public sealed class TransportFeedbackDto
{
    public string? Twcc { get; init; }
}

public sealed class ViewerCapabilitiesDto
{
    public bool RendersPointers { get; init; }
}

/// <summary>Viewer → host: who the viewer is.</summary>
public sealed class ViewerIdentityDto
{
    public string? AppId { get; init; }
    public string? DisplayName { get; init; }
    public string? Version { get; init; }
    public bool? IsAutoReconnect { get; init; }
}

public sealed class ViewingQualityDto
{
    public ViewingQualityLevel Level { get; init; }
}
