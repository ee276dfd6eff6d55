using System.Text.Json.Serialization;

namespace VeldeVia.Shared.Control;

/// <summary>Kind of a clipboard-link frame.</summary>
public enum ClipboardFrameKind
{
    /// <summary>
    /// Unknown is 0, so a default or unset frame kind is never mistaken for a real one.
    /// </summary>
    Unknown = 0,
    Open = 1,
    Close = 2,
    Control = 3,
    Chunk = 4,
}

/// <summary>The operation a control request/event carries; payload-specific members are only
/// meaningful for some verbs.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ControlVerb>))]
public enum ControlVerb
{
    /// <summary>
    /// Serialized by name through JsonStringEnumConverter, so renaming a member breaks the wire
    /// format, but reordering does not.
    /// </summary>
    Unknown,
    GetStatus,
    SetSetting,
    SubscribeStatus,
    /// <summary>Re-arm hosting on demand (symmetric with <see cref="StopHosting"/>), but only
    /// while the standing policy still allows hosting.</summary>
    StartHosting,
    /// <summary>Release the host's own hosting intent so this device goes back to unreachable
    /// (<see cref="ControlStatus.Hosting"/> eventually false).</summary>
    StopHosting,
    /// <summary>File-transfer/clipboard control frame carried inline inside the pipe envelope.</summary>
    ClipboardRelay,
    /// <summary>Disconnect one specific connected viewer by id, leaving every other viewer connected.</summary>
    DisconnectViewer,
    /// <summary>Host-side enforcement switches, applied without an engine restart.</summary>
    SetSessionInput,
    /// <summary>
    /// Host-side monitor selection for the whole session, as opposed to SetPreferredMonitor for one
    /// viewer.
    /// </summary>
    SwitchSessionMonitor,
    /// <summary>In-session monitor pick for one viewer, routed like <see cref="DisconnectViewer"/>.</summary>
    SetPreferredMonitor,
    /// <summary>The controlling session ended gracefully; unattended serving continues.</summary>
    NotifySessionEnding,
    /// <summary>A viewer's remote pointer, relayed between tray instances.</summary>
    SubscribeViewerPointers,
    /// <summary>A "Set the device password" attempt. Never echoed back in <see cref="ControlStatus"/>.</summary>
    SetSessionPassword,
    /// <summary>A viewer requested the host's interactive approval instead of connecting directly.</summary>
    ApproveConnections,
    /// <summary>A rendering client reports foreground keyboard/mouse activity.</summary>
    ReportClientActivity,
}
