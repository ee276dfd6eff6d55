using AgentPipeClient;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.HostSession;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;
using Signaling;
using Streaming.Host;

namespace VeldeVia.Engine;

/// <summary>Environment contract hosts implement.</summary>
public interface IEngineEnvironment
{
    ILoggerFactory LoggerFactory { get; }
    SettingsService Settings { get; }
    IceServerProvider IceServers { get; }
    string SignalingHubUrl { get; }

    /// <summary>Returns the session token used to connect to signaling.</summary>
    Task<string?> GetSignalingTokenAsync();

    /// <summary>
    /// role names which side failed; sessionId is null when no session exists yet.
    /// </summary>
    void ReportConnectionError(string role, string? sessionId, string message, Exception? exception);

    /// <summary>
    /// Supplies a session token again after the hub rejected the cached one. Default: never recover.
    /// </summary>
    Task<TokenRefreshResult> OnSignalingTokenRejectedAsync(string rejectedToken)
        => Task.FromResult(TokenRefreshResult.Unavailable);

    /// <summary>Whether this process is the machine-wide host.</summary>
    bool IsMachineHost => false;

    /// <summary>Whether the input agent is user-context and so needs the per-user agent.</summary>
    bool UsesUserAgent => false;

    /// <summary>Ensures the per-user input agent is running. Default: does nothing.</summary>
    void EnsureUserAgentRunning() { }
}

/// <summary>Engine entry points.</summary>
public static class VeldeViaEngine
{
    /// <summary>
    /// Whether an agent's signaling connect waits for a session token that is still missing
    /// rather than failing at once.
    /// </summary>
    public static bool SignalingWaitsForToken => TuningDefaults.SignalingWaitsForToken;

    /// <summary>How long an agent's "session recovered" toast stays up.</summary>
    public static int RecoveredToastMinMs => TuningDefaults.RecoveredToastMinMs;

    /// <summary>
    /// Creates the coordinator only; it does no connecting here.
    /// </summary>
    public static HostSessionCoordinator CreateHostSession(IEngineEnvironment environment)
        => new(environment);

    /// <summary>Builds the signaling connection and WebRTC viewer service for a new viewer session.</summary>
    /// <param name="tokenProvider">
    /// Supplies a fresh session token when the cached one stops working; null falls back to the
    /// fixed <paramref name="token"/>.
    /// </param>
    public static async Task<ViewerSession> CreateViewerSessionAsync(
        IEngineEnvironment environment,
        string serverUrl,
        string? token,
        string viewerDisplayName,
        string? hostId = null,
        Func<Task<string?>>? tokenProvider = null)
    {
        // Routes SIPSorcery logging into the environment's logger factory before any WebRTC object
        // is created.
        SipLogCapture.CaptureLogging(environment.LoggerFactory);
        // When tokenProvider is null, the signaling client keeps asking a provider that always
        // returns the token fixed at creation, which may be null.
        var signaling = new SignalingClient(environment.LoggerFactory.CreateLogger<SignalingClient>(), serverUrl, tokenProvider ?? (() => Task.FromResult(token)), false)
        {
            ViewerDisplayName = viewerDisplayName
        };
        // ICE servers are fetched once up front for the initial connection; IceServerFetcher lets
        // the service fetch them again later.
        var iceServers = await environment.IceServers.GetIceServersAsync();
        var webrtc = new WebRtcViewerService(iceServers, environment.LoggerFactory.CreateLogger<WebRtcViewerService>(), signaling, environment.Settings, hostId)
        {
            IceServerFetcher = environment.IceServers.GetIceServersAsync,
            HostNoticeSink = environment.IceServers.ReportRelayMissing
        };

        // Nothing is connected yet; the caller starts signaling and WebRTC through the returned
        // pair.
        return new ViewerSession(signaling, webrtc);
    }
}

/// <summary>A signaling connection paired with its WebRTC viewer service, not yet connected.</summary>
public sealed class ViewerSession
{
    /// <summary>
    /// Internal so that sessions are built only through CreateViewerSessionAsync, which wires the
    /// two services to each other.
    /// </summary>
    internal ViewerSession(ISignalingClient signaling, IWebRtcViewerService webRtc)
    {
        Signaling = signaling;
        WebRtc = webRtc;
    }

    public ISignalingClient Signaling { get; }
    public IWebRtcViewerService WebRtc { get; }
}
