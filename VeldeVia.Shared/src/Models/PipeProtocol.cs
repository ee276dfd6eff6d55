using System.Text.Json.Serialization;

namespace VeldeVia.Shared.Models;

/// <summary>
/// Message types for the capture-agent &lt;-&gt; host-engine pipe API. Values are fixed wire constants - never
/// renumber an existing member, only append.
/// </summary>
public enum PipeMessageType : uint
{
    // Capture-agent -> host-engine
    Ready = 1,
    /// <summary>
    /// Values 1 to 99 are for messages from the capture agent; the host engine's messages start at
    /// 101, so either range can grow without a collision.
    /// </summary>
    AuthAccepted = 2,
    CaptureStarted = 3,
    Frame = 4,
    DesktopChanged = 5,
    InputAck = 6,
    ResolutionResult = 7,
    Error = 8,
    CursorPosition = 9,
    /// <summary>The capture's actual pixel geometry after a change (resolution change /
    /// preferred-display redirect / fallback).</summary>
    CaptureGeometry = 10,
    /// <summary>A local physical mouse/keyboard/touch interaction on the machine itself (not injected).</summary>
    LocalInput = 11,
    /// <summary>This session's monitor geometry changed (displays added/removed/layout changed).</summary>
    MonitorsChanged = 12,
    /// <summary>The agent restarted its capture (e.g. after a desktop switch); the next frame starts afresh.</summary>
    CaptureRestarted = 13,
    /// <summary>Keep-alive while nothing else is sent; carries nothing.</summary>
    Heartbeat = 14,

    // Host-engine -> capture-agent
    Auth = 101,
    /// <summary>
    /// Numbering carries on from Auth = 101; new host-to-agent messages append after the last value
    /// in use.
    /// </summary>
    StartCapture = 102,
    StopCapture = 103,
    InputEvent = 104,
    SetCaptureMonitor = 105,
    SetResolution = 106,
    Shutdown = 107,
    InputPolicy = 108,
    /// <summary>Lock the Windows desktop (Win+L equivalent) of the interactive
    /// session on an explicit remote user request.</summary>
    LockWorkstation = 109,
    /// <summary>The host engine is going away; the agent drops this client.</summary>
    Disconnect = 110,
}

/// <summary>Whose pointer this is.</summary>
public enum PointerKind
{
    /// <summary>
    /// Plain numeric enum with no string converter, so these values are what a serializer writes
    /// unless told otherwise.
    /// </summary>
    Host = 0,
    Participant = 1,
}

/// <summary>Aggregated availability of one pointer.</summary>
public enum PointerState
{
    /// <summary>
    /// Not string-serialized either, so the explicit numbers are the values that travel.
    /// </summary>
    /// <summary>Its owner is moving it.</summary>
    Local = 0,
    /// <summary>The host's pointer while a viewer drives the real cursor.</summary>
    Borrowed = 1,
    /// <summary>A viewer's pointer while the host has taken the cursor back.</summary>
    TakenBack = 2,
    /// <summary>Drawn where it is: the pointer is live on the shared picture.</summary>
    Active = 3,
}

/// <summary>
/// Overall network/quality state for the viewer status badge, in severity order.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<NetworkQuality>))]
public enum NetworkQuality
{
    /// <summary>
    /// Declared from best to worst, so a larger underlying value means a worse state; new members
    /// must keep that order.
    /// </summary>
    Good,
    Moderate,
    Poor,
}

/// <summary>
/// The viewer's chosen image-quality level. <see cref="Auto"/> keeps the goodput-driven behavior;
/// the other levels clamp the ceiling.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ViewingQualityLevel>))]
public enum ViewingQualityLevel
{
    /// <summary>
    /// Explicit numbers, but the string converter writes the names, so renaming a member changes
    /// JSON output.
    /// </summary>
    Auto = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

/// <summary>
/// Control frame envelope type byte (first byte of a binary WS message).
/// </summary>
public enum ControlFrameType : byte
{
    /// <summary>
    /// The first byte of a binary message picks the envelope; any other byte value matches neither
    /// member.
    /// </summary>
    Control = 0x01,
    Chunk = 0x02,
}

/// <summary>In-stream control message kinds for clipboard/file transfer and resolution control.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ControlMessageKind>))]
public enum ControlMessageKind
{
    /// <summary>
    /// Written by name on the wire, so peers must agree on these names; renaming a member breaks
    /// compatibility.
    /// </summary>
    ClipboardTextOffer,
    ClipboardImageOffer,
    ClipboardFilesOffer,
    FilePullStart,
    FilePullCancel,
    FilePullComplete,
    FilePullError,
    ClipboardClear,
    DisplayInfo,
    ResolutionChangeResult,
    RequestKeyFrame,
    SessionEndedByHost,
    HostNetworkInfo,
    ViewportSize,
    RecordingState,
    RecordingPolicy,
    ViewerIdentity,
    HostDesktopState,
    HostShuttingDown,
    /// <summary>Viewer->host selected image-quality level.</summary>
    ViewingQuality,
    /// <summary>Host->viewer: the host's own view of this viewer's session transport plus measured
    /// send goodput.</summary>
    TransportFeedback,
    /// <summary>Host->viewer: the host's actual encoder target vs what its bandwidth estimation
    /// currently wants.</summary>
    EncoderRate,
    HostBuildInfo,
    CursorPosition,
    CursorShape,
    Degradation,
    /// <summary>Viewer->host once after the handshake: the viewer's supported capabilities.</summary>
    ViewerCapabilities,
    /// <summary>Viewer->host: a missing encoder stream range.</summary>
    PacketNack,
    /// <summary>Viewer->host: keep-alive beacon sent while a NACK is outstanding.</summary>
    PacketRepair,
    /// <summary>Host->viewer: outcome of a packet repair request.</summary>
    PacketRepairBatch,
    /// <summary>Host->viewer: the host is restarting due to an update and will be back shortly.</summary>
    HostRestartingForUpdate,
    /// <summary>Viewer->host throughput statistics and host->viewer echo.</summary>
    EncoderQuality,
    /// <summary>Probe sent on a prospective transport during a network changeover.</summary>
    LatencyProbe,
    /// <summary>Host->viewer echo of a LatencyProbe on the same transport.</summary>
    LatencyProbeEcho,
    /// <summary>Roster of who holds which pointers.</summary>
    PointerRoster,
    /// <summary>Host pointer fan-out frame.</summary>
    PointerUpdate,
    /// <summary>Host->viewer: a viewer's inbound clipboard item was applied to the host's clipboard.</summary>
    ClipboardApplied,
    /// <summary>Host->viewer: a keyframe request was deferred by host pacing.</summary>
    KeyFrameDeferred,
    /// <summary>Host->viewer: an input event was refused while a remote control session is active.</summary>
    InputRefused,
    /// <summary>Viewer->connected peers: my platform clipboard changed.</summary>
    ClipboardChanged,
    /// <summary>
    /// Carries no doc comment; its sender and meaning are not defined in this file.
    /// </summary>
    GoldenCheck,
    /// <summary>Viewer->host: selected one monitor for this viewer only.</summary>
    SelectMonitor,
}

/// <summary>
/// Host input event types for remote control.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InputEventType>))]
public enum InputEventType
{
    /// <summary>
    /// Serialized by name, so new kinds can be appended without disturbing older ones.
    /// </summary>
    MouseMove,
    MouseDown,
    MouseUp,
    KeyDown,
    KeyUp,
    MouseWheel,

    /// <summary>Lock the Windows desktop (Win+L equivalent), sent by a
    /// controlling viewer.</summary>
    LockWorkstation,

    /// <summary>Host-local resolution change request, sent over a viewer's own control channel.</summary>
    SetResolution,

    /// <summary>Restart the Windows host, sent by a controlling viewer.</summary>
    RebootHost,

    /// <summary>Type a whole string of text on the host's own keyboard in one message.</summary>
    TextInput,

    /// <summary>Power the Windows host off, sent by a controlling viewer over its own authenticated
    /// control channel. Gated host-side like <see cref="LockWorkstation"/>.</summary>
    ShutdownHost,
}
