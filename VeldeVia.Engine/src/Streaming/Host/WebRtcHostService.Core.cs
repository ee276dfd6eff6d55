using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SIPSorcery.Net;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;

namespace Streaming.Host;

/// <summary>
/// The part of the host service that holds its state: the fields the other parts share, the
/// constructor, the members of <see cref="IWebRtcHostService"/> that no other part holds, and the
/// viewer lifecycle (offer, removal, input).
/// </summary>
internal partial class WebRtcHostService
{
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>How long after its record expired a returning App ID still continues its session.</summary>
    private static readonly TimeSpan staleViewerTimeout = ViewerRetention;

    private readonly ILogger logger;
    private readonly ILogger debugLogger;
    private readonly ISignalingClient signaling;
    private readonly IScreenCaptureService screenCapture;
    private readonly IInputSimulator inputSimulator;
    private readonly SettingsService settingsService;
    private readonly IceServerProvider? relayReporter;
    private readonly VideoEncoderFacade ceiling;
    private readonly WorkerQueue<LaneState> pacedSendQueue;
    private readonly SendPump repairLedger;
    private readonly SendLane[] sendLanes;

    private volatile bool disposed;
    private int qualityFloor;

    private Action? viewerConnected;
    private Action<int>? activeViewerCountChanged;
    private Action<RtcConnectionState>? connectionStateChanged;
    private Action<string, ControlChannel>? channelAdded;
    private Action<string>? controlChannelClosed;
    private Action<string>? viewerNegotiatingHandler;
    private Action<CapturedFrame>? frameObserver;
    private Action<ViewerPointerUpdate>? pointerUpdateHandler;
    private Action<string, string, bool>? RecordingStateChanged;
    private Action<string, string>? viewerSwitchedMonitorHandlers;
    private Action<string>? uploadShareNoteHandlers;
    private string uploadShareNote = null!;
    private HostDesktopStateDto? lastDesktopState;

    // Host upload and network memory (UpdateHostUpload, SwitchNetwork, SaveNetworkUpload).
    private NetworkProbe? networkProbe;
    private string? currentNetworkKey;
    private int startUploadKbps;
    private long sendsBlockedNoteTick, breakHoldNoteTick, growthHeldNoteTick, linkLossNoteTick, cutHeldNoteTick, uploadActiveTick, networkUploadSavedTick, rateChangeLogTick;
    private int networkRecheckGeneration;
    private bool uploadCrowded;
    private int hostThrottleFlags, hostThrottleFpsCap, hostMaxFps;
    private int uploadKbps = 8000;
    private int shareViewerCount;
    private int lastPressureLevel;
    private int entryRefusals;
    private int holdCount;
    private long lastRefusalLogTick;
    private int lastTargetKbps;
    private long lastAdjustTick;
    private long pendingTicks;
    private long hostHoldSinceTick;
    private long lastSettleTime;
    private bool relayActive;
    private long lastPathCheckTick;
    private string? lastNote;

    // RTP clock.
    private uint rtpClockTicks;
    private long lastRtpTime;
    private long advanceCount, advanceCountReported, aheadMs, lastAdvanceReportTime;

    // Keyframes, escalation and loss retries.
    private int escalatedBudget;
    private int escalationStep;
    private int keyframesSentSinceStep;
    private bool stepPending;
    private bool ceilingHeld;
    private long lastEscalationTime;
    private long lastProbeTick2;
    private long lastCleanTick;
    private int lossRetryRearms;
    private int lastKeyframeSize;
    private bool keyframeAtCeiling;
    private long lastKeyframeTime;
    private long lastKeyframeRequestTick;
    private int keyframeLossStreak;
    private bool keyframeNeeded;
    private bool backlogKeyframePending;
    private long lastSafetyKeyframe;
    private int joinKeyframeCount;
    private int unaskedKeyframes;
    private long unaskedKeyframeBytes;
    private int lastKeyframeBytes;
    private long nackKeyframesHonored, nackKeyframesIgnored;
    private long handoffDeadline, holdDeadline, holedLeftToLane, deferredResendCount;
    private long lastFeedbackTick, lastFeedbackTick2;
    private bool sharedTroubleActive;

    // Encode size, frame rate and speed.
    private int encodedWidth, encodedHeight;
    private int captureWidth, captureHeight;
    private int lastProposedWidth, lastProposedHeight;
    private long stableSinceTick, shrinkSinceTick;
    private bool shrinkKept, silenceNativeLogged, atSizeFloor;
    private (int, int) lastViewportSize, ratioNoticeSize;
    private (int, int, int, int) heldEncodeSize;
    private double estimatedFrameMs, measuredFrameMs, resizeMs, sendMs, pendingSendMs;
    private double lastEncodeElapsedMs, smoothedChange;
    private double warmupMs, warmupPeakMs;
    private int warmupFrames;
    private int fpsOverride, frameRateCeiling, currentGeneration, lastReportedFps;
    private int batteryFpsLimit, batteryFpsStep;
    private bool onBattery, batterySaverOn, batteryCapApplied, batteryTrimActive, lowPowerMode;
    private long lastBatteryCheckTicks;
    private ProbeMode deliveryMode;
    private bool motionAffordEnabled, motionDownscaled, downscaleConfirmed, downscaleFrozen, speedFirst;
    private bool reaskPending, affordReported;
    private int reaskConfirmations;
    private long affordSince, underSince, lastBacklogCheck, lastStallTick;
    private bool stillConverged, idle, configLogged, cpuLimited;
    private int stillSkipCount;
    private long calmSinceTick, lastCpuLimitedTick;
    private bool? pacedSendOverride;
    private int lastQuantizer;
    private long lastFrameBits, lastStatsTick;
    private long lastEncodeTick, lastRebuildTick, lastFingerprintTick, lastFeedbackSweep;
    private long lastBudgetSkipTick, lastWithheldNote, lastJoinTick, lastLossTick, firstViewerTick;
    private long lastFeedTime;
    private string? lastResolveNote;
    private int minViewerKbps = int.MaxValue;
    private long frameCount;
    private byte[]? frameBuffer;
    private int frameBufferLength;

    // Shared pointers and input.
    private System.Threading.Timer? pumpTimer;
    private PointerOverlay? pointerOverlay;
    private PointerCoordinator? borrowState;
    private HostCursorReading? hostCursor;
    private (CaptureRect, bool)? lastGeometry;
    private (int, int)? lastReading;
    private int readingCount, readingIndex;
    private bool geometryMismatchReported, diagonalWarned;
    private long lastBorrowLogTicks;
    private int injectionLoopStarted;

    // Monitors, desktop size and capture stop.
    private MonitorNote? pendingMonitorSwitch;
    private (int Width, int Height)? savedHostResolution;
    private bool captureStopPending;

    public WebRtcHostService(
        ISignalingClient signaling,
        IScreenCaptureService screenCapture,
        IInputSimulator inputSimulator,
        SettingsService settingsService,
        IReadOnlyList<RtcIceServer> iceServers,
        ILogger logger,
        IceServerProvider? relayReporter = null)
    {
        this.iceServers = iceServers;
        this.logger = logger;
        debugLogger = logger;
        this.signaling = signaling;
        this.screenCapture = screenCapture;
        this.inputSimulator = inputSimulator;
        this.settingsService = settingsService;
        this.relayReporter = relayReporter;

        viewers = new ConcurrentDictionary<string, WebRtcSession>(StringComparer.Ordinal);
        seenViewerIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        viewerNames = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        inputGrants = new ViewerInputGrants();
        viewerAppIds = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        pendingIceCandidates = new ConcurrentDictionary<string, List<IceCandidateDto>>(StringComparer.Ordinal);
        viewerTracks = new ConcurrentDictionary<string, FirstSeenRecord>(StringComparer.Ordinal);
        encoderLock = new object();
        frameStopwatch = System.Diagnostics.Stopwatch.StartNew();
        frameSendGate = new FrameSendGate();
        encoderSession = new EncoderSession();
        frameQueue = new RateWindow();
        clock = new ActivityThrottle();
        rtpClockLock = new object();
        activeViewers = Array.Empty<WebRtcSession>();
        knownViewerIds = new HashSet<string>(StringComparer.Ordinal);
        packetPacer = new SizeFlapGuard();
        diagnostics = new CaptureDiagnostics("host");
        sendSemaphore = new SemaphoreSlim(1, 1);
        lastSharedRateNote = string.Empty;
        uplinkMeter = new FrameIntervalThrottle();
        rateCalculator = new RateCalculator();
        sendPolicy = new RateTracker();
        changeGate = new ChangeGate2();
        uploadBasisNote = DescribeRateSource(StreamState.Value0);
        feedbackStats = new StepController();
        ladderLock = new object();
        diagonalHits = new bool[12];
        pacedSlots = new int[12];
        injectionQueue = Channel.CreateUnbounded<InputEventDto>(new UnboundedChannelOptions { SingleReader = true });
        injectLock = new object();
        encodeLock = new object();
        overlayLock = new object();
        inputRules = new PointerRegistry();
        shownPointers = new Dictionary<string, ViewerPointerUpdate>(StringComparer.Ordinal);
        cursorLock = new object();
        gateController = new ChangeGate2();
        qualityProbe = new QualityProbe();
        stabilityTracker = new SlidingWindowCounter();
        quantizerStepper = new RollingRateCounter();
        inputAccess = new CapTracker();
        linkMonitor = new SwitchHysteresis();
        rateBudget = new RateBudget();
        bandwidthEstimator = new RatioTracker();
        feedbackTracker = new FrameStats();
        throttle = new BitrateController();
        cpuSampler = new CpuLoadSampler();
        congestionModel = new RecoveryController();
        packetCounts = new uint[2];
        byteCounts = new long[2];
        viewerIdList = new string[2];
        keyframeEscalator = new ChangeGate2();
        escalationLock = new object();
        keyframeScheduler = new PointerTrail();
        encodeLimiter = new MotionClassifier();
        sinkLock = new object();

        ceiling = new VideoEncoderFacade(logger);
        pacedSendQueue = new WorkerQueue<LaneState>("VeldeVia paced send", SendQueuedFrame, OnViewerSendError);
        repairLedger = new SendPump(SendPacedChunk, OnPacedFrameAbandoned, OnPacedSendError) { Filter = SendRtpPacket };
        sendLanes = new[]
        {
            new SendLane(0, new IsolationLaneEncoder(logger), "lean", SubmitLaneFrame, OnLeanLaneError),
            new SendLane(1, new IsolationLaneEncoder(logger), "fuller", SubmitLaneFrame, OnFullerLaneError),
        };
        uploadShareNote = null!;

        signaling.OnOfferReceived += HandleOffer;
        signaling.OnIceCandidateReceived += QueueRemoteIce;
        signaling.OnPeerDisconnected += HandlePeerDisconnected;
        signaling.OnViewerJoined += LogViewerJoined;
        signaling.OnViewerJoinedInfo += SetViewerName;
        screenCapture.FrameCaptured += OnFrameCaptured;
        screenCapture.CaptureMonitorChanged += ReKeyframeOnMonitorChange;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    public event Action? OnConnected { add => viewerConnected += value; remove => viewerConnected -= value; }
    public event Action<RtcConnectionState>? OnIceStateChanged { add => connectionStateChanged += value; remove => connectionStateChanged -= value; }
    public event Action<string>? OnError;
    public event Action<string>? OnViewerNegotiating { add => viewerNegotiatingHandler += value; remove => viewerNegotiatingHandler -= value; }
    public event Action<int>? OnViewerConnected { add => activeViewerCountChanged += value; remove => activeViewerCountChanged -= value; }
    public event Action<int>? OnViewerDisconnected;
    public event Action<string, ControlChannel>? OnControlChannelOpened { add => channelAdded += value; remove => channelAdded -= value; }
    public event Action<string>? OnControlChannelClosed { add => controlChannelClosed += value; remove => controlChannelClosed -= value; }
    public event Action<CapturedFrame>? OnHostFrameCaptured { add => frameObserver += value; remove => frameObserver -= value; }
    public event Action<string, string, bool>? OnViewerRecordingChanged { add => RecordingStateChanged += value; remove => RecordingStateChanged -= value; }
    public event Action<ViewerPointerUpdate>? OnViewerPointerMoved { add => pointerUpdateHandler += value; remove => pointerUpdateHandler -= value; }

    public bool SessionKeyboardInputEnabled { get; set; } = true;

    public bool SessionMouseInputEnabled { get; set; } = true;

    public Func<int, int, Task<(bool Ok, int W, int H, int Filled)>>? DisplayModeSetter { get; set; }

    public Func<Task<bool>>? WorkstationLocker { get; set; }

    public long LastFrameSentTick => Interlocked.Read(ref lastFrameSentTick);

    public int LiveViewerCount => CountActiveViewers();

    private static JsonSerializerOptions GetJsonOptions() => jsonOptions;

    public IReadOnlyList<ConnectedViewerInfo> GetConnectedViewers()
        => viewers.OrderBy(entry => entry.Value.GetStartedAt()).Select(ToViewerInfo).ToList();

    /// <summary>
    /// Grants are kept per App ID, so a viewer must have identified itself before the host can
    /// restrict it; the change reaches the viewer through its next input, which is checked against it.
    /// </summary>
    public bool TrySetViewerInput(string viewerConnectionId, string which, bool enabled, out string? error)
    {
        if (!viewers.TryGetValue(viewerConnectionId, out WebRtcSession? session))
        {
            error = "That viewer is no longer connected.";
            return false;
        }
        string? appId = session.RemoteAddress;
        if (string.IsNullOrWhiteSpace(appId))
        {
            error = "That viewer has not identified itself yet.";
            return false;
        }
        if (!inputGrants.TrySet(appId, which, enabled))
        {
            error = $"Unknown input '{which}'.";
            return false;
        }
        error = null;
        debugLogger.LogInformation("Host set {Which} input for viewer {ViewerId} (App ID {AppId}) to {State}",
            which, viewerConnectionId, appId, enabled ? "on" : "off");
        ResendDisplayInfo();
        return true;
    }

    public void DisconnectViewer(string viewerConnectionId)
    {
        debugLogger.LogInformation("Host disconnects viewer {ViewerId}", viewerConnectionId);
        _ = RemoveViewerAsync(viewerConnectionId, true, null);
        _ = signaling.DisconnectViewerAsync(viewerConnectionId);
    }

    public void SetKnownDesktopSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return;
        screenCapture.NoteCurrentResolution(width, height);
        captureWidth = width;
        captureHeight = height;
    }

    public void BroadcastRecordingPolicy()
    {
        foreach (WebRtcSession viewer in viewers.Values)
        {
            ControlChannel? channel = viewer.ControlChannel;
            if (channel != null && channel.IsOpen)
                _ = SendRecordingPolicyAsync(channel);
        }
    }

    public void BroadcastDesktopState(bool available, string? reason)
    {
        var context = new DesktopStateContext { Host = this, DesktopState = new HostDesktopStateDto { Available = available, Reason = reason } };
        lastDesktopState = context.DesktopState;
        foreach (WebRtcSession viewer in viewers.Values)
        {
            ControlChannel? channel = viewer.ControlChannel;
            if (channel != null && channel.IsOpen)
                _ = new DesktopStateSender { Channel = channel, Context = context }.SendDesktopStateAsync();
        }
    }

    public void BroadcastInputBlocked(bool blocked, string? reason)
        => PostToViewers(ControlMessageKind.InputRefused, new { Blocked = blocked, Reason = reason });

    public void BroadcastShuttingDown()
        => PostToViewers(ControlMessageKind.HostShuttingDown, new { });

    public void BroadcastRestartingForUpdate()
        => PostToViewers(ControlMessageKind.HostRestartingForUpdate, new { });

    private void PostToViewers<T>(ControlMessageKind kind, T dto)
    {
        foreach (WebRtcSession viewer in viewers.Values)
        {
            ControlChannel? channel = viewer.ControlChannel;
            if (channel == null || !channel.IsOpen)
                continue;
            try { channel.Post(kind, dto); }
            catch (Exception ex) { logger.LogDebug(ex, "Posting {Kind} to a viewer failed", kind); }
        }
    }

    /// <summary>
    /// A viewer's offer builds (or, from a new peer of the same viewer, rebuilds) its peer, answers
    /// through signaling and starts capture for the first viewer.
    /// </summary>
    private async void HandleOffer(SessionDescriptionDto offer, string viewerId)
    {
        try
        {
            if (disposed)
                return;
            bool first = viewers.IsEmpty;
            if (viewers.TryGetValue(viewerId, out WebRtcSession? previous))
                ReplaceViewerPeer(viewerId, previous);
            WebRtcSession session = CreateViewerSession(viewerId);
            session.SetStartedAt(DateTime.UtcNow);
            viewers[viewerId] = session;
            seenViewerIds.TryAdd(viewerId, 0);
            RTCPeerConnection peer = session.PeerConnection!;
            var result = peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.Sdp });
            if (result != SetDescriptionResultEnum.OK)
            {
                debugLogger.LogWarning("Viewer {ViewerId} sent an offer that could not be applied: {Result}", viewerId, result);
                OnError?.Invoke($"Viewer offer rejected: {result}");
                await RemoveViewerAsync(viewerId, false, session);
                return;
            }
            RecoverQueuedIce(viewerId, session);
            RTCSessionDescriptionInit answer = peer.createAnswer(null);
            await peer.setLocalDescription(answer);
            session.SetIsActive(true);
            ApplyPendingIce(session);
            await signaling.SendAnswerToViewerAsync(new SessionDescriptionDto { Type = "answer", Sdp = answer.sdp }, viewerId);
            lastJoinTick = Environment.TickCount64;
            if (first)
                ResetHostUpload();
            await sendSemaphore.WaitAsync();
            try
            {
                captureStopPending = false;
                Interlocked.Increment(ref lastFeedbackTick);
                if (!screenCapture.IsCapturing && !await screenCapture.StartCaptureAsync())
                    OnError?.Invoke("Screen capture could not be started");
            }
            finally
            {
                sendSemaphore.Release();
            }
        }
        catch (Exception ex)
        {
            debugLogger.LogError(ex, "Error handling the offer of viewer {ViewerId}", viewerId);
            OnError?.Invoke(ex.Message);
        }
    }

    private void HandlePeerDisconnected(string viewerId)
        => _ = RemoveViewerAsync(viewerId, false, null);

    private void HandleViewerClosed(string viewerId, bool byHost, WebRtcSession viewer)
        => _ = RemoveViewerAsync(viewerId, byHost, viewer);

    /// <summary>
    /// Removes the viewer (only this session when one is given, so a late call never removes a
    /// newer one), tears its peer down and, once no viewer is left, schedules the capture stop and
    /// restores the host's resolution.
    /// </summary>
    private async Task RemoveViewerAsync(string viewerId, bool byHost, WebRtcSession? expected)
    {
        WebRtcSession? session = expected;
        bool removed = session != null
            ? viewers.TryRemove(new KeyValuePair<string, WebRtcSession>(viewerId, session))
            : viewers.TryRemove(viewerId, out session);
        if (!removed || session == null)
            return;
        debugLogger.LogInformation("Viewer {ViewerId} removed ({By})", viewerId, byHost ? "disconnected by the host" : "left");
        diagnostics.Note($"viewer {viewerId} removed");
        session.StreamState?.Shutdown();
        CancelSendToken(session);
        CancelWatchToken(session);
        if (session.ControlChannel != null)
        {
            try { controlChannelClosed?.Invoke(viewerId); } catch { }
            try { session.ControlChannel.Dispose(); } catch { }
            session.ControlChannel = null;
        }
        pendingIceCandidates.TryRemove(viewerId, out _);
        viewerNames.TryRemove(viewerId, out _);
        if (viewerAppIds.TryRemove(viewerId, out string? appId) && viewerTracks.TryGetValue(appId, out FirstSeenRecord? record))
            record.ExpiresAt = DateTime.UtcNow;
        RemoveViewer(viewerId);
        SyncPointerState();
        try { DisposePeerConnection(viewerId, session); }
        catch (Exception ex) { debugLogger.LogDebug(ex, "Disposing the peer of viewer {ViewerId} failed", viewerId); }
        try { OnViewerDisconnected?.Invoke(CountActiveViewers()); }
        catch (Exception ex) { debugLogger.LogWarning(ex, "OnViewerDisconnected handler failed"); }
        if (!viewers.IsEmpty || disposed)
            return;
        captureStopPending = true;
        long snapshot = Interlocked.Increment(ref lastFeedbackTick);
        _ = ScheduleCaptureStopAsync(snapshot);
        await RestoreOriginalResolutionAsync();
    }

    /// <summary>
    /// One input message from a viewer's input channel: checked against the session and viewer
    /// grants, then handed to the shared-pointer coordinator or straight to the injection queue.
    /// </summary>
    private void HandleInputMessage(byte[] data, string viewerId)
    {
        if (!viewers.TryGetValue(viewerId, out WebRtcSession? session))
            return;
        InputEventDto? input;
        try
        {
            input = JsonSerializer.Deserialize<InputEventDto>(data, GetJsonOptions());
        }
        catch (Exception ex)
        {
            debugLogger.LogDebug(ex, "Unreadable input message from viewer {ViewerId}", viewerId);
            return;
        }
        if (input == null)
            return;
        VeldeViaSettings settings = settingsService.Current;
        ViewerInputGrant grant = inputGrants.Any ? inputGrants.Resolve(session.RemoteAddress) : ViewerInputGrant.Full;
        var context = new InputRules.InputContext(screenCapture.IsCapturing, SessionMouseInputEnabled, SessionKeyboardInputEnabled,
            grant.Mouse, grant.Keyboard, settings.AllowRemoteAppControl, settings.AllowRemoteViewerPanelControl, TaskKind.Value0);
        TaskStage verdict = InputRules.Evaluate(input.EventType, in context);
        if (verdict != TaskStage.Value0)
        {
            debugLogger.LogDebug("Input {Type} from viewer {ViewerId} refused ({Rule})", input.EventType, viewerId, verdict);
            return;
        }
        switch (input.EventType)
        {
            case InputEventType.LockWorkstation:
                var invoker = new RemoteLockInvoker { Primary = (int)input.X, Secondary = (int)input.Y, Context = new RemoteLockContext { Host = this, ViewerId = viewerId } };
                _ = Task.Run(invoker.Invoke);
                return;
            case InputEventType.SetResolution:
                _ = ApplyViewerResolutionAsync((int)input.X, (int)input.Y, viewerId);
                return;
            case InputEventType.RebootHost:
            case InputEventType.ShutdownHost:
                debugLogger.LogInformation("Viewer {ViewerId} asked for {Type}: not offered by this host", viewerId, input.EventType);
                return;
        }
        // With shared pointers on, pointer input goes through the coordinator that shares the
        // cursor; keys go straight to the desktop.
        PointerCoordinator? coordinator = borrowState;
        bool pointer = input.EventType is InputEventType.MouseMove or InputEventType.MouseDown or InputEventType.MouseUp or InputEventType.MouseWheel;
        if (coordinator != null && pointer)
            ApplyInput(coordinator, input, viewerId, session, true);
        else
            EnqueueInjection(input);
    }

    private void ApplyRemoteLock(int primary, int secondary, string viewerId)
    {
        Func<Task<bool>>? locker = WorkstationLocker;
        debugLogger.LogInformation("Viewer {ViewerId} locked this host ({Primary}, {Secondary})", viewerId, primary, secondary);
        if (locker == null)
        {
            debugLogger.LogWarning("Lock-remote: this host has no way to lock the workstation; the host was NOT locked");
            return;
        }
        var request = new RemoteLockRequest { Request = locker, Context = new RemoteLockContext { Host = this, ViewerId = viewerId } };
        _ = Task.Run(request.RunRequestAsync);
    }

    /// <summary>
    /// A viewer's resolution request. The host's own resolution is kept once so it can be restored
    /// when the last viewer leaves.
    /// </summary>
    private async Task ApplyViewerResolutionAsync(int width, int height, string viewerId)
    {
        if (width <= 0 || height <= 0)
            return;
        lock (sinkLock)
            savedHostResolution ??= screenCapture.GetCurrentResolution();
        var setter = DisplayModeSetter;
        bool ok;
        int w = width, h = height;
        if (setter != null)
            (ok, w, h, _) = await setter(width, height);
        else
            ok = PrimaryDisplay.TrySetResolution(width, height).Item1;
        debugLogger.LogInformation("Viewer {ViewerId} asked for {W}x{H}: applied={Ok} ({AW}x{AH})", viewerId, width, height, ok, w, h);
        if (ok)
        {
            screenCapture.NoteCurrentResolution(w, h);
            ResendDisplayInfo();
        }
    }

    /// <summary>The single reader of the injection queue: injects each event on the host in order.</summary>
    private async Task RunInjectionLoop()
    {
        try
        {
            await foreach (InputEventDto input in injectionQueue.Reader.ReadAllAsync())
            {
                try
                {
                    inputSimulator.ProcessInputEvent(input);
                }
                catch (Exception ex)
                {
                    debugLogger.LogDebug(ex, "Injecting {Type} failed", input.EventType);
                }
            }
        }
        catch (Exception ex)
        {
            debugLogger.LogWarning(ex, "Input injection loop ended");
        }
    }

    private void SendDisplayInfo(ControlChannel channel, WebRtcSession viewer, string? monitorNote, string? requestedDevice)
        => _ = SendDisplayInfoAsync(channel, viewer, requestedDevice, monitorNote);

    /// <summary>What a viewer gets once its control channel opens: display, host build and recording policy.</summary>
    private void SendViewerSettings(ControlChannel channel, WebRtcSession viewer, string? monitorNote, string? requestedDevice)
    {
        SendDisplayInfo(channel, viewer, monitorNote, requestedDevice);
        _ = SendHostBuildInfoAsync(channel);
        _ = SendRecordingPolicyAsync(channel);
    }

    private void SendHostStatus(ControlChannel channel, string viewerId)
        => _ = SendHostNetworkInfoAsync(viewerId, channel);

    /// <summary>The host state a viewer that joins late has missed: the last desktop state.</summary>
    private void SendSnapshot(ControlChannel channel)
    {
        HostDesktopStateDto? state = lastDesktopState;
        if (state != null)
            _ = new DesktopStateSender { Channel = channel, Context = new DesktopStateContext { Host = this, DesktopState = state } }.SendDesktopStateAsync();
    }

    private static RtcConnectionState MapConnectionState(RTCPeerConnectionState state) => ToConnectionState(state);

    /// <summary>
    /// RTP ticks (90 kHz) between two millisecond stamps. A first stamp of zero gives none; no
    /// elapsed time still moves the clock on, by 1 ms when monotonic and by 62 ms otherwise.
    /// </summary>
    private static uint RtpTicksBetween(long fromMs, long nowMs, bool monotonic)
    {
        if (fromMs == 0L)
            return 0u;
        long elapsed = nowMs - fromMs;
        if (elapsed <= 0L)
            elapsed = monotonic ? 1L : 62L;
        return (uint)(elapsed * 90L);
    }

    // Stored golden references, one per slot: the RTP stamp and fingerprint of the frame that
    // refreshed it, and when (0 = empty).
    private readonly (uint Timestamp, byte[]? Fingerprint, long Tick)[] goldenSlots = new (uint, byte[]?, long)[2];
    private long lastHousekeepingTick;
    private long lastFrameSentTick;

    /// <summary>The isolation lane a viewer is on (its lane index, 0 when it has none).</summary>
    internal IsolationLaneEncoder LaneEncoderFor(WebRtcSession viewer)
        => sendLanes[Math.Clamp(viewer.LastState, 0, sendLanes.Length - 1)].GetRunner();

    /// <summary>A keyframe request is held while the viewer's lane keyframe is already scheduled.</summary>
    private bool TryHoldForLane(WebRtcSession viewer, long now)
    {
        long due = Interlocked.Read(ref viewer.ElapsedTicks);
        if (due == 0 || now >= due)
            return false;
        Interlocked.Increment(ref holdDeadline);
        return true;
    }

    private void RecordLaneEncode(IsolationLaneEncoder lane, long tick, WebRtcSession[] members)
        => PostLaneQuality(lane, tick, members);

    private void ReleaseLanes(long now, bool all)
    {
        foreach (SendLane lane in sendLanes)
        {
            if (all)
                lane.GetQueue().Dispose();
            lane.GetRunner().ReleaseIdleLane(now);
        }
    }

    private void StopBackgroundTasks()
    {
        repairLedger.Stop();
        pacedSendQueue.Dispose();
    }

    private void StopTimers() => repairLedger.Dispose();

    /// <summary>Once a second: the encoder statistics go out to the viewers.</summary>
    private void TickHousekeeping()
    {
        long now = Environment.TickCount64;
        if (now - lastHousekeepingTick < 1000)
            return;
        lastHousekeepingTick = now;
        int budget, kbps;
        lock (encoderLock)
        {
            if (disposed)
                return;
            budget = ceiling.QualityFloor();
            kbps = ceiling.TargetFps();
        }
        PostEncoderQuality(now, budget, kbps);
    }

    /// <summary>Keeps the host throttle figures the encoder statistics carry.</summary>
    private void TrackEncoderOutput(long tick, int keyFrameBudgetBytes, int targetKbps)
    {
        hostThrottleFlags = (batteryCapApplied ? 1 : 0) | (cpuLimited ? 2 : 0) | (IsLowPowerActive() ? 4 : 0);
        hostThrottleFpsCap = fpsOverride;
        hostMaxFps = frameRateCeiling;
    }

    /// <summary>Counts the main stream's encoded bytes and the packets they take.</summary>
    private void RecordEncodedBytes(int bytes)
    {
        byteCounts[0] += bytes;
        packetCounts[0] += (uint)((bytes + 1149) / 1150);
    }

    private int CurrentConfiguredBitrate()
    {
        lock (encoderLock)
            return disposed ? 0 : ceiling.TargetBitrateKbps;
    }

    private bool IsBitrateHeld()
        => lastSettleTime != 0 && ConnectionStability.IsHolding(Environment.TickCount64 - lastSettleTime);

    private bool HasRecentReconnect() => lastSettleTime != 0;

    private bool IsEncoderOverloaded()
    {
        int fps = Math.Max(1, screenCapture.TargetFps);
        return estimatedFrameMs > 0d && estimatedFrameMs * fps > 1000d;
    }

    private bool IsCpuConstrained() => cpuLimited;

    private bool IsSpeedPinned() => speedFirst;

    private bool IsHighMotion() => encodeLimiter.IsScrolling;

    private bool IsLowPowerActive() => lowPowerMode || (onBattery && batterySaverOn);

    /// <summary>Temporal layers and the realtime deadline for the encoder: realtime while still speed is on.</summary>
    private (int, bool) SpeedProfile => (Math.Clamp(TuningDefaults.TemporalLayers, 1, 2), clock.IsActive());

    private static string DescribeSpeed((int, bool) speed)
        => $"{speed.Item1} temporal layer(s), {(speed.Item2 ? "realtime" : "good")} deadline";

    private static string DescribeEncoderLevel(int level) => level switch
    {
        0 => "full size",
        1 => "downscaled",
        _ => "downscaled aggressively",
    };

    private void ApplySpeedFirst()
    {
        lock (encoderLock)
        {
            if (!disposed)
                ceiling.Profile = 5;
        }
        diagnostics.Note("motion: speed first - cpu-used 5 at full resolution (3.8.7)");
    }

    private void ReleaseQuantizerCeiling()
    {
        lock (encoderLock)
        {
            if (!disposed)
                ceiling.ApplyRateControl(0);
        }
    }

    private void MarkStillRefresh()
    {
        stillConverged = true;
        stillSkipCount = 0;
    }

    private void LeaveStillMode(string why)
    {
        if (!stillConverged)
            return;
        stillConverged = false;
        stillSkipCount = 0;
        diagnostics.Note($"screen no longer treated as converged ({why})");
    }

    /// <summary>After capture stopped for lack of viewers: the next viewer starts from a clean encoder state.</summary>
    private void MarkCaptureIdle(long now, bool stopped)
    {
        idle = true;
        keyframeNeeded = false;
        frameBuffer = null;
        frameBufferLength = 0;
        LeaveStillMode(stopped ? "capture stopped" : "capture idle");
        uploadActiveTick = stopped ? 0 : now;
    }

    /// <summary>
    /// True for a repeated frame or one whose pixels equal the last frame's; otherwise the frame
    /// is kept for the next comparison.
    /// </summary>
    private bool IsUnchangedFrame(CapturedFrame frame)
    {
        byte[] data = frame.Data;
        bool unchanged = frame.IsRepeat
            || (frameBuffer != null && frameBufferLength == data.Length && data.AsSpan().SequenceEqual(frameBuffer.AsSpan(0, frameBufferLength)));
        qualityProbe.Record(unchanged);
        if (unchanged)
            return true;
        if (frameBuffer == null || frameBuffer.Length < data.Length)
            frameBuffer = new byte[data.Length];
        Buffer.BlockCopy(data, 0, frameBuffer, 0, data.Length);
        frameBufferLength = data.Length;
        return false;
    }

    /// <summary>
    /// Whether any viewer reports a viewport, and the largest share of the capture any of them shows.
    /// </summary>
    private bool MeasureViewportShare(WebRtcSession[] sessions, out double share)
    {
        share = 0d;
        bool measured = false;
        double area = Math.Max(1, captureWidth) * (double)Math.Max(1, captureHeight);
        foreach (WebRtcSession viewer in sessions)
        {
            if (viewer.PacketLoss <= 0 || viewer.JitterMs <= 0)
                continue;
            measured = true;
            share = Math.Max(share, Math.Min(1d, viewer.PacketLoss * (double)viewer.JitterMs / area));
        }
        return measured;
    }

    private double PacedBacklogAgeMs()
    {
        long now = Environment.TickCount64;
        double age = 0d;
        foreach (WebRtcSession viewer in viewers.Values)
        {
            PacedSendQueue? queue = Volatile.Read(ref viewer.StreamState);
            if (queue != null)
                age = Math.Max(age, queue.GetPendingAgeMs(now));
        }
        return age;
    }

    private int SlowestViewerKbps(WebRtcSession[] sessions)
    {
        int slowest = 0;
        foreach (WebRtcSession viewer in sessions)
        {
            int kbps = GetTargetBitrate(viewer);
            if (kbps > 0 && (slowest == 0 || kbps < slowest))
                slowest = kbps;
        }
        return slowest;
    }

    private static string DescribePacing(WebRtcSession[] sessions)
        => $", {sessions.Length} viewer(s) paced";

    private static string DescribeLinks(WebRtcSession[] sessions)
        => ", links " + string.Join("/", sessions.Select(viewer => GetTargetBitrate(viewer) + "kbps"));

    private bool RecoveryAvailable() => TuningDefaults.GoldenRecovery && goldenSlots.Any(slot => slot.Tick != 0);

    /// <summary>The stored reference every recovering viewer still holds, or -1.</summary>
    private int FindRecoverySlot(List<WebRtcSession> recovering)
    {
        for (int slot = 0; slot < goldenSlots.Length; slot++)
        {
            var stored = goldenSlots[slot];
            if (stored.Tick != 0 && recovering.All(viewer => viewer.SsrcList != null && viewer.SsrcList.Contains(stored.Timestamp)))
                return slot;
        }
        return -1;
    }

    private void RememberReference(int slot, bool rebuilt, uint rtpTimestamp, byte[]? fingerprint, long tick)
    {
        // A rebuilt encoder starts its references anew, so the other slot no longer matches.
        if (rebuilt)
            goldenSlots[1 - slot] = default;
        goldenSlots[slot] = (rtpTimestamp, fingerprint, tick);
    }

    private void AnswerWithGoldenRestore(List<WebRtcSession> recovering, RecoveryController.RecoveryDecision decision, uint rtpTimestamp, int frameBytes, byte[]? fingerprint, long tick)
    {
        foreach (WebRtcSession viewer in recovering)
            Interlocked.Exchange(ref viewer.SequenceNumber, tick);
        diagnostics.Note($"golden restore for {string.Join(" ", recovering.Select(viewer => viewer.GetSessionKey()))}: " +
                         $"{frameBytes / 1024}KB at ts={rtpTimestamp} instead of a keyframe");
    }

    private static byte[]? FingerprintOf(CapturedFrame frame)
    {
        byte[]? fingerprint;
        if (frame.Format == VideoPixelFormat.Bgra)
            FrameFingerprint.ComputeFingerprint(frame.Data, frame.Width, frame.Height, 4, 2, 1, 0, out fingerprint);
        else
            FrameFingerprint.ComputeFingerprint(frame.Data, frame.Width, frame.Height, 1, 0, 0, 0, out fingerprint);
        return fingerprint;
    }

    /// <summary>The host upload share for this target; capped tells whether it cut the target.</summary>
    private int ApplyRateCalculatorCap(int target, out bool capped)
    {
        int share = UpdateHostUpload(target, out _);
        capped = share > 0 && share < target;
        return share > 0 ? share : target;
    }

    private int ComputeUploadCap(int viewerCount, int target, out bool pressured)
        => UpdateUploadCap(viewerCount, target, out pressured);

    private void ClearUploadPressure() => ClearUploadShare();

    private void PublishViewerRates(KeyValuePair<string, WebRtcSession>[] named, int[] rates, int streamKbps)
        => UpdateTemporalShed(named, rates, streamKbps);

    private void ReportTargetChange(int requestedKbps, int targetKbps, bool shared)
        => PostEncoderRate(requestedKbps, targetKbps, shared);

    private void SendDirect(WebRtcSession[] sessions, byte[] frame, uint timestamp, QualityTier? layer, int spreadFactor, int targetKbps)
        => SendFrameToViewers(sessions, frame, timestamp, layer, false, spreadFactor, targetKbps, null, null, 0);

    private void SendLaneFrame(WebRtcSession[] members, byte[] frame, uint timestamp, QualityTier? layer, int laneWire, int targetKbps)
        => SendFrameToViewers(members, frame, timestamp, layer, false, 1, targetKbps, null, null, laneWire);

    private void SendLaneFrame(WebRtcSession[] members, byte[] frame, uint timestamp, QualityTier? layer, bool paced, int spreadFactor,
        int targetKbps, PrecisionWaiter? waiter, WaitHandle? stop, int laneWire)
        => SendFrameToViewers(members, frame, timestamp, layer, paced, spreadFactor, targetKbps, waiter, stop, laneWire);

    /// <summary>The send pump's callback: one packet of a frame queued for one viewer.</summary>
    private bool SendPacedChunk(PacedSendQueue queue, EncodedFrame frame, int packetIndex)
    {
        WebRtcSession? session = queue.Source;
        if (session?.PeerConnection == null || packetIndex < 0 || packetIndex >= frame.Packets.Count)
            return false;
        var (payload, marker) = frame.Packets[packetIndex];
        var pacing = new PacingState { Viewers = new[] { session }, Index = frame.Timestamp, Clock = System.Diagnostics.Stopwatch.StartNew(), Deadline = Environment.TickCount64 + RepairRetentionMs };
        SendPacedPacket(0, payload, marker, frame.CaptureTicks, ref pacing);
        return true;
    }

    /// <summary>Hands a frame to the paced sender's thread; false when its queue is full or closed.</summary>
    private bool TrySubmitToLanes(LaneState state) => pacedSendQueue.TryEnqueue(state);

    private void SendQueuedFrame(LaneState state, PrecisionWaiter waiter, WaitHandle stop)
        => SendFrameToViewers(state.GetViewers(), state.GetFrame(), state.GetTimestamp(), state.GetTemporalLayer(), state.GetPaced(),
            state.GetSpreadFactor(), state.GetTargetKbps(), waiter, stop, 0);

    /// <summary>How long a sent packet stays cached for a viewer's repair request.</summary>
    private const long RepairRetentionMs = 1500;

    /// <summary>
    /// Splits an encoded VP8 frame into RTP packets of at most 1150 bytes behind a one-byte VP8
    /// payload descriptor (start bit on the first), marker on the last, and sends each packet to
    /// every viewer; paced frames are spread over their airtime at the target rate. Returns the
    /// time taken in milliseconds.
    /// </summary>
    private double SendFrameToViewers(WebRtcSession[] sessions, byte[] frame, uint timestamp, QualityTier? layer, bool paced,
        int spreadFactor, int targetKbps, PrecisionWaiter? waiter, WaitHandle? stop, int laneWire)
    {
        const int maxPayload = 1150;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (sessions.Length == 0 || frame.Length == 0)
            return 0d;
        int packets = (frame.Length + maxPayload - 1) / maxPayload;
        double spreadMs = paced && targetKbps > 0 ? frame.Length * 8d / targetKbps * Math.Max(1, spreadFactor) : 0d;
        var pacing = new PacingState
        {
            Viewers = sessions,
            Flags = new bool[sessions.Length],
            Index = timestamp,
            Clock = watch,
            Waiter = waiter,
            Handle = stop,
            Deadline = Environment.TickCount64 + RepairRetentionMs,
        };
        long frameTicks = Environment.TickCount64;
        for (int packet = 0; packet < packets; packet++)
        {
            int offset = packet * maxPayload;
            int length = Math.Min(maxPayload, frame.Length - offset);
            byte[] payload = new byte[length + 1];
            payload[0] = packet == 0 ? (byte)0x10 : (byte)0x00;
            Buffer.BlockCopy(frame, offset, payload, 1, length);
            int marker = packet == packets - 1 ? 1 : 0;
            for (int index = 0; index < sessions.Length; index++)
                SendPacedPacket(index, payload, marker, frameTicks, ref pacing);
            if (spreadMs > 0d && marker == 0 && WaitUntil(spreadMs * (packet + 1) / packets, ref pacing))
                break;
        }
        Interlocked.Exchange(ref lastFrameSentTick, Environment.TickCount64);
        return watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>The names the equality and copy members of the batch use for its fields.</summary>
    private sealed partial class FrameBatch
    {
        private Type RuntimeType => EqualityContract;
        private SendLane key { get => lane; set => lane = value; }
        private WebRtcSession[] viewers { get => members; set => members = value; }
        private CapturedFrame frame2 { get => frame; set => frame = value; }
        private IsolationLaneEncoder.EncodeParameters encoder { get => meta; set => meta = value; }
        private int epoch { get => slowestKbps; set => slowestKbps = value; }
        private bool keyframe2 { get => unchanged; set => unchanged = value; }
        private long timestamp { get => frameSeq; set => frameSeq = value; }
        private long duration { get => tick; set => tick = value; }
        private int bitrate { get => tier; set => tier = value; }
    }
}
