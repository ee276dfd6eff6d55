/*
 * Starts background checks tied to one peer connection, sends viewer input over the data channel,
 * holds remote ICE candidates until they can be used, and tears the service down. Each check
 * copies the peer it was created for and runs on the thread pool, so nothing awaits it and its
 * exceptions never reach the caller. The nested checks shown here compare that copied peer with
 * host.peerConnection before acting, so they stop once the connection has been replaced. Input
 * goes straight out when the channel is open; otherwise only non-motion events are queued, and the
 * next send on an open channel replays them first.
 */
using Activity;
using Codec;
using Diagnostics;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;
using Signaling;
using SIPSorcery.Net;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Streaming.Host;

/// <summary>
/// WebRTC implementation for viewer service using SIPSorcery.
/// Adapts to signaling server data format.
/// </summary>
internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
{
    /// <summary>
    /// Only the first call while negotiationStarted is false starts a ConnectStallReporter. Later
    /// calls return at once, so one negotiation never gets two reporters. The reporter receives the
    /// offerGeneration value current at the time of the call.
    /// </summary>
    private void StartNegotiation(RTCPeerConnection peer)
    {
        if (negotiationStarted) return;
        negotiationStarted = true;

        var reporter = new ConnectStallReporter
        {
            Host = this,
            Peer = peer,
            generation = offerGeneration,
        };
        _ = Task.Run(() => reporter.RunAsync());
    }

    private void BeginRecovery(RTCPeerConnection peer)
    {
        // Each call increments mediaRetries and uses the new value as this watchdog's Generation,
        // so successive recovery attempts get distinct numbers.
        var watchdog = new MediaStallWatchdog
        {
            Owner = this,
            Connection = peer,
            Generation = Interlocked.Increment(ref mediaRetries),
        };
        // Reset the video byte count and stamp the last-video tick before the watchdog runs, so its
        // baseline reflects this recovery attempt rather than an earlier one.
        Interlocked.Exchange(ref videoBytesReceived, 0L);
        Volatile.Write(ref lastVideoTicks, Environment.TickCount64);
        // Clearing frameStalled together with the counters starts the watchdog from a non-stalled
        // state.
        frameStalled = false;
        watchdog.StartedAt = Environment.TickCount64;
        // Use the later of the offer and the peer's creation so progress made before
        // recovery is not counted as new.
        watchdog.BaselineTicks = Math.Max(offerSentTicks, peerCreatedTicks);
        watchdog.WarnedNoVideo = false;
        _ = Task.Run(() => watchdog.Run());
    }

    private void ScheduleRouteChangeCheck(RTCPeerConnection peer)
    {
        // The generation comes from incrementing candidateSequence, so every scheduled check gets
        // a fresh number.
        var watchdog = new DataChannelWatchdog
        {
            Connection = peer,
            Owner = this,
            Generation = Interlocked.Increment(ref candidateSequence),
        };
        _ = Task.Run(() => watchdog.Run());
    }

    private void LogDataChannelState(bool recovered, RTCDataChannelState? inputState, bool controlOpen)
    {
        // lastDtlsTick holds the time the channels went down. For example, if they went down at
        // tick 10000 and recover at 25000, the log reports 15 s. A value of 0 means no outage was
        // recorded, so 0 s is reported.
        if (recovered)
        {
            var downSeconds = lastDtlsTick > 0 ? (Environment.TickCount64 - lastDtlsTick) / 1000d : 0d;
            // Resetting to 0 keeps a later recovery with no recorded outage from measuring against
            // this old timestamp.
            lastDtlsTick = 0;
            logger.LogWarning("[host {Host}] Data channels are back after {Sec:F0}s. Remote control, clipboard and keyframe requests work again.",
                hostId, downSeconds);
            diagnosticLog.Note($"data channels RECOVERED after {downSeconds:F0}s");
            return;
        }

        lastDtlsTick = Environment.TickCount64;
        var controlState = controlOpen ? "open" : "not open";
        logger.LogError("[host {Host}] Data channels went DOWN mid-session (input={Input}, control={Control}). The picture is unaffected, which is exactly why this needs saying: remote control, clipboard and viewer keyframe requests are dead from here until it recovers.",
            hostId, inputState, controlState);
        diagnosticLog.Note($"data channels DOWN mid-session (input={inputState}, control={controlState})");
    }

    public void SendInputEvent(InputEventDto inputEvent)
    {
        // Mouse moves and wheel events are excluded from trace logging and from queuing because
        // they arrive in high volume.
        var isNoisy = inputEvent.EventType is InputEventType.MouseMove or InputEventType.MouseWheel;
        if (!isNoisy) logger.LogTrace("Sending input event: {EventType} at ({X:F2}, {Y:F2})", inputEvent.EventType, inputEvent.X, inputEvent.Y);

        if (dataChannel is { readyState: RTCDataChannelState.open })
        {
            // Queued events are replayed before the new one so the remote side receives them in
            // their original order.
            ReplayQueuedInput();
            WriteInputEvent(inputEvent);
            return;
        }

        if (!isNoisy)
        {
            // Each queued event is stored with its enqueue tick so ReplayQueuedInput can age it.
            inputQueue.Enqueue((inputEvent, Environment.TickCount64));
            diagnosticLog.CountInputQueued();
            // This caps the queue at 32 entries. Dequeuing removes the oldest entry, so a 33rd
            // event pushes out the first one, and each removal counts as a dropped event.
            while (inputQueue.Count > 32)
                if (inputQueue.TryDequeue(out _)) diagnosticLog.CountInputDropped(1);
            logger.LogWarning("[host {Host}] Input channel not ready — queued {Type} for replay ({Queued} queued). Exists: {Exists}, State: {State}",
                hostId, inputEvent.EventType, inputQueue.Count, dataChannel is not null, dataChannel?.readyState);
        }
        // Mouse-move/wheel are not queued while the channel is down: replaying
        // stale motion makes the remote cursor jump.
    }

    private void WriteInputEvent(InputEventDto inputEvent)
    {
        // Each event is sent as one binary message holding its UTF-8 JSON. dataSentHandlers
        // receives the byte count. The caller must already have checked that dataChannel is open.
        // Send failures propagate: SendInputEvent lets them escape, while ReplayQueuedInput
        // catches them per event.
        var json = JsonSerializer.Serialize(inputEvent);
        var inputBytes = System.Text.Encoding.UTF8.GetBytes(json);
        dataChannel.send(inputBytes, 0, inputBytes.Length);
        dataSentHandlers?.Invoke(inputBytes.Length);
    }

    private void ReplayQueuedInput()
    {
        // The empty check skips reading the clock and skips logging when nothing was queued.
        if (inputQueue.IsEmpty) return;
        var now = Environment.TickCount64;
        int replayed = 0, stale = 0;
        while (inputQueue.TryDequeue(out var queued))
        {
            // A delayed click delivered late can land on a completely different
            // UI element. Drop long-stale input instead of inventing an old click.
            if (now - queued.Item2 > 3000) { stale++; continue; }
            try { WriteInputEvent(queued.Item1); replayed++; }
            catch (Exception ex) { logger.LogWarning(ex, "[host {Host}] Failed to replay queued {Type}", hostId, queued.Item1.EventType); }
        }
        if (replayed > 0) diagnosticLog.CountInputReplayed(replayed);
        if (stale > 0) diagnosticLog.CountInputDropped(stale);
        if (replayed > 0 || stale > 0)
            logger.LogInformation("[host {Host}] Input channel opened — replayed {Replayed} queued event(s), discarded {Stale} as stale", hostId, replayed, stale);
    }

    private void HandleRemoteCandidate(IceCandidateDto candidate)
    {
        try
        {
            if (peerConnection is null) return;
            // Candidates that arrive before the remote description is applied are parked in
            // pendingCandidates instead of being given to the peer. They are ignored entirely when
            // no peer exists.
            if (!remoteDescriptionSet)
            {
                pendingCandidates.Add(candidate);
                return;
            }
            AddRemoteCandidate(candidate);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling remote ICE candidate: {SdpMid}", candidate.SdpMid);
        }
    }

    private void AddRemoteCandidate(IceCandidateDto candidate)
    {
        try
        {
            // A relay-only peer skips candidates that HostAddressFilter classes as private,
            // because they could never pair over a relay.
            if (relayOnly && HostAddressFilter.IsPrivateCandidate(candidate.Candidate))
            {
                logger.LogInformation("[host {Host}] Relay-only peer: not pairing with {Candidate} (a relay cannot reach it)", hostId, candidate.Candidate);
                return;
            }
            // The line index is narrowed to ushort to fit RTCIceCandidateInit.
            peerConnection?.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = candidate.Candidate,
                sdpMid = candidate.SdpMid,
                sdpMLineIndex = (ushort)candidate.SdpMLineIndex,
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "addIceCandidate failed: {SdpMid}", candidate.SdpMid);
        }
    }

    /// <summary>
    /// Every state not listed here, including new, maps to New.
    /// </summary>
    private static RtcConnectionState MapConnectionState(RTCPeerConnectionState state) => state switch
    {
        RTCPeerConnectionState.connecting => RtcConnectionState.Connecting,
        RTCPeerConnectionState.connected => RtcConnectionState.Connected,
        RTCPeerConnectionState.disconnected => RtcConnectionState.Disconnected,
        RTCPeerConnectionState.failed => RtcConnectionState.Failed,
        RTCPeerConnectionState.closed => RtcConnectionState.Closed,
        _ => RtcConnectionState.New,
    };

    /// <summary>
    /// Disposes resources (unsubscribe from signalling).
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // The signaling handlers are removed first so no answer, candidate or recovery callback
        // can reach the service while its parts are being disposed.
        logger.LogInformation("Disposing WebRTC viewer service");

        // Unsubscribe
        signaling.OnViewerAnswerReceived -= ApplyRemoteAnswer;
        signaling.OnViewerIceCandidateReceived -= HandleRemoteCandidate;
        signaling.OnViewerSessionResumed -= HandleSignalingResumed;
        signaling.OnRecoveryStarted -= ScheduleRebuild;
        if (signaling is SignalingClient client)
            client.HostNetworkChanged -= OnHostNetworkChanged;

        // Each disposal sits in its own try/catch so one failure cannot stop the remaining
        // cleanup.
        try { controlChannel?.Dispose(); } catch { }
        Volatile.Write(ref candidateCount, 0);

        lock (sendLock)
        {
            // The input timer is disposed under sendLock so this cannot interleave with other code
            // that holds that lock.
            try { inputTimer?.Dispose(); } catch { }
            inputTimer = null;
        }

        try { jitterTimer?.Dispose(); } catch { }
        jitterTimer = null;

        try { keepAliveTimer?.Dispose(); } catch { }
        keepAliveTimer = null;

        feedbackInfo = null;

        lock (jitterLock)
        {
            // jitter and assembler are cleared under jitterLock, the same lock other holders use
            // to reach them.
            jitter = null;
            assembler = null;
        }

        // UDP sockets are closed internally by the peer connection.
        try { peerConnection?.Dispose(); } catch { }

        lock (decodeLock)
        {
            // Setting disposed and disposing the decoder inside the same lock means no other
            // holder of decodeLock can see a disposed decoder while disposed is still false.
            disposed = true;
            try { decoder.Dispose(); } catch { }
        }

        try { diagnosticLog.Dispose(); } catch { }
        try { frameTrace?.Dispose(); } catch { }

        // All the work is synchronous, so a completed ValueTask is returned.
        return default;
    }

    /// <summary>
    /// Reports a stall check as live only while the service is running and an answer was applied
    /// after the peer was built.
    /// </summary>
    private bool IsInboundStalled() => !disposed && peerConnection is not null && answerTicks > peerCreatedTicks;

    /// <summary>
    /// The timer's state argument is ignored. Each tick just calls ReleaseQueuedKeyFrame.
    /// </summary>
    private void OnTimerElapsed(object state) => ReleaseQueuedKeyFrame();

    /// <summary>
    /// IsRepair defaults to false, so packets built without it count as ordinary ones.
    /// </summary>
    private readonly record struct FramePacket(byte[] Payload, bool Marker, uint Timestamp, bool IsRepair = false);

    private sealed class OfferWatchdog
    {
        /// <summary>
        /// The creator sets these fields. offerTicks is the send time of the offer being watched.
        /// </summary>
        public WebRtcViewerService host = null!;
        public RTCPeerConnection peer = null!;
        public long offerTicks;

        internal async Task RunAsync()
        {
            try
            {
                // The wait length depends on how many probes have already been made.
                var timeoutMs = PollingIntervals.IntervalFor(host.probeAnswers);
                await Task.Delay(timeoutMs);
                // Re-offer only when ShouldProbe allows it, given disposal, whether this peer is
                // still current, whether it is connected, whether an answer came after the offer
                // and how many probes were already made.
                if (!PollingIntervals.ShouldProbe(
                        host.disposed,
                        peer == host.peerConnection,
                        peer.connectionState == RTCPeerConnectionState.connected,
                        host.answerTicks > offerTicks,
                        host.probeAnswers))
                    return;

                // The counter is raised before the re-offer, so the log shows the number of this
                // attempt and the next wait uses the new count.
                host.probeAnswers++;
                host.logger.LogWarning("[host {Host}] No answer to our offer after {Timeout}s (peer is {State}) — the host is most likely mid-reconnect and never saw it. Re-offering (attempt {Attempt} of {Max}).",
                    host.hostId, timeoutMs / 1000, peer.connectionState, host.probeAnswers, 4);
                await host.RunOfferLoopAsync();
            }
            catch (Exception ex)
            {
                // Failures end the check quietly at debug level. No retry is scheduled from here.
                host.logger.LogDebug(ex, "Offer/answer watchdog check failed");
            }
        }
    }

    private sealed class RouteChangeMediaCheck
    {
        public WebRtcViewerService host = null!;
        public RTCPeerConnection peer = null!;
        /// <summary>
        /// frameMarkAtStart is the lastVideoTicks value copied when the check was scheduled.
        /// </summary>
        public long frameMarkAtStart;

        internal async Task RunAsync()
        {
            try
            {
                await Task.Delay(CandidateTimeoutMs);
                // Nothing happens if the service was disposed or this peer is no longer the
                // current connection.
                if (host.disposed || peer != host.peerConnection) return;

                // Any write to lastVideoTicks since this check was scheduled counts as progress;
                // an unchanged value means nothing advanced in the CandidateTimeoutMs window.
                var frameAdvanced = Volatile.Read(ref host.lastVideoTicks) != frameMarkAtStart;
                var iceRestartEnabled = IsIceRestartEnabled;
                // The third argument is true only while this peer is the pending connection and
                // has been pending for under 30000 ms.
                var level = KeepPeerPolicy.DecideAfterRouteChange(
                    frameAdvanced,
                    !iceRestartEnabled,
                    host.pendingConnection == peer && Environment.TickCount64 - host.pendingSinceTick < 30000);
                // Value0 means the policy chose to do nothing.
                if (level == ProbeLevel.Value0) return;

                var inFlight = host.nackScheduler.CurrentState;
                // Any scheduler state other than Value0 means a recovery claim is already active
                // on this peer, so no second one is started.
                if (inFlight != ProbeState.Value0)
                {
                    host.logger.LogInformation("[host {Host}] No video after a network route change, but {Claim} is already in flight on this peer ({Age} ms ago) - not starting another",
                        host.hostId, ClaimDescriber.Describe(inFlight), host.nackScheduler.ElapsedInState);
                    return;
                }

                host.logger.LogWarning("[host {Host}] No video for {Sec} s after a network route change while signaling stayed up - {Action} rather than waiting out the DTLS timeout ({Mode})",
                    host.hostId, 3,
                    level == ProbeLevel.Value2 ? "restarting ICE on the existing peer" : "rebuilding the transport",
                    KeepPeerPolicy.DescribeMode(iceRestartEnabled));
                host.diagnosticLog.Note("route change: no video for 3s on a connected " +
                    $"peer while signaling survived - {KeepPeerPolicy.DescribeAction(level)}");
                host.signaling.NoteRecoveryStep($"no video {CandidateTimeoutMs} ms after the route change");

                // Value2 restarts ICE on the same peer. Any other non-zero level marks the
                // recovery path as rebuild and rebuilds the transport.
                if (level == ProbeLevel.Value2)
                {
                    host.RestartIce("no video after a route change");
                }
                else
                {
                    host.signaling.SetRecoveryPath("rebuild");
                    host.RecoverTransport(false, true, "no video after a route change", null);
                }
            }
            catch (Exception ex)
            {
                host.logger.LogDebug(ex, "Route-change media check ended early");
            }
        }
    }

    private sealed class DeferredRecoveryState
    {
        public int debounceMs;
        public WebRtcViewerService host = null!;
        public RTCPeerConnection peer = null!;
        public string? reason;

        internal async Task RunAsync()
        {
            try
            {
                // The extra 50 ms puts this check just after the debounce window ends.
                await Task.Delay(debounceMs + 50).ConfigureAwait(false);
            }
            finally
            {
                // The finally block clears host.standbyConnection only if it still points at this
                // peer, and it runs even if the delay throws. A newer standby set meanwhile is
                // left alone.
                Interlocked.CompareExchange(ref host.standbyConnection, null, peer);
            }

            // Recovery proceeds only if the service is live, this peer is still current and it has
            // not reached connected during the wait. A null reason falls back to a default text.
            if (host.disposed || peer != host.peerConnection) return;
            if (peer.connectionState == RTCPeerConnectionState.connected) return;

            host.RecoverTransport(false, false, reason ?? "deferred after the debounce", peer);
        }
    }

    private sealed partial class DelayedRecoveryStep
    {
        public WebRtcViewerService host = null!;
        public RTCPeerConnection peer = null!;
        /// <summary>
        /// startedTicks is the tick count at which the delayed step was set up.
        /// </summary>
        public long startedTicks;
    }
}
