using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;

namespace VeldeVia.Engine.Abstractions;

/// <summary>
/// Host side of the media service. It serves many viewers, each keyed by its connection id.
/// </summary>
public interface IWebRtcHostService : IAsyncDisposable
{
    event Action? OnConnected;

    event Action<RtcConnectionState>? OnIceStateChanged;

    event Action<string>? OnError;

    event Action<string>? OnViewerNegotiating;

    /// <summary>
    /// The int is a count of viewers.
    /// </summary>
    event Action<int>? OnViewerConnected;

    event Action<int>? OnViewerDisconnected;

    event Action<string /* viewerConnectionId */, ControlChannel>? OnControlChannelOpened;

    event Action<string /* viewerConnectionId */>? OnControlChannelClosed;

    event Action<CapturedFrame>? OnHostFrameCaptured;

    Task InitializeAsync();

    /// <summary>
    /// The session-level permission for viewers to use the keyboard.
    /// </summary>
    bool SessionKeyboardInputEnabled { get; set; }

    bool SessionMouseInputEnabled { get; set; }

    event Action<string /* viewerConnectionId */, string /* disabledPermission */, bool /* recordingOn */>? OnViewerRecordingChanged;

    event Action<ViewerPointerUpdate>? OnViewerPointerMoved;

    /// <summary>
    /// The latest optional note a viewer attached to an upload it published, or null
    /// when none is pending.
    /// </summary>
    string? UploadShareNote { get; }

    event Action<string?>? OnUploadShareNoteChanged;

    void RefreshSharedPointers();

    void BroadcastRecordingPolicy();

    void BroadcastDesktopState(bool available, string? reason);

    /// <summary>
    /// Tells connected viewers whether injected input on this host is being refused.
    /// </summary>
    void BroadcastInputBlocked(bool blocked, string? reason);

    void BroadcastShuttingDown();

    void BroadcastRestartingForUpdate();

    /// <summary>The host's resolution switch; returns (ok, achievedW, achievedH, filledFlag).</summary>
    Func<int, int, Task<(bool Ok, int W, int H, int Filled)>>? DisplayModeSetter { get; set; }

    /// <summary>The host's lock action; returns false if it could not lock.</summary>
    Func<Task<bool>>? WorkstationLocker { get; set; }

    /// <summary>
    /// Lets the host state the desktop size without waiting for a captured frame.
    /// </summary>
    void SetKnownDesktopSize(int width, int height);

    /// <summary>
    /// The stamp of the last frame handed to the sender.
    /// </summary>
    long LastFrameSentTick { get; }

    /// <summary>
    /// Live viewer sessions.
    /// </summary>
    int LiveViewerCount { get; }

    IReadOnlyList<ConnectedViewerInfo> GetConnectedViewers();

    /// <summary>
    /// Grant one viewer keyboard or mouse on this host.
    /// </summary>
    bool TrySetViewerInput(string viewerConnectionId, string which, bool enabled, out string? error);

    void DisconnectViewer(string viewerConnectionId);

    /// <summary>
    /// Project the host's real cursor to viewers.
    /// </summary>
    void ReportHostCursor(int x, int y, bool visible);

    void ReportLocalInput();

    void ResendDisplayInfo();

    /// <summary>
    /// Switch which desktop this host shares, live, and tell the viewers.
    /// </summary>
    void SwitchMonitor(string deviceName, string viewerNote);

    /// <summary>
    /// The two strings are passed without names; the code that raises the event defines their
    /// meaning.
    /// </summary>
    event Action<string, string>? OnViewerSwitchedMonitor;
}
