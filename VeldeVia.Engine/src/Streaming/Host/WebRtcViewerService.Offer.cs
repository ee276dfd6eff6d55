/*
 * Builds and rebuilds the viewer's WebRTC peer, sends its offer, applies the host's answer, and
 * holds back this peer's ICE candidates until the offer is out. RebuildPeerAsync tears down the
 * old peer and calls InitializeAsync, which refreshes ICE servers, creates the RTCPeerConnection
 * (relay-only when FallbackPolicy says so), resets per-peer state and wires handlers and data
 * channels. RunOfferLoopAsync then sets the local description, sends the offer and calls
 * RunStartupAsync to flush the candidates that QueueCandidateAsync parked in remoteCandidates.
 * ApplyRemoteAnswer sets the remote description and applies candidates parked in
 * pendingCandidates. The disposed2 flag is the gate between these two candidate paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using IceCandidates;
using Activity;
using AgentPipeClient;
using Diagnostics;
using Codec;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace Streaming.Host;

internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
{
	/// <summary>
	/// Being async void, this method must catch everything itself, since any escaping exception
	/// could not be observed by a caller.
	/// </summary>
	private async void ApplyRemoteAnswer(SessionDescriptionDto answer)
	{
		try
		{
			// RebuildPeerAsync sets peerConnection to null before building the next peer, so an
			// answer arriving during a rebuild is dropped here.
			if (peerConnection == null)
			{
				logger.LogWarning("HandleViewerAnswerReceived: PeerConnection is null, ignoring");
				return;
			}
			answerTicks = Environment.TickCount64;
			transportMonitor.MarkAnswerReceived();
			logger.LogInformation("Setting remote description (answer), SDP length: {Len}", answer.Sdp?.Length ?? 0);
			string sdp = answer.Sdp;
			if (sdp != null)
			{
				// The host's marker decides iceRestarting; the change is logged only when it
				// differs from the current value, and the markers are stripped before SIPSorcery
				// parses the SDP.
				bool flag = SdpAnswerParser.ContainsReplaceMarker(sdp);
				if (flag != iceRestarting)
				{
					logger.LogInformation("[host {Host}] The host {Does} replace its peer when this viewer builds a new one - a stalled connect is retried {How}", hostId, flag ? "does" : "does NOT", flag ? "peer-only, without a signaling recycle" : "with a signaling recycle");
				}
				iceRestarting = flag;
				sdp = SdpAnswerParser.StripReplaceMarkers(sdp);
			}
			// On a relay-only peer, private and link-local candidates are removed from the answer;
			// omitted counts them, e.g. two LAN addresses give omitted = 2.
			if (relayOnly && sdp != null)
			{
				sdp = HostAddressFilter.StripPrivateCandidates(sdp, out var omitted);
				if (omitted > 0)
				{
					logger.LogInformation("[host {Host}] Relay-only peer: left out {Count} host address(es) in the answer that a relay cannot reach (private / link-local)", hostId, omitted);
				}
			}
			SetDescriptionResultEnum result = peerConnection.setRemoteDescription(new RTCSessionDescriptionInit
			{
				type = RTCSdpType.answer,
				sdp = sdp
			});
			// A non-OK result is only logged: remoteDescriptionSet still becomes true and parked
			// candidates are still applied.
			if (result != SetDescriptionResultEnum.OK)
			{
				logger.LogWarning("setRemoteDescription(answer) returned {Result}", result);
			}
			remoteDescriptionSet = true;
			// Candidates that arrived before the answer are applied in arrival order, then the
			// list is cleared.
			if (pendingCandidates.Count > 0)
			{
				logger.LogInformation("Applying {Count} pending ICE candidates", pendingCandidates.Count);
				foreach (IceCandidateDto candidate in pendingCandidates)
				{
					AddRemoteCandidate(candidate);
				}
				pendingCandidates.Clear();
			}
			// Nothing here is awaited; this line only completes the async method.
			await Task.CompletedTask;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error handling received answer");
		}
	}

	public async Task InitializeAsync()
	{
		// PeerContext holds this peer's own objects and callbacks, so each peer's handlers stay
		// bound to its own context.
		PeerContext context = new PeerContext();
		context.Owner = this;
		// Servers are refreshed first, so the configuration below uses current TURN credentials.
		await RunLoopAsync().ConfigureAwait(continueOnCapturedContext: false);
		bool flag = FallbackPolicy.IsRelayOnly(iceGatheringDone, relayAvailable);
		logger.LogInformation("Initializing WebRTC peer connection ({Count} ICE servers)", iceServers.Count);
		if (flag)
		{
			logger.LogInformation("[host {Host}] This peer is RELAY-ONLY (ICE transport policy relay): an earlier peer for this host stalled in DTLS on a direct pair", hostId);
		}
		RTCConfiguration configuration = IceUtilities.ToRtcConfiguration(iceServers);
		if (flag)
		{
			configuration.iceTransportPolicy = RTCIceTransportPolicy.relay;
		}
		// Per-peer flags are reset for the new connection, and offerGeneration rises once per
		// build.
		context.Connection = new RTCPeerConnection(configuration);
		relayOnly = flag;
		localDescSet = false;
		remoteDescriptionSet = false;
		peerConnection = context.Connection;
		nackScheduler.CompleteRestart();
		peerCreatedTicks = Environment.TickCount64;
		negotiationStarted = false;
		offerGeneration++;
		transportMonitor.Start();
		context.ConnectedAt = SipLogCapture.BeginConnectAttempt();
		context.StallTrace = MediaPathMonitor.Create(context.Connection);
		sampleWindow = context.StallTrace;
		context.PeerTimer = new ConnectTimer(context.Connection, logger, hostId);
		// Reopens the candidate gate: from now on, QueueCandidateAsync parks local candidates
		// until RunStartupAsync runs after the offer.
		disposed2 = false;
		lock (remoteCandidates)
		{
			remoteCandidates.Clear();
		}
		// A single receive-only video track with payload type 96 and a 90 kHz clock.
		context.Connection.addTrack(new MediaStreamTrack(new VideoFormat((VideoCodecsEnum)8, 96, 90000), MediaStreamStatusEnum.RecvOnly));
		context.DefaultCandidateFilter = new CandidateFilter(logger, settings.Current.PreferredNetworkAdapter);
		routeState = context.DefaultCandidateFilter;
		context.CandidateLog = new CandidateTally();
		context.GatheringStarted = relayAvailable;
		context.Connection.onicecandidate += context.OnIceCandidate;
		context.Connection.onicegatheringstatechange += context.OnIceGatheringState;
		context.Connection.oniceconnectionstatechange += context.OnIceConnectionState;
		context.Connection.onicecandidateerror += context.OnIceCandidateError;
		context.Connection.onconnectionstatechange += context.OnPeerConnectionState;
		// RelayPacketCount takes the reorder hold time in ms; any value above zero selects the
		// reorder-buffer path below.
		context.RelayPacketCount = settings.Current.VideoReorderBufferMs;
		lastFrameIndex = -1;
		// -1 marks that no frame or sequence number has been seen on this peer yet.
		Volatile.Write(ref highestSequence, -1);
		context.LossTracker = new SampleRecorder();
		feedbackInfo = context.LossTracker;
		lock (windowLock)
		{
			jitterEstimator.Reset();
		}
		latencyTracker.Reset();
		context.Connection.OnRtpPacketReceived += context.OnVideoRtpReceived;
		// This recovery timer first fires after 100 ms, then every 100 ms.
		keepAliveTimer = new Timer(context.OnRecoveryTimer, null, 100, 100);
		// With a hold time, packets go through the ReorderBuffer and FrameAssembler, NACK
		// bookkeeping restarts empty, a 20 ms stats timer runs, and SIPSorcery's own depacketiser
		// is suppressed.
		if (context.RelayPacketCount > 0)
		{
			jitter = new ReorderBuffer<FramePacket>(context.RelayPacketCount, 512);
			jitter.LossDetected += RequestNack;
			jitter.Advanced += GiveUpBurst;
			jitter.GapReset += HandleStreamRebase;
			lock (nackLock)
			{
				retryCounts.Clear();
				nackSentTicks.Clear();
			}
			Interlocked.Exchange(ref lastSendTick, 0L);
			Interlocked.Exchange(ref lastAckTick, 0L);
			ackTimeoutTick = 0L;
			lossCount = 0;
			assembler = new FrameAssembler(TuningDefaults.ai);
			bytesWindow = 0L;
			lastPollCount = 0L;
			lostPackets2 = 0L;
			framesWindow = 0L;
			context.Connection.OnRtpPacketReceived += context.OnTimedRtpReceived;
			jitterTimer = new Timer(context.OnStatsTimer, null, 20, 20);
			SipSorceryVideoSuppressor.TrySuppressVideoDepacketiser(context.Connection, logger);
			logger.LogInformation("[host {Host}] Video reorder buffer enabled ({HoldMs} ms hold)", hostId, context.RelayPacketCount);
		}
		else
		{
			// With no hold time, SIPSorcery assembles the frames and OnRawFrame receives them.
			context.Connection.OnVideoFrameReceived += OnRawFrame;
			context.Connection.OnRtpPacketReceived += context.OnAudioRtpReceived;
			logger.LogInformation("[host {Host}] Video reorder buffer DISABLED — using SIPSorcery frame assembly", hostId);
		}
		// Both ordered data channels are created before any offer, so the offer describes them.
		RTCDataChannel inputChannel = await context.Connection.createDataChannel("input_events", new RTCDataChannelInit
		{
			ordered = true
		}).ConfigureAwait(continueOnCapturedContext: false);
		dataChannel = inputChannel;
		dataChannel.onmessage += context.OnDataChannelMessage;
		dataChannel.onopen += context.OnInputChannelOpen;
		dataChannel.onclose += context.OnInputChannelClosed;
		dataChannel.onerror += context.OnInputChannelError;
		RTCDataChannel controlDataChannel = await context.Connection.createDataChannel("veldevia_control", new RTCDataChannelInit
		{
			ordered = true
		}).ConfigureAwait(continueOnCapturedContext: false);
		context.Control2 = new ControlChannel(controlDataChannel, logger, hostId);
		controlChannel = context.Control2;
		context.Control2.ControlReceived += HandleControlEnvelope;
		context.Control2.ControlReceived += HandleLatencyEcho;
		context.Control2.Opened += context.OnControlChannelReady;
		// Opened-handlers run for every new control channel; ready-handlers run here only if it is
		// already open, and otherwise through its Opened event.
		controlOpenedHandlers?.Invoke(context.Control2);
		if (context.Control2.IsOpen)
		{
			controlReadyHandlers?.Invoke(context.Control2);
		}
		logger.LogInformation("[host {Host}] Peer connection initialized (VP8 recv, input + control channels: {Input}/{Control})", hostId, inputChannel.readyState, controlDataChannel.readyState);
	}

	private async Task RebuildPeerAsync()
	{
		try
		{
			// The field is cleared first, so ApplyRemoteAnswer and RunOfferLoopAsync skip their
			// work while teardown is under way.
			RTCPeerConnection previous = peerConnection;
			peerConnection = null;
			if (selectedPath != null)
			{
				// The chosen path of the old peer is noted to diagnostics before the path state is
				// reset.
				diagnosticLog.Note(selectedPath.Describe());
				selectedPath = null;
				lastPathReason = null;
			}
			lastPathCheckTick = 0L;
			relayDeadline = 0L;
			try
			{
				// Disposal errors are ignored, so teardown can always go on.
				keepAliveTimer?.Dispose();
			}
			catch
			{
			}
			keepAliveTimer = null;
			feedbackInfo = null;
			// The DTLS transport and the local port must be read before the old connection is
			// disposed.
			DtlsSrtpTransport transport = DtlsHandleAccess.GetPendingTransport(previous);
			int localPort = LocalPortProbe.GetLocalPort(previous);
			try
			{
				(previous as IDisposable)?.Dispose();
			}
			catch
			{
			}
			sampleWindow?.Detach();
			// Per the log, this aborts the old peer's unfinished DTLS handshake so it does not
			// hold a thread until SIPSorcery's timeout.
			if (DtlsHandleAccess.TryPrimeRecvStream(transport))
			{
				logger.LogInformation("[host {Host}] Aborted the abandoned DTLS handshake of the replaced peer (it would otherwise hold a thread until SIPSorcery's 20 s timeout)", hostId);
			}
			if (localPort > 0)
			{
				// Holding the old port makes the new peer bind to a different one; when the port
				// cannot be held, the rebuild still goes on.
				bool flag = await LocalPortProbe.ReserveAsync(localPort, 10, 20).ConfigureAwait(continueOnCapturedContext: false);
				logger.Log(flag ? LogLevel.Debug : LogLevel.Information, "[host {Host}] Local port {Port} of the replaced peer {Held}", hostId, localPort, flag ? "held for the TURN allocation's lifetime, so the new peer binds elsewhere" : "could not be held (still bound); the new peer may reuse it");
			}
			try
			{
				// A failed build is logged; if it fails before the new connection is stored,
				// peerConnection stays null.
				await InitializeAsync().ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Peer connection rebuild failed");
			}
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error rebuilding peer connection");
		}
	}

	private async Task RunOfferLoopAsync()
	{
		try
		{
			// A local copy keeps this offer tied to one connection even if a rebuild swaps the
			// field meanwhile.
			RTCPeerConnection connection = peerConnection;
			if (connection == null)
			{
				return;
			}
			RTCSessionDescriptionInit offer = connection.createOffer(null);
			await connection.setLocalDescription(offer).ConfigureAwait(continueOnCapturedContext: false);
			offerSentTicks = Environment.TickCount64;
			logger.LogInformation("[host {Host}] Sending offer, SDP length: {Len}", hostId, offer.sdp?.Length ?? 0);
			StartPeerTask(connection, offerSentTicks);
			// Only the sent copy gets the extra RTCP feedback lines, and the local description
			// stays as created; a null SDP is sent as an empty string.
			await signaling.SendOfferAsync(new SessionDescriptionDto
			{
				Type = "offer",
				Sdp = SdpFeedbackMunger.AddRtcpFeedback(offer.sdp ?? string.Empty, null)
			}).ConfigureAwait(continueOnCapturedContext: false);
			// Only once the offer is out are the held local candidates released.
			await RunStartupAsync().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error creating/sending offer");
		}
	}

	private async Task RunStartupAsync()
	{
		try
		{
			// The gate closes before the flush, so later candidates go straight out while the held
			// ones are taken below.
			disposed2 = true;
			// The unlocked count is a cheap early exit; the count is checked again under the lock
			// before the list is copied and cleared.
			if (remoteCandidates.Count == 0)
			{
				return;
			}
			List<IceCandidateDto> list;
			lock (remoteCandidates)
			{
				if (remoteCandidates.Count == 0)
				{
					return;
				}
				list = new List<IceCandidateDto>(remoteCandidates);
				remoteCandidates.Clear();
			}
			logger.LogInformation("Releasing {Count} ICE candidate(s) held until the offer was sent — before 3.2.9 these were sent early and dropped by the hub, costing a 9 s watchdog cycle each time ICE then failed", list.Count);
			// Candidates are sent one by one in queued order, outside the lock, because a lock
			// body cannot await.
			foreach (IceCandidateDto item in list)
			{
				await ApplyCandidateAsync(item).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error flushing buffered ICE candidates");
		}
	}

	/// <summary>Any "turn:" or "turns:" URL makes a server a relay.</summary>
	private static bool HasTurnUrl(RtcIceServer server) =>
		server.Urls.Any(url => url.StartsWith("turn", StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Fetches the ICE servers again before a new peer is built, since TURN credentials expire;
	/// on failure or an empty answer the servers in hand stay.
	/// </summary>
	private async Task RunLoopAsync()
	{
		var fetch = iceServerFetcher;
		if (fetch == null)
			return;
		try
		{
			var fresh = await fetch().ConfigureAwait(false);
			// An empty list from the fetcher keeps the current servers, so a peer is never built
			// with none.
			if (fresh.Count > 0)
				iceServers = fresh;
		}
		catch (Exception ex)
		{
			// A failed refresh is logged only at Debug, and the build goes on with the servers in
			// hand.
			logger.LogDebug(ex, "[host {Host}] ICE servers not refreshed - keeping the {Count} in hand", hostId, iceServers.Count);
		}
	}

	/// <summary>A local candidate waits until the offer is out, then goes to the host.</summary>
	private async Task QueueCandidateAsync(IceCandidateDto candidate)
	{
		// The check runs again inside the lock because RunStartupAsync may close the gate between
		// the two checks.
		if (!disposed2)
		{
			lock (remoteCandidates)
			{
				if (!disposed2)
				{
					remoteCandidates.Add(candidate);
					return;
				}
			}
		}
		// Once the gate is closed, a candidate goes straight to signaling.
		await ApplyCandidateAsync(candidate).ConfigureAwait(false);
	}

	private async Task ApplyCandidateAsync(IceCandidateDto candidate)
	{
		try
		{
			await signaling.SendIceCandidateAsync(candidate).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// A failed send is only logged; that candidate is not retried.
			logger.LogWarning("[host {Host}] ICE candidate not sent: {Reason}", hostId, ex.Message);
		}
	}
}
