namespace VeldeVia.Shared.Control;

/// <summary>
/// Snapshot of the background host engine's state, returned to a "GetStatus" control request and
/// consumed by the tray host UI. Deliberately a flat POCO with only primitive/string members, so it
/// serializes cleanly with plain System.Text.Json over the control pipe.
/// </summary>
public sealed class ControlStatus
{
    /// <summary>Version of the host engine itself, so the tray UI can report the exact build of the
    /// service it is talking to.</summary>
    public string ServiceVersion { get; set; }

    /// <summary>Whether the background service is currently actively hosting a support session.</summary>
    public bool Hosting { get; set; }

    /// <summary>Whether the hosting intent currently in force was requested programmatically rather than
    /// by an operator. Only meaningful while <see cref="Hosting"/>.</summary>
    public bool UserRequestedHosting { get; set; }

    /// <summary>
    /// Account-free, per-device identity for unattended access. It is never a session id, a login, or
    /// anything that grants input control on its own.
    /// </summary>
    public string AppId { get; set; }

    /// <summary>Number of currently connected viewers when hosting.</summary>
    public int ViewerCount { get; set; }

    /// <summary>Per-viewer detail behind <see cref="ViewerCount"/>. Null when not hosting.</summary>
    public List<ControlViewerInfo>? Viewers { get; set; }

    /// <summary>
    /// Admin setting - whether connecting to a device that's not actively hosting, and so might be
    /// locked, is allowed at all.
    /// </summary>
    public bool UnattendedAccessAllowed { get; set; }

    /// <summary>
    /// Admin setting - whether a successful connect may carry remote keyboard/mouse control when the
    /// protected desktop is showing (lock screen / UAC / Ctrl+Alt+Del). Requires
    /// <see cref="UnattendedAccessAllowed"/>.
    /// </summary>
    public bool InputWhenSignedOutAllowed { get; set; }

    /// <summary>
    /// Whether a per-device access password is configured. Only the presence is surfaced, never the value.
    /// </summary>
    public bool UnattendedPasswordSet { get; set; }

    /// <summary>Whether a signalling-server base URL is configured at all. False means
    /// <c>StartHosting</c> can't work - there is nowhere to create the code.</summary>
    public bool ServerConfigured { get; set; }

    /// <summary>A short, user-facing explanation of why this device isn't hosting right now.
    /// Null when there is nothing to explain.
    /// </summary>
    public string? NotHostingReason { get; set; }

    /// <summary>The engine loop's most recent error, or null when none.</summary>
    public string? HostingProblem { get; set; }
    /// <summary>
    /// Free-form note about upload sharing, with no companion counter like MonitorNoteId, so a
    /// repeated identical text is not distinguishable from the previous one by the tray UI.
    /// </summary>
    public string? UploadShareNote { get; set; }

    /// <summary>Physical displays, in enumeration order.</summary>
    public List<ControlMonitorInfo> Monitors { get; set; }

    /// <summary>DeviceName (e.g. <c>\\.\DISPLAY2</c>) of the display currently being captured/hosted,
    /// or null when not hosting.</summary>
    public string? CurrentMonitorDevice { get; set; }

    /// <summary>One-line note from the last monitor attempt, shown in the tray's host panel.</summary>
    public string? MonitorNote { get; set; }

    /// <summary>Advances every time a monitor note is set, so two back-to-back notes with identical
    /// text still each surface as distinct notices.</summary>
    public int MonitorNoteId { get; set; }

    /// <summary>Host's remote-control switches for keyboard and mouse. Default on.</summary>
    public bool SessionKeyboardEnabled { get; set; } = true;
    /// <summary>
    /// Independent of SessionKeyboardEnabled; both default to true, so a status built without
    /// setting them reports input as enabled.
    /// </summary>
    public bool SessionMouseEnabled { get; set; } = true;
}

/// <summary>
/// Detail for one connected viewer of the background host engine - the per-viewer counterpart to
/// <see cref="ControlStatus.ViewerCount"/>. A flat POCO with only primitive/string members, like
/// <see cref="ControlStatus"/> itself.
/// </summary>
public sealed class ControlViewerInfo
{
    /// <summary>The connection id the signalling server assigned this viewer; not the viewer's AppId.</summary>
    public string ViewerId { get; set; } = string.Empty;

    /// <summary>What the viewer calls itself, or null when it gave no name.</summary>
    public string? DisplayName { get; set; }

    public DateTime ConnectedAtUtc { get; set; }

    /// <summary>Whether this viewer reports that it is recording the session.</summary>
    public bool IsRecording { get; set; }

    /// <summary>This viewer's own keyboard and mouse switches. Default on, like the session's.</summary>
    public bool KeyboardEnabled { get; set; } = true;

    public bool MouseEnabled { get; set; } = true;

    /// <summary>The viewer's client-reported network address (e.g. <c>203.0.113.7</c>), or null if not
    /// yet reported.</summary>
    public string? RemoteAddress { get; set; }

    /// <summary>The viewer's client-reported device identity (name/platform), or null if not yet
    /// reported.</summary>
    public string? PeerIdentity { get; set; }

    /// <summary>
    /// Whether this viewer's media path is peer-to-peer rather than relayed.
    /// </summary>
    public bool IsP2p { get; set; }

    /// <summary>
    /// The nullable metrics below stay null until a measurement exists, so the tray can tell "not
    /// measured yet" from zero.
    /// </summary>
    public int? EffectiveFps { get; set; }

    /// <summary>
    /// Round-trip time to the viewer in milliseconds, alongside the observed minimum and maximum.
    /// </summary>
    public double? PeerRttMs { get; set; }

    public double? PeerRttMinMs { get; set; }

    public double? PeerRttMaxMs { get; set; }

    /// <summary>
    /// Bits per second, held in an int, so values are capped at int.MaxValue (about 2.1 Gbps).
    /// </summary>
    public int? BitrateBps { get; set; }

    /// <summary>Which per-viewer session-switch groups are granted, in the order the toggle row shows
    /// them. Values: "ViewOnly", "Keyboard", "Standard".</summary>
    public List<string>? GrantedSwitchGroups { get; set; }
}

/// <summary>
/// Minimal identity/geometry for one physical display, for the tray UI's monitor picker.
/// </summary>
public sealed class ControlMonitorInfo
{
    /// <summary>
    /// Empty string by default rather than null, so consumers can compare or display it without
    /// null checks.
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Position in the enumeration order of ControlStatus.Monitors.
    /// </summary>
    public int Index { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}
