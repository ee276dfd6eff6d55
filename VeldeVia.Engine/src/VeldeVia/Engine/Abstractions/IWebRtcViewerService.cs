using System;
using System.Threading.Tasks;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Abstractions;

/// <summary>
/// Viewer side of the media service. It holds a single peer connection to the host.
/// </summary>
public interface IWebRtcViewerService : IAsyncDisposable
{
    /// <summary>
    /// Record the host's identity from the join response.
    /// </summary>
    void NoteHostIdentity(string? machine, string? version, string? hostId,
        string? selfAppId = null);

    /// <summary>
    /// Record the latest peer-to-host wall-clock offset, in seconds.
    /// </summary>
    void NotePeerClockOffset(double seconds);

    /// <summary>
    /// Fires with each decoded frame.
    /// </summary>
    event Action<DecodedVideoFrame>? OnVideoFrameReady;

    event Action? OnConnected;

    event Action? OnDisconnected;

    event Action<RtcConnectionState>? OnIceStateChanged;
    /// <summary>
    /// Null until the peer opens the control channel.
    /// </summary>
    ControlChannel? Control { get; }

    /// <summary>The peer opened the control channel.</summary>
    event Action<ControlChannel>? ControlChannelOpened;

    /// <summary>The link is ready for the hello exchange.</summary>
    event Action<ControlChannel>? ControlChannelReady;

    event Action? RemoteControlUnavailable;

    event Action<int>? OnDataSent;

    event Action<int>? OnDataReceived;

    /// <summary>
    /// Counts video bytes only, separate from OnDataReceived.
    /// </summary>
    event Action<int>? OnVideoBytesReceived;

    FrameTraceLog FrameTrace { get; }

    /// <summary>
    /// Record one presented frame's paint latency.
    /// </summary>
    void NoteRendered(double renderMs);

    /// <summary>
    /// Record that a paint was skipped because the window was minimised.
    /// </summary>
    void NoteRenderSkippedMinimised();

    /// <summary>
    /// Whether the host window should skip paints while minimised.
    /// </summary>
    bool SkipRenderWhileMinimised { get; }

    /// <summary>
    /// True when video is travelling relayed.
    /// </summary>
    bool IsMediaRelayed { get; }

    /// <summary>
    /// Round-trip latency of the selected peer pair, milliseconds; 0 when not yet measured.
    /// </summary>
    double PeerRoundTripMs { get; }

    /// <summary>
    /// One-line summary of the active peer pair's latency.
    /// </summary>
    string PeerLatencySummary { get; }

    /// <summary>
    /// Milliseconds the currently-repeated frame has been on screen.
    /// </summary>
    long HeldPictureMs(long nowTick);

    Task InitializeAsync();

    void ResetConnection();

    /// <summary>
    /// Meant for calling after the hub reports a route change while signalling stayed up.
    /// </summary>
    void VerifyMediaAfterRouteChange();

    void StartConnection();

    void Renegotiate();

    void SendInputEvent(InputEventDto inputEvent);

}
