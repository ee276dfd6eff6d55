using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Activity;
using AgentPipeClient;
using Codec;
using Microsoft.Extensions.Logging;
using Signaling;
using Streaming.Host;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;
using VeldeVia.Shared.Models;
using VeldeVia.Shared.Protocol;

namespace VeldeVia.Engine.HostSession;

/// <summary>
/// One hosting session of this process: the signaling connection joined as host and the WebRTC
/// host service with its screen capture and input simulator. The client drives hosting only
/// through it; the events are raised on whatever thread the source raised them.
/// </summary>
public sealed class HostSessionCoordinator
{
    private const string JoinBlockedText =
        "The server still refuses this App ID: another connection holds it, so viewers cannot reach this computer.";

    private readonly IEngineEnvironment _environment;
    private readonly ILogger<HostSessionCoordinator> _logger;
    private readonly ConcurrentDictionary<string, ControlChannel> _controlChannels = new();
    private SignalingClient? _signaling;
    private WebRtcHostService? _host;
    private ScreenCaptureService? _capture;
    private AgentConnection? _agent;
    private ScreenCaptureController? _agentCapture;
    private bool _keyboardEnabled = true;
    private bool _mouseEnabled = true;

    public HostSessionCoordinator(IEngineEnvironment environment)
    {
        _environment = environment;
        _logger = environment.LoggerFactory.CreateLogger<HostSessionCoordinator>();
    }

    public event Action<HostSessionPhase, string?>? PhaseChanged;
    public event Action? ReadyForViewers;
    public event Action? SessionReady;
    public event Action? WebRtcConnected;
    public event Action? MonitorsChanged;
    public event Action<string>? ConnectFailed;
    public event Action<string>? WebRtcError;
    public event Action<string>? HostJoinBlocked;
    public event Action<string>? JoinRejected;
    public event Action<string?>? UploadShareNoteChanged;
    public event Action<int>? ViewerConnected;
    public event Action<int>? ViewerDisconnected;
    public event Action<ViewerPointerUpdate>? ViewerPointerMoved;
    public event Action<string, string, bool>? ViewerRecordingChanged;
    public event Action<bool>? SecureDesktopChanged;
    public event Action<bool>? InputBlockedChanged;
    public event Action<JoinAttemptAlertDto>? JoinAttemptFailed;
    public event Action<ConnectionApprovalRequestDto>? ConnectionApprovalRequested;
    public event Action<JoinGuardAlertDto>? JoinGuardTripped;
    public event Action<ControlChannel>? ControlChannelOpened;
    public event Action<ControlChannel>? ControlChannelClosed;
    public event Action<CapturedFrame>? HostFrameCaptured;
    public event Action<string, string>? MonitorSwitchNoted;

    /// <summary>From the start of ConnectAsync until StopAsync.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Once the hub has the join as host, until StopAsync.</summary>
    public bool IsHosting { get; private set; }

    /// <summary>Whether the per-user capture agent's pipe is up (only where the environment uses one).</summary>
    public bool IsAgentConnected => _agent?.IsPipeConnected == true;

    public string? CurrentMonitorDevice => _capture?.CurrentMonitorDevice;

    /// <summary>Why viewers cannot reach this host while the server refuses its join; null otherwise.</summary>
    public string? HostJoinBlockedMessage { get; private set; }

    public bool SessionKeyboardInputEnabled
    {
        get => _host?.SessionKeyboardInputEnabled ?? _keyboardEnabled;
        set
        {
            _keyboardEnabled = value;
            if (_host != null) _host.SessionKeyboardInputEnabled = value;
        }
    }

    public bool SessionMouseInputEnabled
    {
        get => _host?.SessionMouseInputEnabled ?? _mouseEnabled;
        set
        {
            _mouseEnabled = value;
            if (_host != null) _host.SessionMouseInputEnabled = value;
        }
    }

    /// <summary>The capture service of the running session, where a capture agent's frames go.</summary>
    internal IScreenCaptureService? Capture => _capture;

    /// <summary>
    /// Connects to the hub, joins it as the host of <paramref name="appId"/> and readies the host
    /// service. A failure is reported through ConnectFailed and leaves the session stopped.
    /// </summary>
    public async Task ConnectAsync(string appId, string password)
    {
        IsActive = true;
        var loggers = _environment.LoggerFactory;
        var settings = _environment.Settings.Current;
        try
        {
            PhaseChanged?.Invoke(HostSessionPhase.Connecting, null);
            SipLogCapture.CaptureLogging(loggers);
            var signaling = _signaling = new SignalingClient(loggers.CreateLogger<SignalingClient>(),
                _environment.SignalingHubUrl, new EngineEnvironmentTokenSource(_environment), true)
            {
                HostKey = string.IsNullOrEmpty(settings.HostKeySecret) ? null : settings.HostKeySecret,
                ShareHostStatus = settings.ShareOnlineStatus,
                RequireConnectionApproval = settings.RequireConnectionApproval,
            };
            var capture = _capture = new ScreenCaptureService(loggers.CreateLogger<ScreenCaptureService>());
            var input = new InputSimulator(loggers.CreateLogger<InputSimulator>());
            if (!string.IsNullOrEmpty(settings.PreferredCaptureMonitor) && capture.SetCaptureMonitor(settings.PreferredCaptureMonitor))
                input.SetMonitor(settings.PreferredCaptureMonitor);
            var iceServers = await _environment.IceServers.GetIceServersAsync();
            var host = _host = new WebRtcHostService(signaling, capture, input, _environment.Settings, iceServers,
                loggers.CreateLogger<WebRtcHostService>(), _environment.IceServers)
            {
                SessionKeyboardInputEnabled = _keyboardEnabled,
                SessionMouseInputEnabled = _mouseEnabled,
            };
            Wire(signaling, host, capture, input);
            await host.InitializeAsync();
            if (_environment.UsesUserAgent)
            {
                _environment.EnsureUserAgentRunning();
                _ = AttachAgentAsync(capture);
            }

            await signaling.StartAsync();
            PhaseChanged?.Invoke(HostSessionPhase.Connected, null);
            PhaseChanged?.Invoke(HostSessionPhase.Registering, appId);
            await signaling.JoinSessionAsync(appId, true, password,
                string.IsNullOrEmpty(settings.UnattendedPassword) ? null : settings.UnattendedPassword);
            IsHosting = true;
            PhaseChanged?.Invoke(HostSessionPhase.Registered, appId);
            _logger.LogInformation("Hosting {AppId}: joined the hub, waiting for viewers", appId);
            ReadyForViewers?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hosting {AppId} failed to start", appId);
            _environment.ReportConnectionError("host", null, ex.Message, ex);
            await StopAsync();
            ConnectFailed?.Invoke(ex.Message);
        }
    }

    private void Wire(SignalingClient signaling, WebRtcHostService host, ScreenCaptureService capture, InputSimulator input)
    {
        signaling.ApprovalCheck = () => host.GetConnectedViewers().Count > 0;
        host.WorkstationLocker = LockWorkstationAsync;
        input.InputBlockedChanged += blocked =>
        {
            host.BroadcastInputBlocked(blocked, blocked ? UserAgentNotices.AdminWindowBlocked : UserAgentNotices.AdminWindowGone);
            InputBlockedChanged?.Invoke(blocked);
        };
        signaling.OnSessionReady += () => SessionReady?.Invoke();
        signaling.OnJoinRejected += reason => JoinRejected?.Invoke(reason);
        signaling.OnJoinAttemptFailed += alert => JoinAttemptFailed?.Invoke(alert);
        signaling.OnConnectionApprovalRequested += request => ConnectionApprovalRequested?.Invoke(request);
        signaling.OnJoinGuardTripped += alert => JoinGuardTripped?.Invoke(alert);
        signaling.AddHostJoinBlockedHandler(blocked =>
        {
            HostJoinBlockedMessage = blocked ? JoinBlockedText : null;
            HostJoinBlocked?.Invoke(HostJoinBlockedMessage ?? string.Empty);
        });

        host.OnConnected += () => WebRtcConnected?.Invoke();
        host.OnError += message => WebRtcError?.Invoke(message);
        host.OnViewerConnected += count =>
        {
            _ = _agentCapture?.StartCaptureAsync();
            ViewerConnected?.Invoke(count);
        };
        host.OnViewerDisconnected += count =>
        {
            if (count == 0) _ = _agentCapture?.PauseCaptureAsync();
            ViewerDisconnected?.Invoke(count);
        };
        host.OnViewerPointerMoved += update => ViewerPointerMoved?.Invoke(update);
        host.OnViewerRecordingChanged += (viewerId, name, recording) => ViewerRecordingChanged?.Invoke(viewerId, name, recording);
        host.OnUploadShareNoteChanged += note => UploadShareNoteChanged?.Invoke(note);
        host.OnHostFrameCaptured += frame => HostFrameCaptured?.Invoke(frame);
        host.OnViewerSwitchedMonitor += (device, note) => MonitorSwitchNoted?.Invoke(device, note);
        host.OnControlChannelOpened += (viewerId, channel) =>
        {
            _controlChannels[viewerId] = channel;
            ControlChannelOpened?.Invoke(channel);
        };
        // The service names the closed channel by its viewer only; the client removes the channel it was handed.
        host.OnControlChannelClosed += viewerId =>
        {
            if (_controlChannels.TryRemove(viewerId, out var channel))
                ControlChannelClosed?.Invoke(channel);
        };

        capture.CaptureMonitorChanged += monitor =>
        {
            input.SetMonitor(monitor.DeviceName);
            MonitorsChanged?.Invoke();
        };
    }

    /// <summary>A viewer's Lock: the capture agent locks its session where one is attached, else this desktop is locked.</summary>
    private Task<bool> LockWorkstationAsync()
    {
        if (_agent is { } agent)
            return agent.RequestLockAsync();
        try
        {
            return Task.FromResult(LockWorkStation());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogDebug("No desktop to lock");
            return Task.FromResult(false);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();

    /// <summary>
    /// Feeds the per-user capture agent's frames and desktop changes into the session; the agent
    /// captures while viewers watch.
    /// </summary>
    private async Task AttachAgentAsync(ScreenCaptureService capture)
    {
        var agent = new AgentConnection(_environment.LoggerFactory.CreateLogger<AgentConnection>(), null, true);
        agent.RawFrameReceived += (width, height, payload) =>
            capture.FeedAgentI420(width, height, payload, PipeFrameCodec.HeaderSize, agent.ReturnBuffer);
        agent.DesktopChanged += desktop =>
            SecureDesktopChanged?.Invoke(!string.Equals(desktop, "Default", StringComparison.OrdinalIgnoreCase));
        if (!await agent.ConnectAsync(default, () => _capture == capture) || _capture != capture)
        {
            await agent.DisposeAsync();
            return;
        }
        capture.SetSessionDesktop(agent.GetMonitors(), agent.SupportedModes, agent.DesktopWidth, agent.DesktopHeight);
        _agentCapture = new ScreenCaptureController(agent, agent.DesktopWidth, agent.DesktopHeight, false, () => capture.TargetFps, _logger);
        _agent = agent;
        if (_host?.LiveViewerCount > 0)
            await _agentCapture.StartCaptureAsync();
    }

    /// <summary>Leaves the hub and closes every viewer; the session can be connected again.</summary>
    public async Task StopAsync()
    {
        var signaling = _signaling;
        var host = _host;
        var capture = _capture;
        var agent = _agent;
        _agent = null;
        _agentCapture = null;
        _signaling = null;
        _host = null;
        _capture = null;
        IsHosting = false;
        IsActive = false;
        HostJoinBlockedMessage = null;
        try
        {
            if (host != null) await host.DisposeAsync();
            if (signaling != null) await signaling.DisposeAsync();
            if (agent != null) await agent.DisposeAsync();
        }
        finally
        {
            capture?.Dispose();
            foreach (var viewerId in _controlChannels.Keys)
            {
                if (_controlChannels.TryRemove(viewerId, out var channel))
                    ControlChannelClosed?.Invoke(channel);
            }
        }
    }

    public IReadOnlyList<ConnectedViewerInfo> GetConnectedViewers()
        => _host?.GetConnectedViewers() ?? Array.Empty<ConnectedViewerInfo>();

    public void DisconnectViewer(string viewerId) => _host?.DisconnectViewer(viewerId);

    public bool TrySetViewerInput(string viewerId, string which, bool enabled, out string? error)
    {
        if (_host == null)
        {
            error = "Not hosting.";
            return false;
        }
        return _host.TrySetViewerInput(viewerId, which, enabled, out error);
    }

    public IReadOnlyList<MonitorInfo> GetMonitors() => _capture?.GetMonitors() ?? Array.Empty<MonitorInfo>();

    /// <summary>Shares another monitor live; false when not hosting or no such monitor.</summary>
    public bool SetCaptureMonitor(string deviceName)
    {
        var host = _host;
        if (host == null || !GetMonitors().Any(m => m.DeviceName == deviceName))
            return false;
        host.SwitchMonitor(deviceName, null);
        return true;
    }

    public void RefreshSharedPointers() => _host?.RefreshSharedPointers();

    public void BroadcastRecordingPolicy() => _host?.BroadcastRecordingPolicy();

    public void NotifyShuttingDown() => _host?.BroadcastShuttingDown();

    /// <summary>
    /// Keeps streaming while this computer shuts down, for as long as ShutdownStreamPolicy allows;
    /// blocks the caller and returns why it stopped.
    /// </summary>
    public ShutdownStreamAction StreamThroughShutdown()
    {
        var started = Environment.TickCount64;
        while (true)
        {
            var host = _host;
            var now = Environment.TickCount64;
            var lastFrame = host?.LastFrameSentTick ?? 0;
            var action = ShutdownStreamPolicy.Decide(now - started, lastFrame == 0 ? -1 : now - lastFrame, host?.LiveViewerCount ?? 0);
            if (action != ShutdownStreamAction.KeepStreaming)
                return action;
            Thread.Sleep(100);
        }
    }

    public Task UpdateSessionPasswordAsync(string password)
        => _signaling?.UpdateSessionPasswordAsync(password) ?? Task.CompletedTask;

    /// <summary>A null password clears the unattended password on the server.</summary>
    public Task UpdateUnattendedPasswordAsync(string? password)
        => _signaling?.UpdateUnattendedPasswordAsync(password ?? string.Empty) ?? Task.CompletedTask;

    public Task UpdateRequireApprovalAsync(bool require)
    {
        if (_signaling == null) return Task.CompletedTask;
        _signaling.RequireConnectionApproval = require;
        return _signaling.UpdateRequireApprovalAsync(require);
    }

    public Task<bool> RespondToConnectionRequestAsync(string viewerId, bool accept)
        => _signaling?.RespondToConnectionRequestAsync(viewerId, accept) ?? Task.FromResult(false);

    public Task<int> BlockJoinSourceAsync(string source)
        => _signaling?.BlockJoinSourceAsync(source) ?? Task.FromResult(0);

    public Task<bool> LiftJoinGuardAsync()
        => _signaling?.LiftJoinGuardAsync() ?? Task.FromResult(false);
}
