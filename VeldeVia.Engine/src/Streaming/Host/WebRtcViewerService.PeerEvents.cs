/*
 * Reacts to WebRTC peer events and runs the watchdogs that decide when a viewer connection needs
 * recovery. PeerContext holds one peer's callbacks, and most of them drop events unless their
 * Connection is still Owner.peerConnection, so a replaced peer's late events cannot disturb its
 * successor. The watchdogs share state with those callbacks through Owner fields. For example,
 * OnVideoRtpReceived writes videoBytesReceived, lastVideoTicks and mediaFlowing, and
 * MediaStallWatchdog reads them. ConnectStallReporter forces transport recovery for an attempt
 * that the prober reports as stuck. MediaStallWatchdog and DataChannelWatchdog stop once the owner
 * is disposed, their peer is replaced or their generation counter has moved on.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using AgentPipeClient;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;

namespace Streaming.Host;

internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
{
	private sealed partial class ConnectStallReporter
	{
		/// <summary>
		/// Passed to the prober as the ReportProgress callback. The seconds figure uses integer
		/// division, so 17500 ms logs as 17.
		/// </summary>
		internal void LogConnectStall(int elapsedMs, int graceMs)
		{
			LoggerExtensions.LogInformation(Host.logger, "[host {Host}] Peer stuck at {Sec}s on attempt {Attempt} with ICE already connected, so the stall is the DTLS handshake — waiting a further {Grace}ms to clear DTLS's 15s retransmit before rebuilding", Host.hostId, elapsedMs / 1000, Host.offerGeneration, graceMs);
			Host.diagnosticLog.Append($"connect watchdog: dtls stall on attempt {Host.offerGeneration} — extending {elapsedMs}ms by {graceMs}ms rather than rebuilding before DTLS retransmits");
		}

		/// <summary>
		/// Awaits the prober for this attempt, then logs what it can about the stall and calls
		/// RecoverTransport. Any exception is logged at debug level and not rethrown, so a failed
		/// check never escapes the fire-and-forget task.
		/// </summary>
		internal async Task RunAsync()
		{
			try
			{
				// Each ?? assignment creates a delegate once and caches it, so later runs reuse
				// the same instances. Task.Delay is passed as the wait function.
				ConnectAttemptResult result = await AsyncProber.ProbeAsync(generation, VideoCheck ?? (VideoCheck = ShouldKeepPeer), RecoveryCheck ?? (RecoveryCheck = IsDtlsStuck), ReportProgress ?? (ReportProgress = LogConnectStall), Task.Delay);
				// A default outcome ends the run with no logging and no recovery.
				if (result.Outcome == default)
				{
					return;
				}
				// WaitedMs comes from the prober and feeds the stall description and every seconds
				// figure below.
				int elapsedMs = result.WaitedMs;
				string stall = Host.transportMonitor.DescribeStall(Peer.connectionState.ToString(), Peer.iceConnectionState.ToString(), elapsedMs);
				MediaPathMonitor window = Host.sampleWindow;
				// sampleWindow describes the live peer, so its report is used only while this Peer
				// is still Owner's peerConnection. Otherwise a fixed placeholder is logged
				// instead.
				string wire = ((window != null && Peer == Host.peerConnection) ? window.BuildReport() : "wire: not counted");
				LoggerExtensions.LogWarning(Host.logger, "[host {Host}] Peer still {State} after {Sec}s on attempt {Attempt} (never reached 'connected') — forcing transport recovery now instead of waiting for the ~20s ICE timeout. {Stall} {Wire}", Host.hostId, Peer.connectionState, elapsedMs / 1000, Host.offerGeneration, stall, wire);
				MediaPathMonitor traceWindow = Host.sampleWindow;
				if (traceWindow != null && Peer == Host.peerConnection)
				{
					LoggerExtensions.LogWarning(Host.logger, "[host {Host}] {Trace}", Host.hostId, traceWindow.FormatStatistics("watchdog"));
				}
				Host.diagnosticLog.Append($"{stall} {wire}");
				Host.diagnosticLog.Append($"connect watchdog: stuck in {Peer.connectionState} for {elapsedMs / 1000}s on attempt {Host.offerGeneration} — forcing early recovery");
				// Recovery runs after both diagnostic log lines have been appended, so the log
				// records the cause before the rebuild starts.
				Host.RecoverTransport(false, false, null, null);
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogDebug(Host.logger, ex, "Connect watchdog check failed");
			}
		}
	}

	/// <summary>
	/// Checks once a second whether video is arriving on a peer. StreamTierSelector classifies each
	/// tick, and frameStalled acts as a latch: a stall is reported once, and reporting re-arms only
	/// after video has arrived again.
	/// </summary>
	private sealed class MediaStallWatchdog
	{
		public WebRtcViewerService Owner;

		/// <summary>
		/// Compared with Owner.mediaRetries on every tick. Any change stops this watchdog.
		/// </summary>
		public int Generation;

		public RTCPeerConnection Connection;

		/// <summary>
		/// Tick count used as the start for the age and for the seconds shown in messages.
		/// </summary>
		public long StartedAt;

		/// <summary>
		/// Start tick for GraceWindow.IsHolding, kept separate from StartedAt.
		/// </summary>
		public long BaselineTicks;

		/// <summary>
		/// Ensures the warm-up notice is logged at most once per watchdog.
		/// </summary>
		public bool WarnedNoVideo;

		internal async Task Run()
		{
			try
			{
				while (!Owner.disposed && Connection == Owner.peerConnection)
				{
					await Task.Delay(1000);
					// Checked again after the delay, because disposal or a retry can happen during
					// the wait.
					if (Owner.disposed || Generation != Volatile.Read(ref Owner.mediaRetries))
					{
						return;
					}
					// videoBytesReceived holds the running total of video payload
					// bytes; OnVideoRtpReceived adds to it, and zero means no video has arrived on
					// this session yet.
					long receivedBytes = Interlocked.Read(ref Owner.videoBytesReceived);
					// The last argument is the time since the last video packet, because
					// lastVideoTicks is stamped on every received video packet.
					ChannelState state = StreamTierSelector.SelectTier(Connection == Owner.peerConnection, Connection.connectionState == RTCPeerConnectionState.connected, receivedBytes, Environment.TickCount64 - StartedAt, Environment.TickCount64 - Volatile.Read(ref Owner.lastVideoTicks));
					// Value0 clears the latch only when bytes have actually arrived. A healthy
					// tick with zero bytes leaves an earlier stall report standing.
					if (state == ChannelState.Value0)
					{
						if (receivedBytes > 0)
						{
							Owner.frameStalled = false;
						}
					}
					else if (!Owner.frameStalled)
					{
						// While the grace window holds, a Value1 tick only logs one notice and
						// leaves frameStalled unset. A later tick can therefore still escalate
						// once the window ends.
						if (state == ChannelState.Value1 && GraceWindow.IsHolding(Environment.TickCount64 - BaselineTicks))
						{
							if (!WarnedNoVideo)
							{
								WarnedNoVideo = true;
								LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] ICE connected {Sec} s ago and no video yet - the host's capture may still be warming up, so the path-MTU diagnosis waits until {Hold} s after the offer", Owner.hostId, (Environment.TickCount64 - StartedAt) / 1000, 12);
							}
						}
						else
						{
							// Setting the latch here means each branch below logs once per stall,
							// not once per second.
							Owner.frameStalled = true;
							// mediaFlowing is set by OnVideoRtpReceived. If it is true, this
							// session has had video before, so the case is logged as a reconnect
							// warning, not the path-MTU error.
							if (state == ChannelState.Value1 && Owner.mediaFlowing)
							{
								LoggerExtensions.LogWarning(Owner.logger, "[host {Host}] ICE re-connected {Sec} s ago and no video has arrived on this connection, although this session received video before the reconnect. The host may still be recovering; if it persists, a VPN or tunnel that came up since could be dropping the larger packets.", Owner.hostId, (Environment.TickCount64 - StartedAt) / 1000);
								Owner.diagnosticLog.Append($"ICE re-connected, 0 video bytes after {(Environment.TickCount64 - StartedAt) / 1000}s " + "on this connection (the session had video before it; not the path-MTU verdict, 3.5.37)");
							}
							else if (state == ChannelState.Value1)
							{
								LoggerExtensions.LogError(Owner.logger, "[host {Host}] ICE is CONNECTED but not one video byte has arrived in {Sec} s. This is the path-MTU signature, not a host problem: something between the two machines (usually a VPN or tunnel) is dropping the only packets on this connection large enough to exceed its MTU. Data channels and remote input will appear to work. Check for a VPN on either end.", Owner.hostId, (Environment.TickCount64 - StartedAt) / 1000);
								Owner.diagnosticLog.Append($"ICE connected, 0 video bytes after {(Environment.TickCount64 - StartedAt) / 1000}s — path MTU suspected");
							}
							else
							{
								// Reached for any state other than Value0 and Value1. The bytes
								// received so far are included in the message.
								LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] No video for {Sec} s on a connected peer ({Bytes} bytes received earlier). Normal if the host's screen is still - it sends nothing for up to two minutes then; otherwise the host has stopped producing, or the path has stopped carrying (3.6.3)", Owner.hostId, 30, receivedBytes);
								Owner.diagnosticLog.Append($"no video for {30}s on a connected peer " + "(normal on a still host screen, up to 120 s)");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the loop, logged only at trace level.
				LoggerExtensions.LogTrace(Owner.logger, ex, "Media-stall watchdog ended");
			}
		}
	}

	/// <summary>
	/// Works in two phases. The first loop polls every 500 ms until RecoveryPolicy says the grace
	/// period is over or waiting should stop. The second loop re-evaluates every 15 s and acts on
	/// RecoveryPolicy.Decide: it marks recovery, gives up, or rebuilds the transport.
	/// </summary>
	private sealed class DataChannelWatchdog
	{
		public RTCPeerConnection Connection;

		public WebRtcViewerService Owner;

		public int Generation;

		internal async Task Run()
		{
			long startedAt = Environment.TickCount64;
			bool warnedClosed = false;
			try
			{
				while (true)
				{
					long elapsed = Environment.TickCount64 - startedAt;
					RTCSctpTransport sctp = Connection.sctp;
					// A null sctp counts as an association that is not up.
					bool associationUp = sctp != null && sctp.state == RTCSctpTransportState.Connected;
					int delay = TuningDefaults.DataChannelSctpGraceMs;
					if (RecoveryPolicy.IsGraceOver(elapsed, associationUp, delay))
					{
						break;
					}
					// warnedClosed limits this notice to one, the first time elapsed reaches 10000
					// ms.
					if (elapsed >= 10000 && !warnedClosed)
					{
						warnedClosed = true;
						LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] data channels not open {Ms} ms after connecting, but the SCTP association is up - waiting up to {Grace} s before rebuilding (3.8.4)", Owner.hostId, elapsed, delay / 1000);
						Owner.diagnosticLog.Append($"data channels: not open {elapsed}ms after connecting with the association up - " + $"waiting up to {delay / 1000}s (3.8.4)");
					}
					// Returning here skips the second phase entirely. Generation is tied to
					// candidateSequence, so a new negotiation retires this watchdog.
					if (Owner.disposed || Connection != Owner.peerConnection || Generation != Volatile.Read(ref Owner.candidateSequence))
					{
						return;
					}
					RTCDataChannel input = Owner.dataChannel;
					bool inputOpen = input != null && input.readyState == RTCDataChannelState.open;
					// A null controlChannel counts as not open, because null == true is false.
					bool bothOpen = inputOpen && Owner.controlChannel?.IsOpen == true;
					RTCSctpTransport sctp2 = Connection.sctp;
					bool associationClosed = sctp2 != null && sctp2.state == RTCSctpTransportState.Closed;
					if (RecoveryPolicy.ShouldStopWaiting(bothOpen, bothOpen, associationClosed, elapsed))
					{
						// The warning is logged only when the loop stops without both channels
						// open.
						if (!bothOpen)
						{
							LoggerExtensions.LogWarning(Owner.logger, "[host {Host}] The SCTP association is closed {Ms} ms after connecting, so the data channels can never open on this peer - acting now rather than at {Grace} s", Owner.hostId, elapsed, 10);
						}
						break;
					}
					await Task.Delay(500);
				}
				// Uses the same three exit conditions as the first loop, re-checked before every
				// decision.
				while (!Owner.disposed && Connection == Owner.peerConnection && Generation == Volatile.Read(ref Owner.candidateSequence))
				{
					RTCDataChannelState? inputState = Owner.dataChannel?.readyState;
					bool inputOpen = inputState.GetValueOrDefault() == RTCDataChannelState.open;
					bool controlOpen = Owner.controlChannel?.IsOpen ?? false;
					// The numeric limits 2, 3 and 6 are passed to the policy as literals, so
					// changing them here changes when it rebuilds or gives up.
					ProbeKind decision = RecoveryPolicy.Decide(Connection == Owner.peerConnection, Connection.connectionState == RTCPeerConnectionState.connected, inputOpen, controlOpen, Owner.restartFailures, 2, Owner.closing, Owner.restartCount, 3, 6);
					if (decision != ProbeKind.Value0)
					{
						// Only Value1 counts as recovered. Any other non-Value0 decision is
						// recorded as not recovered.
						bool recovered = decision == ProbeKind.Value1;
						Owner.diagnosticLog.RecordDataChannels(recovered);
						// firstPacket holds the last reported result, so LogDataChannelState runs
						// only when that result flips.
						if (recovered != Owner.firstPacket)
						{
							Owner.LogDataChannelState(recovered, inputState, controlOpen);
						}
						Owner.firstPacket = recovered;
					}
					switch (decision)
					{
					case ProbeKind.Value1:
						// closing stays true after the first recovery and raises the rebuild limit
						// shown in the Value2 log from 2 to 3. Clearing dtlsReady lets a later
						// give-up notify again.
						Owner.closing = true;
						Owner.restartFailures = 0;
						Owner.dtlsReady = false;
						break;
					case ProbeKind.Value3:
						// dtlsReady latches the give-up, so the unavailable handlers and the error
						// fire once until a recovery clears it.
						if (!Owner.dtlsReady)
						{
							Owner.dtlsReady = true;
							try
							{
								Owner.unavailableHandlers?.Invoke();
							}
							catch (Exception ex2)
							{
								LoggerExtensions.LogDebug(Owner.logger, ex2, "RemoteControlUnavailable handler threw");
							}
							LoggerExtensions.LogError(Owner.logger, "[host {Host}] Data channels STILL not open after {Count} rebuild(s) (input={Input}, control={Control}, everOpen={Ever}) — giving up on repair. Video continues, but remote control, clipboard and quality feedback will not work on this connection unless it recovers on its own.", Owner.hostId, Owner.restartCount, inputState, controlOpen ? "open" : "not open", Owner.closing);
							Owner.diagnosticLog.Append($"data channels dead after {Owner.restartCount} rebuild(s) — giving up on repair");
						}
						break;
					case ProbeKind.Value2:
						// The counters are raised before logging, so the first rebuild of an
						// outage logs as attempt 1 of 2, or 1 of 3 once closing is set.
						Owner.restartCount++;
						Owner.restartFailures++;
						Owner.diagnosticLog.CountRebuild();
						LoggerExtensions.LogError(Owner.logger, "[host {Host}] Data channels are not open (input={Input}, control={Control}, everOpen={Ever}) — remote control is dead on this connection. Rebuilding the transport (attempt {Attempt} of {Max} for this outage, {Total} this connection).", Owner.hostId, inputState, controlOpen ? "open" : "not open", Owner.closing, Owner.restartFailures, Owner.closing ? 3 : 2, Owner.restartCount);
						Owner.diagnosticLog.Append($"data channels down — rebuilding transport (attempt {Owner.restartFailures})");
						// While iceRestarting is set, only the peer is rebuilt. Otherwise full
						// transport recovery runs.
						if (Owner.iceRestarting)
						{
							Owner.RebuildPeerOnly("data channels not open");
						}
						else
						{
							Owner.RecoverTransport(false, false, null, null);
						}
						break;
					}
					// The 15 s wait runs after every decision, including Value0.
					await Task.Delay(15000);
				}
			}
			catch (Exception ex)
			{
				LoggerExtensions.LogDebug(Owner.logger, ex, "Data-channel watchdog check failed");
			}
		}
	}

	/// <summary>
	/// Holds one RTCPeerConnection together with the helpers its event callbacks need. Fields are
	/// set before the handlers are attached.
	/// </summary>
	private sealed class PeerContext
	{
		public RTCPeerConnection Connection;

		public WebRtcViewerService Owner;

		/// <summary>
		/// Used for any peer that is no longer current, and for the current peer when
		/// Owner.routeState is null.
		/// </summary>
		public CandidateFilter DefaultCandidateFilter;

		public CandidateTally CandidateLog;

		/// <summary>
		/// Passed to LogGatheringOutcome to judge whether gathering produced what was expected.
		/// </summary>
		public bool GatheringStarted;

		public MediaPathMonitor StallTrace;

		public ConnectTimer PeerTimer;

		/// <summary>
		/// Given to SipLogCapture.FlushDropNotice on connected, failed and closed.
		/// </summary>
		public long ConnectedAt;

		/// <summary>
		/// Only when this is above zero do incoming video packets get checked for repair.
		/// </summary>
		public int RelayPacketCount;

		/// <summary>
		/// Receives non-repair video sequence numbers and is handed to SendTransportFeedback on
		/// each recovery tick.
		/// </summary>
		public SampleRecorder LossTracker;

		public ControlChannel Control2;

		internal void OnIceCandidate(RTCIceCandidate candidate)
		{
			// The cast to object makes this a plain reference check that no overloaded operator
			// can change.
			if ((object)candidate == null)
			{
				return;
			}
			CandidateFilter filter = ((Connection != Owner.peerConnection) ? DefaultCandidateFilter : (Owner.routeState ?? DefaultCandidateFilter));
			bool allowed = filter.Allows(candidate.candidate);
			// Every candidate is tallied, allowed or not. Only allowed candidates are queued for
			// signalling.
			CandidateLog.RecordCandidate(candidate.candidate, allowed);
			if (allowed)
			{
				Owner.QueueCandidateAsync(new IceCandidateDto
				{
					Candidate = candidate.candidate,
					SdpMid = candidate.sdpMid,
					SdpMLineIndex = candidate.sdpMLineIndex
				});
			}
		}

		internal void OnIceGatheringState(RTCIceGatheringState state)
		{
			if (Connection != Owner.peerConnection)
			{
				return;
			}
			if (state == RTCIceGatheringState.complete)
			{
				Owner.transportMonitor.MarkGatheringComplete();
				// A Missing outcome also raises HostNoticeSink, beyond the tally's own logging.
				if (CandidateLog.LogGatheringOutcome(GatheringStarted, "host " + Owner.hostId, Owner.logger, Owner.diagnosticLog) == IceGatherOutcome.Missing)
				{
					Owner.HostNoticeSink?.Invoke("host " + Owner.hostId);
				}
			}
			LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] ICE gathering: {State}", Owner.hostId, state);
			Owner.diagnosticLog.Append($"ice gathering: {state}");
		}

		internal void OnIceConnectionState(RTCIceConnectionState state)
		{
			if (Connection != Owner.peerConnection)
			{
				return;
			}
			if (state == RTCIceConnectionState.connected)
			{
				Owner.transportMonitor.MarkIceConnected();
				PathInfo path = PathProber.Describe(Connection);
				Owner.transportMonitor.RecordPair(path.Local(), path.Remote(), path.Kind().ToString());
				// If ICE has connected but the peer has not, the wait is presumably on DTLS.
				// StallTrace starts timing it, and OnPeerConnectionState detaches it on connected.
				if (Connection.connectionState != RTCPeerConnectionState.connected)
				{
					StallTrace.BeginDtlsAttach(Connection);
				}
				Owner.OnConnectionStateChanged(Connection);
			}
			LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] ICE connection: {State}", Owner.hostId, state);
			Owner.diagnosticLog.Append($"ice connection: {state}");
		}

		internal void OnIceCandidateError(RTCIceCandidate candidate, string error)
		{
			if (Connection == Owner.peerConnection)
			{
				// error?.ToString() lets a null error string be recorded without throwing.
				CandidateLog.RecordError(error?.ToString());
				LoggerExtensions.LogWarning(Owner.logger, "[host {Host}] ICE candidate error on {Candidate}: {Error}", Owner.hostId, string.IsNullOrEmpty(candidate?.candidate) ? "(no candidate)" : candidate.candidate, error);
				Owner.diagnosticLog.Append("ice candidate error: " + error);
			}
		}

		internal void OnPeerConnectionState(RTCPeerConnectionState state)
		{
			if (Connection != Owner.peerConnection)
			{
				return;
			}
			LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] Viewer connection state: {State}", Owner.hostId, state);
			// Listeners are told about every state, including ones the switch below ignores.
			Owner.iceStateHandlers?.Invoke(MapConnectionState(state));
			switch (state)
			{
			case RTCPeerConnectionState.connecting:
				Owner.StartNegotiation(Connection);
				return;
			case RTCPeerConnectionState.connected:
			{
				// On connected, the timer and the DTLS trace stop, and the per-attempt counters
				// (iceRestartCount, offerGeneration) return to zero so the next outage starts
				// fresh.
				PeerTimer?.Stop();
				SipLogCapture.FlushDropNotice(ConnectedAt);
				StallTrace.Detach();
				LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] {Trace}", Owner.hostId, StallTrace.FormatStatistics("connected"));
				Owner.localDescSet = true;
				Owner.iceRestartCount = 0;
				Owner.iceGatheringDone = false;
				// Finish may return null, in which case neither the phase summary nor the
				// relay-only note is logged.
				string text = Owner.transportMonitor.Finish();
				if (text != null)
				{
					LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] {Phases}", Owner.hostId, text);
					Owner.diagnosticLog.Append(text);
					if (Owner.relayOnly)
					{
						PathInfo path = PathProber.Describe(Connection);
						LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] Relay-only peer CONNECTED after the DTLS stall on the direct pair - DTLS completed (pair kind={Kind} local={Local} remote={Remote}). {Phases}", Owner.hostId, path.Kind(), path.Local(), path.Remote(), text);
						Owner.diagnosticLog.Append("dtls stall fallback: relay-only peer connected");
					}
				}
				Owner.offerGeneration = 0;
				Owner.connectedHandlers?.Invoke();
				// Route-change checks and recovery monitoring are started only after the connected
				// handlers have run.
				Owner.ScheduleRouteChangeCheck(Connection);
				Owner.BeginRecovery(Connection);
				return;
			}
			case RTCPeerConnectionState.failed:
				SipLogCapture.FlushDropNotice(ConnectedAt);
				LoggerExtensions.LogInformation(Owner.logger, "Viewer connection lost ({State}) — firing OnDisconnected", state);
				Owner.disconnectedHandlers?.Invoke();
				// Clearing iceGatheringDone makes the next attempt use the direct path. This
				// happens only when FallbackPolicy approves the revert.
				if (Owner.iceGatheringDone && FallbackPolicy.ShouldRevertToDirect(Owner.relayOnly, Owner.localDescSet))
				{
					Owner.iceGatheringDone = false;
					LoggerExtensions.LogWarning(Owner.logger, "[host {Host}] The relay-only peer failed before connecting - the next attempt goes back to the direct path", Owner.hostId);
					Owner.diagnosticLog.Append("dtls stall fallback: relay-only peer FAILED, next attempt direct");
				}
				// A peer restarted recently is left alone, which avoids stacking a second recovery
				// on one already in flight.
				if (!Owner.IsPeerRecentlyRestarted(Connection))
				{
					Owner.RecoverTransport(false, false, null, Connection);
				}
				return;
			case RTCPeerConnectionState.disconnected:
				LoggerExtensions.LogInformation(Owner.logger, "Viewer connection lost ({State}) — firing OnDisconnected", state);
				Owner.disconnectedHandlers?.Invoke();
				if (!Owner.IsPeerRecentlyRestarted(Connection))
				{
					// A disconnect schedules an ICE check instead of recovering at once, since ICE
					// may come back by itself.
					Owner.ScheduleIceCheck(Connection);
				}
				return;
			case RTCPeerConnectionState.closed:
				SipLogCapture.FlushDropNotice(ConnectedAt);
				LoggerExtensions.LogInformation(Owner.logger, "Viewer connection lost ({State}) — firing OnDisconnected", state);
				Owner.disconnectedHandlers?.Invoke();
				if (!Owner.IsPeerRecentlyRestarted(Connection))
				{
					// The grace period in the message is the literal 4. The actual delay is
					// whatever ScheduleIceCheck applies.
					LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] The live peer closed without us closing it - recovering in {Grace}s unless the session is ended first", Owner.hostId, 4);
					Owner.ScheduleIceCheck(Connection);
				}
				return;
			}
		}

		internal void OnVideoRtpReceived(IPEndPoint remote, SDPMediaTypesEnum media, RTPPacket packet)
		{
			if (media != SDPMediaTypesEnum.video || Connection != Owner.peerConnection)
			{
				return;
			}
			// Repair packets skip loss tracking, sequence updates and jitter. They still add bytes
			// and refresh lastVideoTicks, so they keep MediaStallWatchdog satisfied.
			bool isRepair = RelayPacketCount > 0 && Owner.IsRepairWorthwhile(packet.Header.SequenceNumber);
			if (!isRepair)
			{
				LossTracker.Record(packet.Header.SequenceNumber);
				Owner.UpdateHighestSequence(packet.Header.SequenceNumber);
			}
			// A null payload adds 0.
			Interlocked.Add(ref Owner.videoBytesReceived, packet.Payload?.Length ?? 0);
			Volatile.Write(ref Owner.lastVideoTicks, Environment.TickCount64);
			Owner.mediaFlowing = true;
			if (!isRepair)
			{
				// jitterEstimator is updated under windowLock, the lock this class uses around it.
				lock (Owner.windowLock)
				{
					Owner.jitterEstimator.AddSample(packet.Header.Timestamp, Environment.TickCount64);
				}
			}
		}

		/// <summary>
		/// Timer callback with no current-peer check. It sends transport feedback built from
		/// LossTracker, then a latency probe.
		/// </summary>
		internal void OnRecoveryTimer(object state)
		{
			Owner.SendTransportFeedback(Connection, LossTracker);
			Owner.SendLatencyProbe(Connection);
		}

		internal void OnTimedRtpReceived(IPEndPoint remote, SDPMediaTypesEnum media, RTPPacket packet)
		{
			if (media != SDPMediaTypesEnum.video || Connection != Owner.peerConnection)
			{
				return;
			}
			// Handling time is measured with Stopwatch and recorded whichever path the packet
			// takes.
			long timestamp = Stopwatch.GetTimestamp();
			if (Owner.IsRepairWorthwhile(packet.Header.SequenceNumber))
			{
				Owner.HandleRtpPacket(packet);
			}
			else
			{
				Owner.OnRtpPacket(packet);
			}
			Owner.diagnosticLog.RecordRtpHandling(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds);
		}

		internal void OnStatsTimer(object state)
		{
			Owner.ReleaseExpiredPackets();
			Owner.AdjustReceiveWindow();
		}

		/// <summary>
		/// Tracks sequence numbers of video packets from the current peer. Other media types are
		/// ignored.
		/// </summary>
		internal void OnAudioRtpReceived(IPEndPoint remote, SDPMediaTypesEnum media, RTPPacket packet)
		{
			if (media == SDPMediaTypesEnum.video && Connection == Owner.peerConnection)
			{
				Owner.TrackSequence(packet.Header.SequenceNumber);
			}
		}

		internal void OnDataChannelMessage(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
		{
			// Only the payload length reaches dataReceivedHandlers.
			Owner.dataReceivedHandlers?.Invoke(data.Length);
		}

		internal void OnInputChannelOpen()
		{
			LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] Input channel OPEN", Owner.hostId);
			// Input queued while the channel was down is replayed as soon as it opens.
			Owner.ReplayQueuedInput();
		}

		internal void OnInputChannelClosed()
		{
			LoggerExtensions.LogInformation(Owner.logger, "[host {Host}] Input channel closed", Owner.hostId);
		}

		internal void OnInputChannelError(string error)
		{
			LoggerExtensions.LogWarning(Owner.logger, "[host {Host}] Input channel error: {Error}", Owner.hostId, error);
		}

		internal void OnControlChannelReady()
		{
			// Hands this peer's control channel to the ready handlers.
			Owner.controlReadyHandlers?.Invoke(Control2);
		}
	}
}
