using VeldeVia.Shared.Models;

namespace VeldeVia.Shared.Control;

/// <summary>One request line to the service's control pipe; which members count depends on <see cref="Verb"/>.</summary>
public sealed class ControlRequest
{
    public ControlVerb Verb { get; set; }
    /// <summary>Setting or input-switch name, viewer id, monitor device name or ending reason.</summary>
    public string? Name { get; set; }
    public bool Value { get; set; }
    public string? Password { get; set; }
    public bool RequireApproval { get; set; }
}

/// <summary>The service's answer line; subscriptions also send one per status change.</summary>
public sealed class ControlResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public ControlStatus? Status { get; set; }
}

/// <summary>A viewer's pointer on a service-hosted session, relayed to the tray for its overlay.</summary>
public sealed class ControlPointerFrame
{
    public string ViewerId { get; set; } = string.Empty;
    /// <summary>Position on the monitor, normalised to 0..1.</summary>
    public double NormX { get; set; }
    public double NormY { get; set; }
    public bool Visible { get; set; }
    public string? MonitorDevice { get; set; }
    public string? Label { get; set; }
    public int ColorIndex { get; set; }
    public bool IsHost { get; set; }
    public PointerState State { get; set; }
}

/// <summary>A viewer waits for the host's approval of a service-hosted session.</summary>
public sealed class ControlApprovalRequest
{
    public string ViewerId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Source { get; set; } = string.Empty;
    public int ExpiresInSeconds { get; set; }
}

/// <summary>The host's answer to a <see cref="ControlApprovalRequest"/>, matched by viewer id.</summary>
public sealed class ControlApprovalAnswer
{
    public string ViewerId { get; set; } = string.Empty;
    public bool Accept { get; set; }
}

/// <summary>
/// One line of the clipboard relay: a link opening or closing, a control message
/// (<see cref="ControlKind"/> is a <see cref="ControlMessageKind"/>), or a chunk of a pull whose
/// bytes travel as Base64 in <see cref="Data"/>.
/// </summary>
public sealed class ClipboardFrame
{
    public string LinkId { get; set; } = string.Empty;
    public ClipboardFrameKind Kind { get; set; }
    public int ControlKind { get; set; }
    public string? PayloadJson { get; set; }
    public int PullId { get; set; }
    public long Offset { get; set; }
    public string? Data { get; set; }
}
