/*
 * Encodes and sends frames for isolation lanes, keeps a per-frame RTP clock, and decides how the
 * host answers viewers' keyframe trouble. RunEncodePass encodes a batch under the lane lock and
 * tells each member the lane's rate. SendFrame stamps the result with an RTP timestamp and a
 * layer, then passes it to SendLaneFrame. Keyframe requests go through TryRequestKeyframe and
 * holed-keyframe reports through HandleHoledReport; both use UpdateSharedTrouble to sort a viewer
 * into lone, shared or ordinary trouble. The shared keyframe ladder (escalatedBudget,
 * escalationStep, keyframesSentSinceStep, lastEscalationTime) is changed only under
 * escalationLock. The encoder settings that result are then applied under encoderLock, and
 * TryReleaseEscalation and ReleaseLossRetry later undo them.
 */
using System;
using System.Linq;
using System.Threading;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    /// <summary>
    /// Returns null when the host is disposed, when the batch has no frame, or when the lane
    /// produced nothing. The lane's rate is read before and after the encode so that members hear
    /// about any change the encode made.
    /// </summary>
    private IsolationLaneEncoder.EncodedFrame RunEncodePass(FrameBatch batch)
    {
        IsolationLaneEncoder lane = batch.GetLane().GetRunner();
        int kbpsBefore = lane.LaneKbps();
        IsolationLaneEncoder.EncodedFrame encoded;
        // The disposed and null-frame checks sit inside the same lane lock as the encode, so a
        // batch that finds the host disposed returns before touching the encoder.
        lock (batch.GetLane().GetLock())
        {
            if (disposed || batch.Frame == null)
            {
                return null;
            }

            encoded = lane.EncodeFrame(batch.Frame, batch.GetMembers().Length, batch.GetMeta(), batch.GetSlowestKbps(),
                batch.IsUnchanged(), batch.GetTick(), batch.GetTier(), GetKeyframeBitrate(batch.GetMembers()));
        }

        int kbpsAfter = lane.LaneKbps();
        foreach (WebRtcSession member in batch.GetMembers())
        {
            // A member gets a rate notice when the lane rate is positive and the member either has
            // never had one (IsOffer false) or the rate moved. Example: 800 before and 800 after
            // with IsOffer true sends nothing, while 800 to 600 sends one. IsOffer is set only
            // when a channel exists, so a member without a channel is tried again on the next
            // pass.
            if (kbpsAfter > 0 && (!member.IsOffer || kbpsAfter != kbpsBefore))
            {
                ControlChannel channel = member.ControlChannel;
                if (channel != null)
                {
                    member.IsOffer = true;
                    channel.Post(ControlMessageKind.EncoderRate, new EncoderRateDto
                    {
                        RequestedKbps = ComputeQualityCap(),
                        EffectiveKbps = kbpsAfter,
                        Limited = true
                    });
                }
            }
        }

        // The rate notices above go out even when the encode returned null.
        if (encoded == null)
        {
            return null;
        }

        RecordLaneEncode(lane, batch.GetTick(), batch.GetMembers());
        // On a keyframe, each member's SequenceNumber becomes this tick, which TryRequestKeyframe
        // reads as the lane's last keyframe. ElapsedTicks is cleared so that the next lane
        // deferral can post a fresh notice through its compare-exchange against 0.
        if (encoded.KeyFrame())
        {
            foreach (WebRtcSession member in batch.GetMembers())
            {
                Interlocked.Exchange(ref member.SequenceNumber, batch.GetTick());
                Interlocked.Exchange(ref member.ElapsedTicks, 0L);
            }
        }

        return encoded;
    }

    private void SendFrame(FrameBatch batch, IsolationLaneEncoder.EncodedFrame encoded, bool paced, PrecisionWaiter waiter, WaitHandle stop)
    {
        // The frame sequence keys the RTP clock, so every send of the same frame gets the same
        // timestamp.
        uint timestamp = AdvanceRtpClock(batch.GetFrameSeq(), Environment.TickCount64);
        QualityTier? layer;
        // NextLayer is called under the gate's own lock, and the keyframe flag lets it pick the
        // layer for a keyframe.
        lock (batch.GetLane().GetGate())
        {
            layer = batch.GetLane().GetGate().NextLayer(encoded.KeyFrame(), false, TuningDefaults.TemporalLayers);
        }

        // With LaneEncodeOffCaptureThread off, the frame is sent unpaced, and the paced flag,
        // waiter and stop handle are not used.
        if (!TuningDefaults.LaneEncodeOffCaptureThread)
        {
            SendLaneFrame(batch.GetMembers(), encoded.Data(), timestamp, layer,
                RetransmitRules.ToWire(batch.GetLane().GetIndex()), encoded.TargetKbps());
            return;
        }

        SendLaneFrame(batch.GetMembers(), encoded.Data(), timestamp, layer, paced, 1, encoded.TargetKbps(), waiter, stop,
            RetransmitRules.ToWire(batch.GetLane().GetIndex()));
    }

    /// <summary>
    /// Uses the host's frameCount as the sequence, so calls within one frame count share a
    /// timestamp.
    /// </summary>
    private uint ElapsedRtpTicks(long now)
    {
        return AdvanceRtpClock(frameCount, now);
    }

    /// <summary>
    /// rtpClockTicks advances once per distinct frameSeq, and a repeat call with the same frameSeq
    /// returns the current value unchanged. The diagnostic note is built under rtpClockLock but
    /// emitted after the lock is released, so diagnostics never run while the clock is held.
    /// </summary>
    private uint AdvanceRtpClock(long frameSeq, long now)
    {
        uint timestamp;
        string note = null;
        lock (rtpClockLock)
        {
            if (lastProbeTick != frameSeq)
            {
                // On the first advance lastRtpTime is 0, so elapsed is 0 but noTimeElapsed stays
                // false and nothing is counted.
                long elapsed = lastRtpTime == 0L ? 0L : now - lastRtpTime;
                // True when now is not later than the last advance, for example two frames within
                // the same millisecond tick.
                bool noTimeElapsed = lastRtpTime != 0L && elapsed <= 0L;
                bool monotonic = noTimeElapsed && TuningDefaults.RtpSameTickMinimal;
                rtpClockTicks += RtpTicksBetween(lastRtpTime, now, TuningDefaults.RtpSameTickMinimal);
                if (noTimeElapsed)
                {
                    advanceCount++;
                    // aheadMs is a running estimate of drift. Each same-tick advance adds 1 ms
                    // when RtpSameTickMinimal is set, or 62 otherwise; three same-tick advances
                    // with the flag off add 186.
                    aheadMs += monotonic ? 1L : 62L;
                    // The note is limited to one per 60 s, and the first same-tick advance
                    // produces one because lastAdvanceReportTime starts at 0. advanceCountReported
                    // lets the note give the count since the previous report.
                    if (lastAdvanceReportTime == 0L || now - lastAdvanceReportTime >= 60000L)
                    {
                        note = $"rtp clock: {advanceCount - advanceCountReported} advance(s) with no time " +
                               $"elapsed since the last report ({advanceCount} since the host started), about {aheadMs}ms ahead of real time (3.5.53)";
                        lastAdvanceReportTime = now;
                        advanceCountReported = advanceCount;
                    }
                }

                // Math.Max keeps lastRtpTime from moving backward if a caller passes an older
                // time.
                lastRtpTime = Math.Max(lastRtpTime, now);
                lastProbeTick = frameSeq;
            }

            timestamp = rtpClockTicks;
        }

        if (note != null)
        {
            diagnostics.Note(note);
        }

        return timestamp;
    }

    /// <summary>
    /// Returns the lowest measured rate across viewers, the highest smoothed loss and round trip
    /// among viewers that produced a rate, and a text naming the measure that set the minimum. A
    /// minimum of 0 means no viewer gave a usable rate.
    /// </summary>
    private (int, double, double, string) MeasureLinkQuality()
    {
        int minKbps = 0;
        double maxLossRate = 0d;
        double maxRoundTripMs = 0d;
        string source = "nothing has measured this link";
        int shielded = 0;
        foreach (WebRtcSession viewer in viewers.Values)
        {
            // Locked or cancelled viewers are left out and only counted, so their links never
            // lower the minimum.
            if (viewer.IsLocked || viewer.IsCancelled)
            {
                shielded++;
                continue;
            }

            var metrics = viewer.GetMetrics();
            int estimate = metrics.EstimateKbps();
            int throughput = metrics.ReceivedKbps();
            // A loss-limited viewer uses its estimate. Otherwise the rate is the smaller of
            // throughput and estimate, and only when both are positive. Example: throughput 1200
            // with estimate 900 gives 900, and a delay estimate of 700 then lowers it to 700 and
            // marks it delay-measured.
            int kbps = metrics.IsLossLimited()
                ? estimate
                : throughput > 0 && estimate > 0 ? Math.Min(throughput, estimate) : 0;
            bool delayMeasured = TuningDefaults.DelayBasedRate && viewer.GetCounters().HasDelayEstimate();
            if (delayMeasured)
            {
                // With delay-based rating on, the delay estimate caps a positive rate or stands in
                // for a zero one.
                kbps = kbps > 0
                    ? Math.Min(kbps, viewer.GetCounters().DelayEstimateKbps())
                    : viewer.GetCounters().DelayEstimateKbps();
            }

            if (kbps > 0)
            {
                if (minKbps == 0 || kbps < minKbps)
                {
                    minKbps = kbps;
                    source = delayMeasured ? "delay-measured" : metrics.IsLossLimited() ? "loss-measured" : "throughput-measured";
                }

                // Loss and round trip are taken only from viewers whose rate counted, so an
                // unmeasured viewer cannot raise the maxima.
                if (metrics.SmoothedLoss() > maxLossRate)
                {
                    maxLossRate = metrics.SmoothedLoss();
                }

                if (metrics.RoundTripMs() > maxRoundTripMs)
                {
                    maxRoundTripMs = metrics.RoundTripMs();
                }
            }
        }

        if (shielded > 0)
        {
            source += $", {shielded} shielded viewer(s) left out";
        }

        return (minKbps, maxLossRate, maxRoundTripMs, source);
    }

    /// <summary>
    /// QualityTable.MaxBitrate receives the quality of every viewer, shielded ones included,
    /// together with the bitrate of the current mode. RunEncodePass reports the result as
    /// RequestedKbps.
    /// </summary>
    private int ComputeQualityCap()
    {
        return QualityTable.MaxBitrate(
            viewers.Values.Select(DelegateCache.Instance.ViewerQuality).ToArray(),
            GetModeBitrateKbps(settingsService.Current.Mode));
    }

    private static int ClampQuantizer(int quantizer)
    {
        return QuantizerCurve.Apply(quantizer, TuningDefaults.QuantizerCurveSteepness(), !TuningDefaults.LaneEncodeOffCaptureThread,
            TuningDefaults.DelayBasedRate);
    }

    private void LogViewerJoined(string viewerId)
    {
        debugLogger.LogInformation("New viewer joined: {ViewerId} — PeerConnection created when their offer arrives", viewerId);
    }

    /// <summary>
    /// Builds a viewer's peer connection and session and wires every peer event to a per-viewer
    /// callbacks object that carries the viewer's state. RelayRequired is true when any ICE server
    /// matches the TURN predicate.
    /// </summary>
    private WebRtcSession CreateViewerSession(string viewerId)
    {
        ViewerPeerCallbacks callbacks = new ViewerPeerCallbacks();
        callbacks.Host = this;
        callbacks.ViewerId = viewerId;
        callbacks.RelayRequired = iceServers.Any(DelegateCache.Instance.HasTurnUrlLower);
        debugLogger.LogInformation("Creating PeerConnection for viewer {ViewerId} ({Count} ICE servers, TURN relay: {Relay})",
            callbacks.ViewerId, iceServers.Count, callbacks.RelayRequired);
        diagnostics.Note($"ice servers={iceServers.Count} relay={(callbacks.RelayRequired ? "yes" : "no")}");
        callbacks.ConnectStartTicks = SipLogCapture.BeginConnectAttempt();
        callbacks.Tracker = new ConnectionTracker(null);
        callbacks.Tracker.Start();
        callbacks.PeerConnection = new RTCPeerConnection(IceUtilities.ToRtcConfiguration(iceServers), 0, null, false);
        callbacks.Tracer = MediaPathMonitor.Create(callbacks.PeerConnection);
        WebRtcSession viewer = new WebRtcSession
        {
            PeerConnection = callbacks.PeerConnection,
            LastPingTicks = Environment.TickCount64,
            Transport = callbacks.Tracer
        };
        viewer.SetSessionKey(callbacks.ViewerId);
        callbacks.Viewer = viewer;
        // A failing negotiating handler is logged and swallowed, so session creation goes on.
        try
        {
            viewerNegotiatingHandler?.Invoke(callbacks.ViewerId);
        }
        catch (Exception ex)
        {
            debugLogger.LogWarning(ex, "OnViewerNegotiating handler failed for {ViewerId}", callbacks.ViewerId);
        }

        // Adds one send-only video track: payload type 96 with a 90000 Hz clock, the usual RTP
        // video clock. The codec is given as a raw enum value.
        MediaStreamTrack track = new MediaStreamTrack(new VideoFormat((VideoCodecsEnum)8, 96, 90000, null), MediaStreamStatusEnum.SendOnly);
        callbacks.PeerConnection.addTrack(track);
        // Filter and Logger are set before the ICE handlers are subscribed, so the first candidate
        // callback finds them in place.
        callbacks.Filter = new CandidateFilter(logger, settingsService.Current.PreferredNetworkAdapter);
        callbacks.Logger = new CandidateTally();
        callbacks.PeerConnection.onicecandidate += callbacks.OnIceCandidate;
        callbacks.PeerConnection.onicegatheringstatechange += callbacks.OnIceGatheringStateChanged;
        callbacks.PeerConnection.oniceconnectionstatechange += callbacks.OnIceConnectionStateChanged;
        callbacks.PeerConnection.onicecandidateerror += callbacks.OnIceCandidateError;
        callbacks.PeerConnection.ondatachannel += callbacks.OnDataChannelOpened;
        callbacks.PeerConnection.OnReceiveReport += callbacks.OnRtcpFeedback;
        // Closed is reset before the connection-state handler is attached, so the first state
        // change starts from an open session.
        callbacks.Closed = false;
        callbacks.PeerConnection.onconnectionstatechange += callbacks.OnConnectionStateChanged;
        StartPeerLoop(callbacks.ViewerId, callbacks.PeerConnection, callbacks.Viewer, callbacks.Tracker);
        return callbacks.Viewer;
    }

    private int CountActiveViewers()
    {
        return viewers.Values.Count(DelegateCache.Instance.HasConnectedPeer);
    }

    /// <summary>
    /// Returns false only when the request is folded into one accepted less than 500 ms earlier.
    /// Example: requests at 10000 and 10300 ms are merged, and one at 10600 is accepted. Every
    /// other path returns true: served on the lane, held for the lane, deferred, or granted.
    /// RoundTripTicks holds the time of the last accepted request.
    /// </summary>
    private bool TryRequestKeyframe(WebRtcSession viewer, string viewerId, string source)
    {
        long now = Environment.TickCount64;
        long lastRequest = Interlocked.Read(ref viewer.RoundTripTicks);
        if (lastRequest != 0L && now - lastRequest < 500L)
        {
            logger.LogDebug("Keyframe request from viewer {ViewerId} via {Source} coalesced into the one {Age} ms ago",
                viewerId, source, now - lastRequest);
            return false;
        }

        // The time is stamped before the rest of the work, so a second request arriving during it
        // is folded into this one.
        Interlocked.Exchange(ref viewer.RoundTripTicks, now);
        diagnostics.CountKeyframeRequest();
        // Marks this viewer as troubled and learns whether it is the only viewer in trouble.
        bool lone = UpdateSharedTrouble(viewer, viewerId, now);
        bool ackTracked = TuningDefaults.LostKeyFrameOnHoledReport;
        ControlChannel channel = viewer.ControlChannel;
        if (ResizeRules.IsNotBoth(ackTracked, channel != null && channel.IsOpen))
        {
            EnqueueRepeated(viewer.GetSentTimes(), now, 1);
        }

        // Cancelled viewers are served by their own lane encoder. ResizeRules.NextDelay measures
        // from the lane's last keyframe (SequenceNumber). The compare-exchange on ElapsedTicks
        // posts the deferral notice only once until the next lane keyframe clears it, and
        // holdDeadline counts lane deferrals.
        if (viewer.IsCancelled)
        {
            long laneDue = ResizeRules.NextDelay(TuningDefaults.LaneRequestThrottle, TuningDefaults.LaneShortRequestInterval, now,
                Interlocked.Read(ref viewer.SequenceNumber));
            if (laneDue > now)
            {
                if (Interlocked.CompareExchange(ref viewer.ElapsedTicks, laneDue, 0L) == 0L)
                {
                    NotifyKeyframeDeferred(viewer, viewerId, laneDue - now, true, source);
                }

                Interlocked.Increment(ref holdDeadline);
                logger.LogDebug(
                    "Lane keyframe request from viewer {ViewerId} via {Source} deferred {Ms} ms: the lane sent it one {Ago} ms ago (3.5.34; 3.5.37 interval)",
                    viewerId, source, laneDue - now, now - Interlocked.Read(ref viewer.SequenceNumber));
                return true;
            }

            LaneEncoderFor(viewer).RequestKeyframe();
            return true;
        }

        EnqueueRepeated(viewer.GetRetryTimes(), now, 1);
        // TryHoldForLane can hold the request for the lane; the session is then flagged as waiting
        // for a keyframe and no shared keyframe is scheduled.
        if (TryHoldForLane(viewer, now))
        {
            viewer.IsKeyFrame = true;
            return true;
        }

        // Only requests from viewers that are not lone feed quantizerStepper, so one troubled
        // viewer does not step the shared quantizer.
        if (!lone)
        {
            quantizerStepper.Record(now);
        }

        long lastKeyframe = Interlocked.Read(ref viewer.SequenceNumber);
        long due = KeyframeTiming.NextRequestTick(lone, now, lastKeyframe, KeyframeTiming.IntervalMs(TuningDefaults.LoneSuffererInterval()));
        bool spaced = false;
        // While shared trouble is active with spacing on, the due time moves to the shared spacing
        // deadline when that is later. spaced then picks the counter and the log text.
        if (!lone && sharedTroubleActive && TuningDefaults.SharedTroubleKeyFrameSpacing)
        {
            long sharedDue = KeyframeTiming.SharedSpacingDeadline(now, lastKeyframe);
            if (sharedDue > due)
            {
                due = sharedDue;
                spaced = true;
            }
        }

        if (due > now)
        {
            // The notice is posted only when LastAckTicks is 0, so repeated deferrals do not post
            // again while a deadline is stored.
            if (Interlocked.CompareExchange(ref viewer.LastAckTicks, due, 0L) == 0L)
            {
                NotifyKeyframeDeferred(viewer, viewerId, due - now, false, spaced ? source + ", shared trouble spacing 3.5.49" : source);
            }

            // handoffDeadline counts spaced deferrals and is reported when shared trouble ends.
            // lastFeedbackTick2 counts the other deferrals and is reported when a viewer stops
            // being shielded.
            if (spaced)
            {
                Interlocked.Increment(ref handoffDeadline);
            }
            else
            {
                Interlocked.Increment(ref lastFeedbackTick2);
            }

            logger.LogDebug(
                spaced
                    ? "Keyframe request from viewer {ViewerId} via {Source} deferred {Ms} ms: keyframe trouble is shared, and the shared stream sent a keyframe {Ago} ms ago (3.5.49)"
                    : "Keyframe request from viewer {ViewerId} via {Source} deferred {Ms} ms: it is the only viewer with keyframe trouble, and the shared stream had one for it {Ago} ms ago",
                viewerId, source, due - now, now - lastKeyframe);
            return true;
        }

        // Granted: this time becomes the viewer's last keyframe, and the session is flagged for
        // the keyframe.
        Interlocked.Exchange(ref viewer.SequenceNumber, now);
        viewer.IsClosing = true;
        return true;
    }

    /// <summary>
    /// Does nothing unless the deferral notice is enabled. When enabled it always writes the
    /// diagnostic note, and it posts to the viewer only when a control channel exists. A failed
    /// post is logged at trace level and not rethrown.
    /// </summary>
    private void NotifyKeyframeDeferred(WebRtcSession viewer, string viewerId, long dueInMs, bool lane, string source)
    {
        if (!TuningDefaults.KeyFrameDeferralNotice)
        {
            return;
        }

        diagnostics.Note($"keyframe deferred {dueInMs}ms: viewer {viewerId}, {(lane ? "isolation lane" : "shared stream")}, via {source} (3.5.36)");
        ControlChannel channel = viewer.ControlChannel;
        if (channel == null)
        {
            return;
        }

        try
        {
            channel.Post(ControlMessageKind.KeyFrameDeferred, new KeyFrameDeferredDto
            {
                DueInMs = (int)Math.Min(dueInMs, int.MaxValue),
                Lane = lane
            });
        }
        catch (Exception ex)
        {
            logger.LogTrace(ex, "Keyframe deferral notice post failed");
        }
    }

    /// <summary>
    /// Counts connected viewers, and among them the other viewers that are neither locked nor
    /// troubled at now. The viewer itself counts as connected but never as clean. Example: 4
    /// connected, with self and one other troubled, gives (4, 2).
    /// </summary>
    private (int, int) CountViewerBacklog(WebRtcSession self, long now)
    {
        int connected = 0;
        int clean = 0;
        foreach (WebRtcSession other in viewers.Values)
        {
            RTCPeerConnection peer = other.PeerConnection;
            if (peer is null || peer.connectionState != RTCPeerConnectionState.connected)
            {
                continue;
            }

            connected++;
            if (!ReferenceEquals(other, self) && !other.IsLocked &&
                !KeyframeTiming.IsTroubledAt(Interlocked.Read(ref other.TimeoutTicks), now))
            {
                clean++;
            }
        }

        return (connected, clean);
    }

    /// <summary>
    /// Stamps the viewer's trouble time first, so it counts itself as troubled in this pass. It
    /// then tallies connected viewers, clean others and viewers troubled within 5000 ms, and
    /// KeyframeTiming turns the tallies into lone and shared verdicts. Both verdicts are logged
    /// only when they change, and the lone verdict is returned.
    /// </summary>
    private bool UpdateSharedTrouble(WebRtcSession viewer, string viewerId, long now)
    {
        Interlocked.Exchange(ref viewer.TimeoutTicks, now);
        int connected = 0;
        int clean = 0;
        int troubled = 0;
        foreach (WebRtcSession other in viewers.Values)
        {
            RTCPeerConnection peer = other.PeerConnection;
            if (peer is null || peer.connectionState != RTCPeerConnectionState.connected)
            {
                continue;
            }

            connected++;
            long troubleAt = Interlocked.Read(ref other.TimeoutTicks);
            if (!ReferenceEquals(other, viewer) && !KeyframeTiming.IsRecentTrouble(troubleAt, now))
            {
                clean++;
            }

            // The caller has just been stamped with now, so it always counts here. Example: 3
            // connected with two stamped in the last 5 s gives troubled 2.
            if (troubleAt != 0L && now - troubleAt < 5000L)
            {
                troubled++;
            }
        }

        bool lone = KeyframeTiming.IsLoneSufferer(connected, clean);
        bool shared = KeyframeTiming.IsSharedTrouble(connected, troubled);
        if (shared)
        {
            changeGate.Record(now, troubled, connected);
        }

        // With SharedTroubleKeyFrameNow on, shared trouble overrides lone, so no viewer is
        // shielded while the trouble is widespread.
        bool sharedActive = TuningDefaults.SharedTroubleKeyFrameNow & shared;
        if (sharedActive)
        {
            lone = false;
        }

        // sharedTroubleActive is one host-wide flag, so the start and end of shared trouble are
        // noted once, not once per viewer.
        if (sharedActive != sharedTroubleActive)
        {
            sharedTroubleActive = sharedActive;
            if (sharedActive)
            {
                string answered = TuningDefaults.SharedTroubleKeyFrameSpacing
                    ? "answered at once, at most one keyframe every 1s (3.5.49)"
                    : "answered at once (3.5.48)";
                logger.LogInformation(
                    "Keyframe trouble is shared: {Troubled} of {Connected} connected viewers asked for or failed a keyframe within {Window} s - their requests are {Answered}",
                    troubled, connected, 5L, answered);
                diagnostics.Note($"shared keyframe trouble: {troubled} of {connected} viewers within 5s - no one shielded, requests {answered}");
            }
            else
            {
                diagnostics.Note($"shared keyframe trouble ended: {troubled} of {connected} viewers within 5s, {Interlocked.Read(ref handoffDeadline)} request(s) spaced so far (3.5.49)");
            }
        }

        // IsAuthenticated stores the viewer's lone state, so the change is logged only on a
        // transition.
        if (lone != viewer.IsAuthenticated)
        {
            viewer.IsAuthenticated = lone;
            if (lone)
            {
                long intervalSeconds = KeyframeTiming.IntervalMs(TuningDefaults.LoneSuffererInterval()) / 1000L;
                logger.LogInformation(
                    "Viewer {ViewerId} has keyframe trouble while {Clean} of the other {Others} connected viewer(s) are clean - its keyframe requests are now honoured at most every {Interval} s and its undelivered keyframes cannot shrink the shared keyframe below {Floor} KB, so the clean viewers keep their picture (3.5.21, widened 3.5.24)",
                    viewerId, clean, connected - 1, intervalSeconds, 32);
                diagnostics.Note($"lone keyframe sufferer: viewer {viewerId} of {connected} connected, {clean} other(s) clean - requests every {intervalSeconds}s " +
                                 "at most, keyframe floor 32KB");
            }
            else
            {
                logger.LogInformation(
                    "Viewer {ViewerId} is no longer shielded - {Why} ({Count} connected) - its requests and reports act on the shared stream in full again; {Deferred} request(s) deferred so far this session",
                    viewerId, sharedActive ? $"{troubled} viewers share the trouble" : "no other viewer is clean", connected,
                    Interlocked.Read(ref lastFeedbackTick2));
                diagnostics.Note($"lone keyframe sufferer ended: viewer {viewerId}, {connected} connected");
            }
        }

        return lone;
    }

    /// <summary>
    /// Decides what a report of holed keyframes changes. A cancelled viewer shrinks its lane
    /// keyframe. A lone viewer may be left to the lane. Anything else walks the shared keyframe
    /// ladder, whose outcome is settled under escalationLock and applied to the encoder after it.
    /// An unknown viewer id gives a null viewer and lone false, so it goes straight to the shared
    /// ladder.
    /// </summary>
    private void HandleHoledReport(string viewerId, int count, int failedBytes)
    {
        long now = Environment.TickCount64;
        // If the viewer is not found, the short-circuit skips UpdateSharedTrouble.
        bool lone = viewers.TryGetValue(viewerId, out WebRtcSession viewer) && UpdateSharedTrouble(viewer, viewerId, now);
        if (viewer != null)
        {
            Interlocked.Exchange(ref viewer.LastReportTicks, now);
            if (TuningDefaults.LostKeyFrameOnHoledReport)
            {
                EnqueueRepeated(viewer.GetAckTimes(), now, count);
            }
            else
            {
                EnqueueRepeated(viewer.GetSentTimes(), now, 1);
            }
        }

        // ResendCount takes the report time. The lane budget shrinks unless the lane throttle says
        // its last keyframe is too recent; in that case deferredResendCount is raised and one
        // deferral notice is posted.
        if (viewer != null && viewer.IsCancelled)
        {
            Interlocked.Exchange(ref viewer.ResendCount, now);
            bool shrink = true;
            if (TuningDefaults.LaneUndeliveredThrottled)
            {
                long laneDue = ResizeRules.NextDelay(TuningDefaults.LaneRequestThrottle, TuningDefaults.LaneShortRequestInterval, now,
                    Interlocked.Read(ref viewer.SequenceNumber));
                if (laneDue > now)
                {
                    shrink = false;
                    Interlocked.Increment(ref deferredResendCount);
                    if (Interlocked.CompareExchange(ref viewer.ElapsedTicks, laneDue, 0L) == 0L)
                    {
                        NotifyKeyframeDeferred(viewer, viewerId, laneDue - now, true, "holed report");
                    }
                }
            }

            // The lane encoder is called on both paths, and the shrink flag tells it whether to
            // cut.
            LaneEncoderFor(viewer).ReduceBudgetForKeyframe(now, shrink);
            logger.LogDebug(
                "Viewer {ViewerId} reports {Count} lane keyframe(s) arrived holed at {Failed} bytes - the isolation lane's next keyframe is smaller",
                viewerId, count, failedBytes);
            return;
        }

        if (lone && viewer != null)
        {
            (int connected, int clean) = CountViewerBacklog(viewer, now);
            if (KeyframeTiming.LeaveToLane(TuningDefaults.LaneEntryOnHoledKeyFrames, TuningDefaults.LoneSuffererToLane,
                    TuningDefaults.LostKeyFrameOnHoledReport, connected, clean))
            {
                Interlocked.Increment(ref holedLeftToLane);
                logger.LogDebug(
                    "Viewer {ViewerId} reports {Count} keyframe(s) arrived holed at {Failed} bytes - left to the isolation lane, the shared keyframe is not shrunk for it ({Clean} of {Others} other viewer(s) clean) (3.5.31)",
                    viewerId, count, failedBytes, clean, connected - 1);
                diagnostics.Note($"holed keyframe left to the lane: viewer {viewerId}, {count} arrived holed, " +
                                 $"last {failedBytes / 1024}KB, {CountRecentTroubles(viewer, now)} in 30s; {clean} other viewer(s) clean - the shared keyframe " +
                                 "is not shrunk (3.5.31)");
                return;
            }
        }

        // lastKeyframeTime is stamped only for reports that reach the shared ladder.
        Interlocked.Exchange(ref lastKeyframeTime, now);
        // A lone viewer's failed size does not lower the input cap, so clean viewers keep their
        // keyframe size.
        if (!lone)
        {
            inputAccess.LowerCap(failedBytes, 65536);
        }

        int budget;
        int newBudget;
        int step;
        bool alreadyHeld = false;
        bool ceilingOnly = false;
        bool loneAtFloor = false;
        bool predatesStep = false;
        bool firstPredates = false;
        lock (escalationLock)
        {
            // The working budget is the escalated one while a step is active, otherwise the
            // encoder's buffer size.
            budget = escalatedBudget != 0 ? escalatedBudget : ceiling.BufferSize;
            int target = BufferRules.ShrinkTarget(budget, failedBytes, escalationStep);
            if (lone)
            {
                // For a lone viewer the target is held at the lone floor; a result of 0 means no
                // further cut is allowed.
                target = KeyframeTiming.ApplyLoneFloor(target, budget);
            }

            // No keyframe has gone out since the last step, so this report is ignored.
            // firstPredates is true only for the first such report after a step, because
            // stepPending stays set until ResetKeyframeCounter clears it, and so the note is
            // written once per step.
            if (TuningDefaults.KeyFrameStepOnFreshEvidence &&
                BufferRules.ShouldHold(escalationStep, Volatile.Read(ref keyframesSentSinceStep)))
            {
                lastEscalationTime = now;
                predatesStep = true;
                firstPredates = !stepPending;
                stepPending = true;
                newBudget = 0;
                step = escalationStep;
            }
            else if (lone && target == 0)
            {
                loneAtFloor = true;
                newBudget = 0;
                step = escalationStep;
            }
            else
            {
                lastEscalationTime = now;
                // The budget cannot shrink, but the next step still raises the quantizer ceiling,
                // so only the ceiling is stepped. escalatedBudget is set on the first step because
                // TryReleaseEscalation releases only when it is nonzero.
                if (target == 0 && TuningDefaults.KeyFrameEscalationSteps > 0 &&
                    SizeSteps.GrowSteps(TuningDefaults.EncoderQMax, escalationStep + 1) >
                    SizeSteps.GrowSteps(TuningDefaults.EncoderQMax, escalationStep))
                {
                    if (escalatedBudget == 0)
                    {
                        escalatedBudget = budget;
                    }

                    escalationStep++;
                    ResetKeyframeCounter();
                    ceilingOnly = true;
                    newBudget = 0;
                    step = escalationStep;
                }
                else if (target == 0)
                {
                    alreadyHeld = ceilingHeld;
                    ceilingHeld = true;
                    newBudget = 0;
                    step = escalationStep;
                }
                else
                {
                    // A normal step: the smaller target becomes the escalated budget and the step
                    // count rises.
                    escalatedBudget = target;
                    escalationStep++;
                    ResetKeyframeCounter();
                    newBudget = target;
                    step = escalationStep;
                }
            }
        }

        if (predatesStep)
        {
            logger.LogDebug(
                "Viewer {ViewerId} reports {Count} keyframe(s) arrived holed at {Failed} bytes - not stepped: no keyframe has been sent since escalation step {Step} (3.5.51)",
                viewerId, count, failedBytes, step);
            if (firstPredates)
            {
                diagnostics.Note($"holed keyframe report predates escalation step {step}: no keyframe sent since " +
                                 $"that step (last {failedBytes / 1024}KB, viewer {viewerId}) - not stepped again until " +
                                 "one has been (3.5.51)");
            }

            return;
        }

        if (loneAtFloor)
        {
            logger.LogDebug(
                "Viewer {ViewerId} reports {Count} keyframe(s) arrived holed at {Failed} bytes - not acted on: it is the only viewer with keyframe trouble and the shared keyframe is already at {Budget}KB (lone-sufferer floor {Floor}KB)",
                viewerId, count, failedBytes, budget / 1024, 32);
            return;
        }

        if (ceilingOnly)
        {
            int maxQuantizer = SizeSteps.GrowSteps(TuningDefaults.EncoderQMax, step);
            // The encoder change is skipped once the host is disposed; the ladder state set above
            // stays as it is.
            lock (encoderLock)
            {
                if (disposed)
                {
                    return;
                }

                ceiling.ApplyRateControl(maxQuantizer);
            }

            logger.LogInformation(
                "Viewer {ViewerId} reports {Count} keyframe(s) arrived holed at {Failed} bytes with the keyframe budget already at {Budget}KB — quantizer ceiling raised to {QMax} (escalation step {Step}, ceiling only) (B59)",
                viewerId, count, failedBytes, budget / 1024, maxQuantizer, step);
            diagnostics.Note($"keyframe escalation step {step}: ceiling only, qmax → {maxQuantizer} " +
                             $"({count} keyframe(s) arrived holed, last {failedBytes / 1024}KB, budget already {budget / 1024}KB, " +
                             $"viewer {viewerId}) — " +
                             "releasing after 4s quiet (B59)");
            return;
        }

        // Neither a new budget nor a ceiling step came out. The first time, the exhaustion is
        // warned about and noted, and each later report only logs the stall.
        if (newBudget == 0)
        {
            if (alreadyHeld)
            {
                LogKeyframeStall(now, failedBytes, step);
                return;
            }

            logger.LogWarning(
                "Viewer {ViewerId} reports {Count} keyframe(s) still not assembling at {Bytes} bytes — the shrink-on-demand ladder is exhausted after {Steps} step(s); recovery now falls to the viewer's bounded escape hatch (B44)",
                viewerId, count, failedBytes, step);
            diagnostics.Note($"keyframe escalation exhausted: {count} keyframe(s) still holed at {failedBytes / 1024}KB after {step} step(s), floor 8KB, " +
                             $"viewer {viewerId}{(TuningDefaults.KeyFrameEscalationSteps <= 0 ? " — DISABLED by tuning" : "")}" +
                             " — the viewer's escape hatch ends the freeze from here (B44)");
            LogKeyframeStall(now, failedBytes, step);
            return;
        }

        // Sets the new buffer size and the quantizer ceiling for the step. Budgets are logged in
        // whole KB, so a cut from 65536 to 32768 bytes shows as 64KB -> 32KB.
        lock (encoderLock)
        {
            if (disposed)
            {
                return;
            }

            ceiling.SetBufferSize(newBudget);
            ceiling.ApplyRateControl(SizeSteps.GrowSteps(TuningDefaults.EncoderQMax, step));
        }

        keyframeEscalator.Stamp(now);
        diagnostics.RecordKeyframeBudget(newBudget);
        logger.LogInformation(
            "Viewer {ViewerId} reports {Count} keyframe(s) arrived holed at {Failed} bytes — keyframe budget {From}KB -> {To}KB for this recovery (escalation step {Step}) (B44)",
            viewerId, count, failedBytes, budget / 1024, newBudget / 1024, step);
        diagnostics.Note($"keyframe escalation step {step}: {budget / 1024}KB → {newBudget / 1024}KB " +
                         $"({count} keyframe(s) arrived holed, last {failedBytes / 1024}KB, viewer {viewerId}) — " +
                         "bypassing the 5s shrink dwell, " +
                         "releasing after 4s quiet (B44)");
    }

    /// <summary>
    /// The same ladder, driven by a paced send backlog rather than a report. It passes 0 failed
    /// bytes and has neither the ceiling-only step nor lone handling. It does nothing unless the
    /// backlog step is enabled and escalation steps are positive.
    /// </summary>
    private void StepBacklogLadder(long now)
    {
        if (!TuningDefaults.BacklogKeyFrameStep || TuningDefaults.KeyFrameEscalationSteps <= 0)
        {
            return;
        }

        int budget;
        int newBudget = 0;
        int step;
        bool predatesStep = false;
        lock (escalationLock)
        {
            budget = escalatedBudget != 0 ? escalatedBudget : ceiling.BufferSize;
            step = escalationStep;
            if (TuningDefaults.KeyFrameStepOnFreshEvidence &&
                BufferRules.ShouldHold(escalationStep, Volatile.Read(ref keyframesSentSinceStep)))
            {
                predatesStep = true;
                lastEscalationTime = now;
            }
            else
            {
                // A target of 0 means no step is left. lastEscalationTime is updated either way,
                // which delays the ladder's release.
                newBudget = BufferRules.ShrinkTarget(budget, 0, escalationStep);
                lastEscalationTime = now;
                if (newBudget > 0)
                {
                    escalatedBudget = newBudget;
                    escalationStep++;
                    ResetKeyframeCounter();
                    step = escalationStep;
                }
            }
        }

        if (predatesStep || newBudget == 0)
        {
            diagnostics.Note(predatesStep
                ? $"paced send backlog: keyframe ladder not stepped - no keyframe sent since step {step} (3.5.53)"
                : $"paced send backlog: keyframe ladder has no step left at {budget / 1024}KB after {step} step(s) (3.5.53)");
            return;
        }

        lock (encoderLock)
        {
            if (disposed)
            {
                return;
            }

            ceiling.SetBufferSize(newBudget);
            ceiling.ApplyRateControl(SizeSteps.GrowSteps(TuningDefaults.EncoderQMax, step));
        }

        keyframeEscalator.Stamp(now);
        diagnostics.RecordKeyframeBudget(newBudget);
        logger.LogInformation(
            "Paced send backlog - keyframe budget {From}KB -> {To}KB for the backlog's keyframe (escalation step {Step}) (3.5.53)",
            budget / 1024, newBudget / 1024, step);
        diagnostics.Note($"keyframe escalation step {step}: {budget / 1024}KB → {newBudget / 1024}KB (paced send backlog) — " +
                         "releasing after 4s quiet (3.5.53)");
    }

    /// <summary>
    /// Called with each new step, under escalationLock in the callers shown. Zeroing the sent count
    /// makes ShouldHold hold later reports until a keyframe has gone out, and clearing stepPending
    /// lets the next hold write its note again.
    /// </summary>
    private void ResetKeyframeCounter()
    {
        Interlocked.Exchange(ref keyframesSentSinceStep, 0);
        stepPending = false;
    }

    /// <summary>
    /// Sets a quantizer hint for the next keyframe after a loss-driven budget cut. A computed
    /// ceiling of 0 means nothing is armed, and nothing is armed while the escalation ladder holds
    /// a budget, because the ladder then owns the ceiling.
    /// </summary>
    private void ArmLossRetry(long now, int fromBudget, int toBudget)
    {
        int steps = LossRetryMath.RetrySteps(TuningDefaults.LossRetryQuantizerSteps, lastKeyframeSize, keyframeAtCeiling, toBudget);
        int maxQuantizer = LossRetryMath.QuantizerFor(TuningDefaults.EncoderQMax, steps);
        if (maxQuantizer == 0)
        {
            return;
        }

        lock (escalationLock)
        {
            if (escalatedBudget != 0 || disposed)
            {
                return;
            }

            ceiling.SetQualityHint(maxQuantizer);
            // The re-arm count and hold time are worked out only when nothing is armed. Re-arming
            // while armed only moves lastProbeTick2, which pushes the release later.
            // lastRecoveryTick holds that hold duration in ms.
            if (lastProbeTick2 == 0L)
            {
                lossRetryRearms = LossRetryMath.NextRearmCount(now, lastCleanTick, lossRetryRearms);
                lastRecoveryTick = LossRetryMath.HoldMs(TuningDefaults.LossRetryHoldMs(), lossRetryRearms);
            }

            lastProbeTick2 = now;
        }

        diagnostics.Note(
            $"loss retry armed: keyframe budget {fromBudget / 1024}KB -> {toBudget / 1024}KB on loss; the next " +
            $"keyframe that goes out anyway carries it at qmax {maxQuantizer} (base {TuningDefaults.EncoderQMax}), together " +
            "with any rate cut, and nothing rebuilds for it alone; released after " +
            $"{lastRecoveryTick / 1000L}s without another loss cut (3.5.29)" +
            (lastRecoveryTick > 4000L ? $"; re-armed {lossRetryRearms} time(s) within 60s of a release (3.5.45)" : "") +
            (steps > TuningDefaults.LossRetryQuantizerSteps ? $"; {steps} steps: the last keyframe was {lastKeyframeSize / 1024}KB at the ceiling (3.5.31)" : ""));
    }

    /// <summary>
    /// Releases when the hold has passed since the last arm. Example: hold 4000 and armed at 10000
    /// gives no release at 13000 and a release at 14000. lastCleanTick feeds the next re-arm count.
    /// If the ladder is active, the armed state is cleared but the ceiling is left to the ladder.
    /// </summary>
    private void ReleaseLossRetry(long now)
    {
        if (lastProbeTick2 == 0L || now - lastProbeTick2 < lastRecoveryTick)
        {
            return;
        }

        bool released;
        long holdMs = lastRecoveryTick;
        lock (escalationLock)
        {
            lastProbeTick2 = 0L;
            lastCleanTick = now;
            released = escalatedBudget == 0 && !disposed;
            if (released)
            {
                ceiling.ApplyRateControl(0);
            }
        }

        diagnostics.Note(released
            ? $"loss retry released: no loss cut for {holdMs / 1000L}s; the quantizer ceiling " +
              "returns with the next keyframe, within 10s (3.5.29)"
            : "loss retry ended: the escalation ladder owns the quantizer ceiling and releases it (3.5.29)");
    }

    /// <summary>
    /// Returns true while an escalation is active but not yet quiet long enough, and false when
    /// there is none or it has just been released. The ladder state is reset under escalationLock,
    /// and the ceiling is then cleared under encoderLock; the two locks are taken one after the
    /// other, not nested.
    /// </summary>
    private bool TryReleaseEscalation(long now)
    {
        int budget;
        int steps;
        lock (escalationLock)
        {
            if (escalatedBudget == 0)
            {
                return false;
            }

            if (!BufferRules.IsDelayLong(now - lastEscalationTime))
            {
                return true;
            }

            budget = escalatedBudget;
            steps = escalationStep;
            escalatedBudget = 0;
            escalationStep = 0;
            ceilingHeld = false;
        }

        lock (encoderLock)
        {
            if (!disposed)
            {
                ceiling.ApplyRateControl(0);
            }
        }

        diagnostics.Note($"keyframe escalation released at {budget / 1024}KB after {steps} step(s) — no viewer " +
                         "has reported a holed keyframe for 4s; the budget " +
                         "policy takes over and grows back through the gate (B44); the quantizer ceiling returns with " +
                         "the next keyframe, within 10s");
        return false;
    }
}
