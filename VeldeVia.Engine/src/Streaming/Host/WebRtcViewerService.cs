/*
 * Receives a remote desktop stream on the viewer side over WebRTC. The constructor subscribes to
 * answer, ICE candidate, resume, recovery and host-network events from the signaling client.
 * Public events are backed by delegate fields that change only through lock-free compare-and-swap
 * loops, so any thread can subscribe or unsubscribe. RefreshPathState checks the selected ICE path
 * at most once every three seconds and records whether media goes through TURN. Transport feedback
 * and latency probes go out on the control channel only while the connection they were started for
 * is still current. Incoming RTP payloads enter a reorder buffer under jitterLock, and the frames
 * it releases are handed on while that lock is still held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Signaling;

namespace Streaming.Host;

/// <summary>
/// Viewer-side view of the WebRTC session.
/// </summary>
internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
{
	private readonly ILogger<WebRtcViewerService> logger;
	private IReadOnlyList<RtcIceServer> iceServers;
	private readonly ISignalingClient signaling;
	private readonly SettingsService settings;
	private readonly string hostId;
	private RTCPeerConnection? peerConnection;
	private RTCDataChannel? dataChannel;
	private ControlChannel? controlChannel;
	private readonly FrameTraceLog? frameTrace;
	private readonly VideoEncoderFacade decoder;
	private bool disposed;
	private bool remoteDescriptionSet;
	private bool reconnecting;
	private SampleRecorder? feedbackInfo;
	private Timer? keepAliveTimer;
	private const int PollIntervalMs = 100;
	/// <summary>
	/// RefreshPathState runs a new probe only after this much time has passed since the last one; a
	/// lastPathCheckTick of 0 means no probe has run yet.
	/// </summary>
	private const long PathCheckThrottleMs = 3000L;
	/// <summary>
	/// A path probe that takes at least this many milliseconds is written to the diagnostic log
	/// together with the adapter read counters.
	/// </summary>
	private const double SlowPathThresholdMs = 10d;
	private long lastPathCheckTick;
	private bool mediaRelayed;
	private PathInfo? selectedPath;
	private StreamPhase? lastPathReason;
	/// <summary>
	/// Has three states: 0 means not armed, a positive value is the tick at which candidate pairs
	/// get logged, and -1 means they have already been logged.
	/// </summary>
	private long relayDeadline;
	private int offerGeneration;
	/// <summary>
	/// These delegate fields back the public events below and are changed only through AddHandler
	/// and RemoveHandler.
	/// </summary>
	private Action<ControlChannel>? controlOpenedHandlers;
	private Action<ControlChannel>? controlReadyHandlers;
	private Action<DecodedVideoFrame>? frameSink;
	private Action? connectedHandlers;
	private Action? disconnectedHandlers;
	private Action<RtcConnectionState>? iceStateHandlers;
	private Action? unavailableHandlers;
	private Action<int>? dataSentHandlers;
	private Action<int>? dataReceivedHandlers;
	private Action<int>? onBytesReceived;
	private Func<Task<List<RtcIceServer>>>? iceServerFetcher;
	private Action<string>? hostNoticeSink;
	private bool firstKeyframeDecoded;
	private long lastActivityTick;
	private int answerCount;
	private int candidateCount;
	private int resumeCount;
	private int probeCount;
	private int acceptedHoledKeyframes;
	private int errorCount;
	private Timer? inputTimer;
	private const int KeepAliveMs = 600;
	private const int StatsIntervalMs = 2500;
	private volatile bool needsResync;
	private long lastIntegrityLogTick;
	private int integrityHeldCount;
	private int lostPackets;
	private int nackCount;
	private volatile bool reorderGapOpen;
	private int droppedWhileGap;
	private int holeFlag;
	private int jitterSamples;
	private const int FrameRateCap = 45;
	private const int MaxRetries = 4;
	private const int MaxBatch = 6;
	private const int MaxPendingFrames = 12;
	private int droppedFrames;
	private int decodedFrames;
	private volatile bool hasDeliveredFrame;
	private long damagedReferenceSince;
	internal const long ConnectTimeoutMs = 20000L;
	private long connectStartTick;
	private volatile bool connected;
	private (uint, byte[], long, int, uint, long, string)? goldenSnapshot;
	private (uint, byte[], long, uint, string)? pendingCursor;
	private int goldenRecoveries;
	private int cursorSeq;
	private const long ReconnectDelayMs = 3000L;
	private const int MaxQueuedEvents = 20;
	private ReorderBuffer<FramePacket>? jitter;
	private FrameAssembler? assembler;
	private uint rtpSsrc;
	private Timer? jitterTimer;
	private long lostPackets2;
	private long lastPollCount;
	private long bytesWindow;
	private long bytesTotal;
	private long framesWindow;
	private long framesTotal;
	private const int JitterWindowMs = 500;
	private long lastPaintTick;
	private long gapOpenedTick;
	private const int MinWindowMs = 250;
	private long frameCounter;
	private long newestDeliveredOrder;
	private const int MaxPacketsInFlight = 64;
	private long lastSendTick;
	private long lastAckTick;
	private long ackTimeoutTick;
	private int lossCount;
	private const long PathProbeIntervalMs = 10000L;
	private int lastRepairHoldMs;
	private int keyframeRepairCount;
	private long answerTicks;
	private int probeAnswers;
	private Task? loopTask;
	private long loopStartTick;
	private const int CandidateTimeoutMs = 3000;
	private volatile bool iceRestarting;
	private int iceRestartCount;
	private volatile MediaPathMonitor? sampleWindow;
	private RTCPeerConnection? standbyConnection;
	private long peerCreatedTicks;
	private volatile CandidateFilter? routeState;
	private volatile RTCPeerConnection? pendingConnection;
	private long pendingSinceTick;
	private int spareCounter;
	private volatile bool relayAvailable;
	private volatile bool iceGatheringDone;
	private volatile bool relayOnly;
	private volatile bool localDescSet;
	private volatile RTCPeerConnection? restartConnection;
	private long offerSentTicks;
	private const int RestartTimeoutMs = 4000;
	private bool negotiationStarted;
	private int restartCount;
	private int restartFailures;
	private bool closing;
	private bool dtlsReady;
	private long lastDtlsTick;
	private long videoBytesReceived;
	private long lastVideoTicks;
	private bool frameStalled;
	private volatile bool mediaFlowing;
	private int mediaRetries;
	private int candidateSequence;
	private const int MaxIceCandidates = 32;
	private const long HeartbeatMs = 3000L;
	private const int MaxSdpLines = 32;
	private bool disposed2;

	private readonly CaptureDiagnostics diagnosticLog = new("viewer");
	private readonly object decodeLock = new();
	private readonly List<IceCandidateDto> pendingCandidates = new();
	private readonly RoundTripTracker latencyTracker = new();
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private readonly ConnectionTracker transportMonitor = new(null);
	private readonly object sendLock = new();
	private int lastFrameIndex = -1;
	private readonly int[] keyIndexSlots = new[] { -1, -1 };
	private readonly uint[] layerSsrcs = new uint[2];
	private readonly long[] layerTicks = new long[2];
	private readonly string[] layerLabels = new string[2];
	private readonly object framesLock = new();
	private int lastDecodedFrame = -1;
	private readonly JitterEstimator jitterEstimator = new();
	private readonly object windowLock = new();
	private readonly object jitterLock = new();
	private readonly List<ReorderBuffer<FramePacket>.ReleasedItem> releasedFrames = new();
	private int highestSequence = -1;
	private readonly HashSet<ushort> missingSequences = new();
	private readonly Dictionary<ushort, int> retryCounts = new();
	private readonly object nackLock = new();
	private readonly Dictionary<ushort, long> nackSentTicks = new();
	private readonly ClaimDescriber nackScheduler = new(null);
	private bool firstPacket = true;
	private readonly ConcurrentQueue<(InputEventDto, long)> inputQueue = new();
	private readonly List<IceCandidateDto> remoteCandidates = new();

	public WebRtcViewerService(IReadOnlyList<RtcIceServer> iceServers, ILogger<WebRtcViewerService> logger, ISignalingClient signaling, SettingsService settings, string? connectionTag = null)
	{
		this.iceServers = iceServers;
		// A null, empty or whitespace tag becomes "?", so log lines that include hostId always
		// have a value.
		hostId = string.IsNullOrWhiteSpace(connectionTag) ? "?" : connectionTag;
		this.logger = logger;
		this.signaling = signaling;
		this.settings = settings;
		decoder = new VideoEncoderFacade(logger);
		diagnosticLog.FormatSource = decoder.GetSupportedFormats;
		frameTrace = FrameTraceLog.TryCreate(settings.Current.FrameTraceEnabled, "viewer");
		this.signaling.OnViewerAnswerReceived += ApplyRemoteAnswer;
		this.signaling.OnViewerIceCandidateReceived += HandleRemoteCandidate;
		this.signaling.OnViewerSessionResumed += HandleSignalingResumed;
		this.signaling.ResumablePeerProbe = IsInboundStalled;
		this.signaling.OnRecoveryStarted += ScheduleRebuild;
		// Only the concrete SignalingClient exposes HostNetworkChanged, so other ISignalingClient
		// implementations are not subscribed to it.
		if (this.signaling is SignalingClient client)
		{
			client.HostNetworkChanged += OnHostNetworkChanged;
		}
		// Set when at least one configured ICE server passes HasTurnUrl.
		relayAvailable = this.iceServers.Any(HasTurnUrl);
	}

	public void NoteHostIdentity(string? machine, string? version, string? hostId, string? selfAppId = null)
	{
		diagnosticLog.NoteHostIdentity(machine, version, hostId, null, selfAppId);
	}

	public void NotePeerClockOffset(double seconds)
	{
		// A difference under two seconds either way counts as comparable. For example, -1.5
		// passes, while 2.0 and -3.1 produce the warning text.
		string pairable = Math.Abs(seconds) < 2.0
			? "close enough to compare the two logs directly"
			: "the two machines' timestamps are NOT directly comparable - subtract this "
			+ "before pairing any event across them, and run w32tm /resync on the machine that is adrift";
		diagnosticLog.Log($"peer clock offset: {FormatHelper.Format(seconds, "F2")}s (positive = peer ahead) — {pairable}");
	}

	private double ElapsedMs() => clock.Elapsed.TotalMilliseconds;

	public double PeerRoundTripMs => latencyTracker.GetSmoothedRtt(ElapsedMs());

	public string PeerLatencySummary => latencyTracker.Describe(ElapsedMs());

	public ControlChannel? Control => controlChannel;

	public FrameTraceLog? FrameTrace => frameTrace;

	public void NoteRendered(double renderMs)
	{
		diagnosticLog.NoteFrame(-1d, -1d, renderMs);
	}

	public void NoteRenderSkippedMinimised() => diagnosticLog.NoteRenderSkippedMinimised();

	public bool SkipRenderWhileMinimised => TuningDefaults.WindowMinimised;

	public bool IsMediaRelayed
	{
		get
		{
			// Reading this property may probe the path, subject to the three-second throttle, so
			// the value it returns can be up to three seconds old.
			RefreshPathState(StreamPhase.Value0);
			return mediaRelayed;
		}
	}

	private void RefreshPathState(StreamPhase reason)
	{
		long now = Environment.TickCount64;
		// Example: if the last check ran at tick 10000, a call at 12500 returns at once (2500 <
		// 3000), and a call at 13000 runs a new probe.
		if (lastPathCheckTick != 0 && now - lastPathCheckTick < PathCheckThrottleMs) return;
		lastPathCheckTick = now;
		long readStarted = Stopwatch.GetTimestamp();
		PathInfo path = PathProber.Probe(peerConnection);
		double readMs = Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds;
		if (readMs >= SlowPathThresholdMs)
		{
			diagnosticLog.Log($"path check took {readMs:F0}ms ({reason}); adapter reads {PathProber.Counters.ReadCount()}, "
				+ $"last {PathProber.Counters.LastReadMs():F0}ms (3.9.12)");
		}
		// Only a path whose kind is not Value0 updates the transport monitor. It is logged when it
		// differs from the stored path, or when the reason first switches to Value1 from some
		// other reason.
		if (path.Kind() != StreamOutcome.Value0)
		{
			transportMonitor.SetPath(path.Remote(), path.Local(), path.Relayed());
			bool changed = path != selectedPath;
			bool settled = reason == StreamPhase.Value1 && lastPathReason != StreamPhase.Value1;
			if (changed | settled)
			{
				selectedPath = path;
				lastPathReason = reason;
				diagnosticLog.Log(path.Describe(reason));
				path.Log(logger, reason);
			}
		}
		// The first relayed path (kind Value4) arms a deadline ten seconds ahead. For example,
		// seen at 50000, the candidate pairs are logged on the first check at or after 60000.
		if (relayDeadline == 0 && path.Kind() == StreamOutcome.Value4)
		{
			relayDeadline = now + PathProbeIntervalMs;
		}
		if (relayDeadline > 0 && now >= relayDeadline)
		{
			// Setting -1 keeps this branch, and the arming branch above, from firing again unless
			// relayDeadline is set back to 0.
			relayDeadline = -1L;
			string? pairs = PathProber.DescribePairs(peerConnection);
			if (pairs != null)
			{
				diagnosticLog.Log(pairs);
				logger.LogInformation("{DirectPairs}", pairs);
			}
		}
		bool relayed = path.Kind() == StreamOutcome.Value4;
		// Only a change between relayed and direct is logged, so repeated checks on the same kind
		// of path stay quiet.
		if (relayed != mediaRelayed)
		{
			mediaRelayed = relayed;
			logger.LogInformation(relayed
					? "Video is being relayed through a TURN server — expect higher latency"
					: "Video is no longer being relayed — a direct path is in use");
		}
	}

	public event Action<ControlChannel>? ControlChannelOpened
	{
		add => AddHandler(ref controlOpenedHandlers, value);
		remove => RemoveHandler(ref controlOpenedHandlers, value);
	}

	public event Action<ControlChannel>? ControlChannelReady
	{
		add => AddHandler(ref controlReadyHandlers, value);
		remove => RemoveHandler(ref controlReadyHandlers, value);
	}

	public event Action<DecodedVideoFrame>? OnVideoFrameReady
	{
		add => AddHandler(ref frameSink, value);
		remove => RemoveHandler(ref frameSink, value);
	}

	public event Action? OnConnected
	{
		add => AddHandler(ref connectedHandlers, value);
		remove => RemoveHandler(ref connectedHandlers, value);
	}

	public event Action? OnDisconnected
	{
		add => AddHandler(ref disconnectedHandlers, value);
		remove => RemoveHandler(ref disconnectedHandlers, value);
	}

	public event Action<RtcConnectionState>? OnIceStateChanged
	{
		add => AddHandler(ref iceStateHandlers, value);
		remove => RemoveHandler(ref iceStateHandlers, value);
	}

	public event Action? RemoteControlUnavailable
	{
		add => AddHandler(ref unavailableHandlers, value);
		remove => RemoveHandler(ref unavailableHandlers, value);
	}

	public event Action<int>? OnDataSent
	{
		add => AddHandler(ref dataSentHandlers, value);
		remove => RemoveHandler(ref dataSentHandlers, value);
	}

	public event Action<int>? OnDataReceived
	{
		add => AddHandler(ref dataReceivedHandlers, value);
		remove => RemoveHandler(ref dataReceivedHandlers, value);
	}

	public event Action<int>? OnVideoBytesReceived
	{
		add => AddHandler(ref onBytesReceived, value);
		remove => RemoveHandler(ref onBytesReceived, value);
	}

	/// <summary>
	/// Combines the new delegate with a snapshot of the field and swaps it in only if the field
	/// still holds that snapshot. If another thread changed it in between, the loop retries with
	/// the newer value so no subscription is lost.
	/// </summary>
	private static void AddHandler<T>(ref T? handlers, T? value) where T : Delegate
	{
		T? current = handlers;
		T? seen;
		do
		{
			seen = current;
			current = Interlocked.CompareExchange(ref handlers, (T?)Delegate.Combine(seen, value), seen);
		}
		while (!ReferenceEquals(current, seen));
	}

	/// <summary>
	/// Works like AddHandler but with Delegate.Remove; removing a handler that was never added
	/// leaves the field as it was.
	/// </summary>
	private static void RemoveHandler<T>(ref T? handlers, T? value) where T : Delegate
	{
		T? current = handlers;
		T? seen;
		do
		{
			seen = current;
			current = Interlocked.CompareExchange(ref handlers, (T?)Delegate.Remove(seen, value), seen);
		}
		while (!ReferenceEquals(current, seen));
	}

	internal Func<Task<List<RtcIceServer>>>? IceServerFetcher
	{
		get => iceServerFetcher;
		set => iceServerFetcher = value;
	}

	internal Action<string>? HostNoticeSink
	{
		get => hostNoticeSink;
		set => hostNoticeSink = value;
	}

	private void SendTransportFeedback(RTCPeerConnection pc, SampleRecorder recorder)
	{
		try
		{
			// The report is tied to the connection it was started for; if peerConnection has since
			// been replaced or the service is disposed, it is dropped.
			if (disposed || !ReferenceEquals(pc, peerConnection)) return;

			var control = controlChannel;
			if (control is not { IsOpen: true }) return;

			var video = pc.VideoStream;
			// The sender SSRC comes from the remote track and the media SSRC from the local track;
			// either is 0 when the stream or track is absent.
			uint senderSsrc = video?.RemoteTrack?.Ssrc ?? 0;
			uint mediaSsrc = video?.LocalTrack?.Ssrc ?? 0;

			var payload = recorder.TakeReport(mediaSsrc, senderSsrc);
			// A null report from the recorder means there is nothing to send this time.
			if (payload == null) return;

			// The send is not awaited. Only exceptions thrown synchronously reach the catch below,
			// which logs them at trace level.
			_ = control.SendControlAsync(
				ControlMessageKind.TransportFeedback,
				new TransportFeedbackDto { Twcc = Convert.ToBase64String(payload) });
		}
		catch (Exception ex)
		{
			logger.LogTrace(ex, "[host {Host}] Transport feedback not sent", hostId);
		}
	}

	private void SendLatencyProbe(RTCPeerConnection pc)
	{
		try
		{
			if (disposed || !ReferenceEquals(pc, peerConnection)) return;

			var control = controlChannel;
			if (control is not { IsOpen: true }) return;

			// The tracker gets the current time and the control channel's SendQueue.Item1 and
			// decides whether a probe may start; when it declines, nothing is sent.
			if (!latencyTracker.TryBeginProbe(ElapsedMs(), control.SendQueue.Item1, out var probeId)) return;

			_ = control.SendControlAsync(
				ControlMessageKind.LatencyProbe,
				new LatencyProbeDto { Id = probeId });
		}
		catch (Exception ex)
		{
			logger.LogTrace(ex, "[host {Host}] Latency probe not sent", hostId);
		}
	}

	/// <summary>
	/// Ignores every control message except latency echoes. Each echo is matched to its probe by
	/// Id, and a summary is logged only when the tracker says it is time to report.
	/// </summary>
	private void HandleLatencyEcho(ControlEnvelope envelope)
	{
		if (envelope.Kind != ControlMessageKind.LatencyProbeEcho) return;
		if (string.IsNullOrEmpty(envelope.PayloadJson)) return;

		LatencyProbeDto? echo;
		try
		{
			// Malformed JSON is logged at trace level and the echo is dropped, so a bad message
			// cannot stop the control-channel handler.
			echo = JsonSerializer.Deserialize<LatencyProbeDto>(envelope.PayloadJson, ControlChannel.PayloadJson);
		}
		catch (Exception ex)
		{
			logger.LogTrace(ex, "[host {Host}] Malformed latency echo", hostId);
			return;
		}
		if (echo == null) return;

		// Ids the tracker does not accept, such as unknown or already-completed probes, end
		// processing here.
		if (!latencyTracker.TryCompleteProbe(echo.Id, ElapsedMs())) return;

		if (!latencyTracker.ShouldReport(out var ms)) return;

		diagnosticLog.Log($"round trip: {FormatHelper.Format(ms, "F1")}ms to the host over the control channel "
			+ $"(best {FormatHelper.Format(latencyTracker.GetMinRtt(), "F1")}ms, "
			+ $"worst {FormatHelper.Format(latencyTracker.GetMaxRtt(), "F1")}ms, {latencyTracker.GetReplyCount()} sample(s), "
			+ $"{latencyTracker.GetUnansweredCount()} unanswered)");
	}

	/// <summary>
	/// Resizes the reorder buffer's window to fit the measured jitter and logs the change only when
	/// the buffer reports that its window moved.
	/// </summary>
	private void AdjustReceiveWindow()
	{
		ReorderBuffer<FramePacket>? buffer = jitter;
		if (buffer == null) return;

		double measured;
		// The estimator is read under windowLock.
		lock (windowLock)
		{
			measured = jitterEstimator.EstimateMs();
		}

		// The old window is captured before the adjustment so the log can show both values.
		int before = buffer.Window;
		if (!buffer.TryAdjustWindow(measured)) return;

		logger.LogDebug("[host {Host}] Receive window {Before} ms → {After} ms (measured jitter {Jitter:F1} ms)",
			hostId, before, buffer.Window, measured);
		diagnosticLog.Log($"receive window {before}ms → {buffer.Window}ms (jitter {FormatHelper.Format(measured, "F1")}ms)");
	}

	private void OnRtpPacket(RTPPacket rtp)
	{
		var payload = rtp.Payload;
		// Packets with no payload are dropped before the lock is taken.
		if (payload == null || payload.Length == 0) return;
		lock (jitterLock)
		{
			// Checked inside the lock so that no packet is inserted after the buffer is cleared or
			// the service is disposed.
			if (jitter == null || disposed) return;
			diagnosticLog.NotePacket();
			// releasedFrames is a scratch list reused for every packet; clearing it first means
			// only the frames released by this insert get delivered.
			releasedFrames.Clear();
			// The resync flag is copied from the tuning defaults on every packet, so a change to
			// that setting applies from the next packet on.
			jitter.ResyncEnabled = TuningDefaults.ReorderResyncEnabled;
			// The buffer is keyed by RTP sequence number and stamped with the arrival tick; the
			// marker bit is passed as a boolean along with the RTP timestamp.
			jitter.Insert(rtp.Header.SequenceNumber,
				new FramePacket(payload, rtp.Header.MarkerBit == 1, rtp.Header.Timestamp, false),
				Environment.TickCount64,
				releasedFrames);
			// Delivery runs while jitterLock is still held, so released frames are handed on in
			// order and never overlap with another packet's insertion.
			DeliverReleased();
		}
	}
}
