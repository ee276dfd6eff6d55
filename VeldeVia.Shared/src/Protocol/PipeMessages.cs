using VeldeVia.Shared.Models;

namespace VeldeVia.Shared.Protocol;

// The JSON payloads of the agent pipe's messages (PipeProtocol), by message type.

/// <summary>An empty payload, for messages whose type says it all.</summary>
public sealed class SentinelObject
{
}

/// <summary>A display mode the agent's desktop can be set to.</summary>
public sealed record PipeDisplayMode(int Width, int Height);

/// <summary>Ready: the agent's first message, with its desktop as it stands.</summary>
public sealed class PipeReadyMessage
{
    public int ProtocolVersion { get; set; }
    public string? AgentVersion { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public List<MonitorInfo>? Monitors { get; set; }
    public List<PipeDisplayMode>? SupportedModes { get; set; }
}

public sealed class PipeAuthMessage
{
    public string Nonce { get; set; } = string.Empty;
}

public sealed class PipeStartCaptureMessage
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public bool UseDesktopDuplication { get; set; }
}

public sealed class PipeSetResolutionMessage
{
    /// <summary>Echoed in the <see cref="PipeResolutionResultMessage"/> that answers it.</summary>
    public int RequestId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class PipeResolutionResultMessage
{
    public int RequestId { get; set; }
    public bool Applied { get; set; }
    /// <summary>The resolution now in force, applied or not.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class PipeSetCaptureMonitorMessage
{
    public string DeviceName { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>Input for the agent to inject; X and Y normalised to the captured picture.</summary>
public sealed class PipeInputEventMessage
{
    public string EventType { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public int Button { get; set; }
    public int KeyCode { get; set; }
    public int Delta { get; set; }
    public bool IsDown { get; set; }
}

public sealed class PipeInputPolicyMessage
{
    /// <summary>Whether input may go into the secure desktop (logon screen, UAC prompt).</summary>
    public bool AllowSecureDesktopInput { get; set; }
}

public sealed class PipeDesktopChangedMessage
{
    /// <summary>The input desktop's name, e.g. <c>Default</c> or <c>Winlogon</c>.</summary>
    public string Desktop { get; set; } = string.Empty;
}

public sealed class PipeCursorPositionMessage
{
    public int X { get; set; }
    public int Y { get; set; }
    public bool Visible { get; set; }
}

/// <summary>The capture's actual rectangle in virtual-screen coordinates, and its display.</summary>
public sealed class PipeCaptureGeometryMessage
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? DeviceName { get; set; }
}

public sealed class PipeMonitorsChangedMessage
{
    public List<MonitorInfo>? Monitors { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public List<PipeDisplayMode>? SupportedModes { get; set; }
}

public sealed class PipeErrorMessage
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}
