/*
 * Handles recovery on the viewer side of a WebRTC video session. It reacts to host control
 * messages such as golden-picture checks and keyframe deferrals. For each loss burst it chooses
 * between a packet NACK, a keyframe request or silence. Keyframe requests go through a backoff
 * that queues a timed retry instead of dropping them. Above that it escalates through ICE restart,
 * peer-only rebuild or full transport recovery; the rebuild paths first claim nackScheduler and
 * bail out once disposed is set. Most checks hand a small state object to Task.Run, while shared
 * counters and maps use Interlocked/Volatile or the framesLock, nackLock and sendLock locks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using Activity;
using Diagnostics;
using IceCandidates;
using AgentPipeClient;

namespace Streaming.Host;

internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
{
    /// <summary>
    /// Parses the host's golden-check message and stores it as the pending recovery entry. An empty
    /// payload, malformed JSON, a missing Cells field or a hash that FrameHashing.ParseHash rejects
    /// each return quietly. Only malformed JSON is logged, and only at trace level, so a bad
    /// message never reaches the comparison state.
    /// </summary>
    private void HandleGoldenCheck(ControlEnvelope env)
    {
        if (string.IsNullOrEmpty(env.PayloadJson))
        {
            return;
        }

        GoldenCheckDto? check;
        try
        {
            // Deserialized with the settings held by ControlChannel.PayloadJson, the same ones
            // HandleKeyFrameDeferred uses for its payload.
            check = JsonSerializer.Deserialize<GoldenCheckDto>(env.PayloadJson, VeldeVia.Engine.Services.ControlChannel.PayloadJson);
        }
        catch (Exception ex)
        {
            logger.LogTrace(ex, "[host {Host}] Malformed golden check", hostId);
            return;
        }

        string? cells = check?.Cells;
        if (cells == null)
        {
            return;
        }

        byte[]? decoded = FrameHashing.ParseHash(cells);
        if (decoded == null)
        {
            return;
        }

        lock (framesLock)
        {
            // The tuple holds the RTP timestamp, the decoded cell bytes, the receipt tick, the
            // host's golden stamp and its golden cells. It replaces any earlier pending entry. The
            // receipt tick (Item3) is what CompareGoldenPictures uses to expire it. Writing and
            // comparing under the one framesLock keeps the pair from changing between the two
            // steps.
            pendingCursor = (check!.RtpTimestamp, decoded, Environment.TickCount64, check.GoldenStamp, check.GoldenCells);
            // The comparison runs at once. If no decoder snapshot for this timestamp exists yet,
            // the entry waits until a later call pairs it or it ages out.
            CompareGoldenPictures();
        }
    }

    /// <summary>
    /// Matches the host's recovery picture against the reference the decoder holds for the
    /// same RTP timestamp. A mismatch asks for a keyframe and turns golden recovery off.
    /// </summary>
    private void CompareGoldenPictures()
    {
        // Each half older than 3000 ms is discarded first, so a host check and a decoder snapshot
        // from different moments cannot pair. Example: a snapshot taken at tick 10000 and checked
        // at 13500 is 3500 ms old, so it is cleared and nothing is compared.
        long now = Environment.TickCount64;
        if (goldenSnapshot is { } staleSnapshot && now - staleSnapshot.Item3 > 3000)
        {
            goldenSnapshot = null;
        }
        if (pendingCursor is { } staleRecovery && now - staleRecovery.Item3 > 3000)
        {
            pendingCursor = null;
        }
        // Both halves must be present and carry the same RTP timestamp (Item1). Otherwise
        // whichever half exists stays and waits for its partner.
        if (goldenSnapshot is not { } decoded
            || pendingCursor is not { } recovery
            || decoded.Item1 != recovery.Item1)
        {
            return;
        }
        // Both halves are consumed before comparing, so each pair is compared at most once.
        // cursorSeq counts the comparisons made.
        goldenSnapshot = null;
        pendingCursor = null;
        cursorSeq++;

        (uint recoveryTs, byte[] hostCells, _, uint hostStamp, string? hostGoldenCells) = recovery;
        (_, byte[] decodedCells, _, int keyIndex, uint referenceTs, long referenceAgeMs, string? referenceCells) = decoded;

        // The distance is the number of differing bytes between the host's and the decoder's cell
        // hashes. FrameHashing.IsWithinDistance decides whether that count still counts as a
        // match.
        int differing = FrameHashing.CountDifferentBytes(hostCells, decodedCells);
        if (FrameHashing.IsWithinDistance(differing))
        {
            // A match is only logged for the first three comparisons and then every 20th, e.g. 1,
            // 2, 3, 20, 40, 60.
            if (cursorSeq <= 3 || cursorSeq % 20 == 0)
            {
                diagnosticLog.Note(
                    $"golden recovery checked: keyidx {keyIndex} matches the host's source " +
                    $"({differing} of 64 cells off), {cursorSeq} checked this session (3.7.0 B155)");
            }
            return;
        }

        connected = true;
        // On a mismatch the held reference slots are cleared and needsResync is set before the
        // keyframe request. The request uses force false, so it still goes through
        // RequestKeyFrame's backoff and may be queued rather than sent at once.
        ClearReferenceSlots();
        needsResync = true;
        logger.LogWarning("[host {Host}] Golden recovery picture did not match the host's source ({Off} cells off) - asking for a keyframe and not using golden recovery again this session (3.7.0 B155)", hostId, differing);
        diagnosticLog.Note(
            $"golden recovery MISMATCH: keyidx {keyIndex}, {differing} of 64 cells off the host's source - keyframe " +
            "requested, golden recovery off for this session (3.7.0 B155)");
        // The detail note records both hashes in base32, plus the timestamps and ages of the
        // reference each side started from. A missing golden cells string shows as "-".
        diagnosticLog.Note(
            $"golden recovery MISMATCH detail: recovery ts={recoveryTs} host cells={FrameFingerprint.EncodeBase32(hostCells)} " +
            $"decoded cells={FrameFingerprint.EncodeBase32(decodedCells)}; the reference here came from ts={referenceTs} {referenceAgeMs}ms before it, cells={referenceCells ?? "-"}; the host's from ts={hostStamp}, " +
            $"cells={hostGoldenCells ?? "-"} (3.7.1 B155)");
        RequestKeyFrame(force: false);
    }

    /// <summary>
    /// Only records in the diagnostic log how long the host has deferred our keyframe and on which
    /// lane. No timer, backoff or counter is changed here.
    /// </summary>
    private void HandleKeyFrameDeferred(ControlEnvelope env)
    {
        if (string.IsNullOrEmpty(env.PayloadJson))
        {
            return;
        }

        KeyFrameDeferredDto? info;
        try
        {
            info = JsonSerializer.Deserialize<KeyFrameDeferredDto>(env.PayloadJson, VeldeVia.Engine.Services.ControlChannel.PayloadJson);
        }
        catch (Exception ex)
        {
            logger.LogTrace(ex, "[host {Host}] Malformed keyframe deferral", hostId);
            return;
        }

        if (info is null)
        {
            return;
        }

        diagnosticLog.Note($"host deferred our keyframe {info.DueInMs}ms ({(info.Lane ? "isolation lane" : "shared stream")}; 3.5.36)");
    }

    /// <summary>
    /// Handles a loss burst of count packets starting at firstSequence. It first re-tunes the NACK
    /// grace. CaptureSizing.ChooseCaptureMode then picks an action from the burst size, earlier
    /// requests for this burst, the RTT estimate and whether the burst is newer than the last
    /// decoded frame. Value2 stays quiet, Value1 asks for a keyframe, Value0 sends a NACK, and any
    /// other value does nothing.
    /// </summary>
    private void RequestNack(ushort firstSequence, int count)
    {
        // The jitter field is read once, so every later step works on the same buffer even if the
        // field changes meanwhile. With no buffer there is nothing to repair.
        ReorderBuffer<FramePacket>? buffer = jitter;
        if (buffer == null)
        {
            return;
        }

        ApplyNackGrace(buffer);

        int priorBursts;
        lock (nackLock)
        {
            // TryGetValue leaves priorBursts at 0 when this burst has not been requested before.
            retryCounts.TryGetValue(firstSequence, out priorBursts);
        }

        double estimatedRttMs = diagnosticLog.CurrentRttMs();

        // newerThanReference compares the burst's first sequence with lastDecodedFrame, using
        // answerCount as the flag input. The keyframe-hold choice further down reuses it.
        bool newerThanReference = SequenceCompare.IsNewerWithFlag(firstSequence, Volatile.Read(ref lastDecodedFrame), Volatile.Read(ref answerCount));

        ChannelRole decision = CaptureSizing.ChooseCaptureMode(count, priorBursts, estimatedRttMs, newerThanReference);
        if (decision == ChannelRole.Value2)
        {
            diagnosticLog.RepairRequestReason("policyQuiet");
            return;
        }

        if (decision == ChannelRole.Value1)
        {
            diagnosticLog.RepairRequestReason("policyKeyFrame");
            RequestKeyFrame();
            return;
        }

        if (decision != ChannelRole.Value0)
        {
            return;
        }

        ControlChannel? channel = controlChannel;
        // Without an open control channel a NACK cannot be sent. The fallback is a keyframe
        // request, which RequestKeyFrame can still deliver as an RTCP PLI.
        if (channel is null || !channel.IsOpen)
        {
            diagnosticLog.RepairRequestReason("noChannel");
            RequestKeyFrame();
            return;
        }

        long nowMs = Environment.TickCount64;

        lock (nackLock)
        {
            // The retry count is kept per first sequence, and a send time is stamped for every
            // sequence in the burst. The ushort cast wraps: firstSequence 65534 with count 3
            // stamps 65534, 65535 and 0.
            retryCounts[firstSequence] = priorBursts + 1;
            for (int index = 0; index < count; index++)
            {
                nackSentTicks[(ushort)(firstSequence + index)] = nowMs;
            }
        }

        // The reorder window is extended to a clamped size derived from its current window before
        // the NACK goes out.
        buffer.ExtendWindow(CaptureSizing.ClampDimension(buffer.Window));
        // With RTT-sized hold on, the hold is bounded below by the tracker's jitter limit and
        // above by its bitrate cap. The larger keyframe variant applies only when
        // KeyFrameRepairHold is on, answerCount is above zero and the burst is not newer than the
        // last decoded frame.
        if (TuningDefaults.RttSizedRepairHold)
        {
            double elapsedMs = ElapsedMs();
            double lowerBound = latencyTracker.JitterLimit(elapsedMs);
            double upperBound = latencyTracker.BitrateCap(elapsedMs);

            bool keyframeHold = TuningDefaults.KeyFrameRepairHold
                                && Volatile.Read(ref answerCount) > 0
                                && !newerThanReference;

            int holdMs = keyframeHold
                ? CaptureSizing.ComputeCappedLargeSize(buffer.CurrentHeldFor, lowerBound, upperBound)
                : CaptureSizing.ComputeCappedSize(buffer.CurrentHeldFor, lowerBound, upperBound);

            // A hold of zero or less leaves the buffer's run maximum untouched and logs nothing.
            if (holdMs > 0)
            {
                buffer.RecordRunMax(holdMs);

                if (keyframeHold)
                {
                    LogKeyframeRepairHold(holdMs, lowerBound, upperBound);
                }
                else
                {
                    LogRepairHold(buffer.EffectiveWindow, lowerBound, upperBound);
                }
            }
        }

        try
        {
            // The send is not awaited, so the empty catch only swallows a synchronous throw, which
            // also skips the accounting below.
            channel.SendControlAsync(
                ControlMessageKind.PacketNack,
                new PacketNackDto
                {
                    FromSequence = firstSequence,
                    Count = count,
                    AcceptBatch = true,
                    AcceptVideoRepair = true,
                });

            diagnosticLog.RepairRequestAccepted(count);
            diagnosticLog.RepairRequestReason("nack");
            // lastSendTick accumulates the number of packets requested. ApplyNackGrace swaps it
            // out as the "requested" total for its 10 s window.
            Interlocked.Add(ref lastSendTick, count);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-sizes the NACK grace window from measured outcome: how many of the requested packets
    /// turned out to have arrived already decides whether the hold grows or shrinks.
    /// </summary>
    private void ApplyNackGrace(ReorderBuffer<FramePacket> buffer)
    {
        // Hold timing uses TickCount64 milliseconds, like every other tick comparison in this
        // class.
        long nowMs = Environment.TickCount64;
        // The first call only starts the 10 s measurement window and changes nothing.
        if (ackTimeoutTick == 0)
        {
            ackTimeoutTick = nowMs;
            return;
        }

        // Re-tuning runs at most once per 10000 ms. Calls in between return at once, leaving the
        // counters to keep accumulating.
        if (nowMs - ackTimeoutTick < 10000)
        {
            return;
        }

        ackTimeoutTick = nowMs;
        // Both tallies are read and zeroed atomically, so the next window starts from zero.
        // lastAckTick serves here as the count of requested packets that had already arrived.
        long requested = Interlocked.Exchange(ref lastSendTick, 0);
        long alreadyArrived = Interlocked.Exchange(ref lastAckTick, 0);

        int floorMs = TuningDefaults.NackGraceFloorMs;
        // The current value is the hold ceiling raised to the floor, e.g. ceiling 40 with floor 60
        // gives 60. ComputeTrendSize receives the raw ceiling.
        int currentMs = Math.Max(buffer.HoldCeiling, floorMs);

        // lossCount is passed by reference, so the hysteresis keeps its state across successive 10
        // s windows.
        int nextMs = CaptureSizing.ApplyHysteresis(currentMs, CaptureSizing.ComputeTrendSize(buffer.HoldCeiling, floorMs, requested, alreadyArrived), ref lossCount);
        // An unchanged result writes nothing and adds no diagnostic note.
        if (nextMs == currentMs)
        {
            return;
        }

        buffer.HoldCeiling = nextMs;
        diagnosticLog.Note($"nack grace {currentMs} -> {nextMs} ms ({alreadyArrived} of {requested} requested packet(s) came back redundant in the last 10s)");
    }

    /// <summary>
    /// Abandons NACK repair for a burst: it sets needsResync and asks for a keyframe. It then caps
    /// the NACK bookkeeping. Past 256 retry entries or 24576 send-time entries the map is cleared
    /// outright, not trimmed, so all retry history is lost at that point.
    /// </summary>
    private void GiveUpBurst(int firstSequence)
    {
        diagnosticLog.RepairGivenUp(firstSequence);
        needsResync = true;
        diagnosticLog.RepairRequestReason("burstGiveUp");
        RequestKeyFrame();

        lock (nackLock)
        {
            if (retryCounts.Count > 256)
            {
                retryCounts.Clear();
            }

            if (nackSentTicks.Count > 24576)
            {
                nackSentTicks.Clear();
            }
        }
    }

    /// <summary>
    /// A sequence jump is treated as loss rather than reordering. needsResync holds the picture,
    /// and a keyframe is requested through the normal backoff.
    /// </summary>
    private void HandleStreamRebase(int jump)
    {
        logger.LogInformation("[host {Host}] Video RTP sequence jumped {Packets} packets - treated as lost, holding the picture until a keyframe (3.5.49)",
            hostId, jump);

        diagnosticLog.Note($"stream rebased: sequence jumped {jump} packets - taken as loss, picture held until a keyframe (3.5.49)");
        diagnosticLog.StreamRebased();

        needsResync = true;
        diagnosticLog.RepairRequestReason("rebased");
        RequestKeyFrame();
    }

    /// <summary>
    /// Backoff before a request: force gives 0, and before the first decoded keyframe a flat 1000
    /// ms applies. After that it is 600 &lt;&lt; min(answerCount, 3), capped at 2500. Worked
    /// values: answerCount 0 gives 600, 1 gives 1200, 2 gives 2400, and 3 or more gives 4800,
    /// capped to 2500.
    /// </summary>
    private void RequestKeyFrame(bool force = false)
    {
        long nowMs = Environment.TickCount64;

        int backoffMs;
        if (force)
        {
            backoffMs = 0;
        }
        else if (!firstKeyframeDecoded)
        {
            backoffMs = 1000;
        }
        else
        {
            int level = Math.Min(Volatile.Read(ref answerCount), 3);
            backoffMs = Math.Min(600 << level, 2500);
        }

        // Inside the backoff the request is counted as suppressed and queued for the time left.
        // Example: a 1200 ms backoff with the last request 500 ms ago queues it for 700 ms.
        if (nowMs - lastActivityTick < backoffMs)
        {
            diagnosticLog.RepairRequestReason("kfSuppressed");
            Interlocked.Increment(ref resumeCount);
            QueueKeyFrameRequest(backoffMs - (nowMs - lastActivityTick));
            return;
        }

        // A request going out now cancels any queued one, so the timer cannot add a second request
        // right after.
        CancelQueuedKeyFrame();

        bool requested = false;

        if (controlChannel is { IsOpen: true } channel)
        {
            // Each counter is exchanged to zero, so every demand reports only what built up since
            // the last demand sent. With the channel closed they are not reset and carry forward
            // to the next one. UndeliveredBytes is filled only when undelivered is above zero.
            int undelivered = Interlocked.Exchange(ref acceptedHoledKeyframes, 0);
            KeyFrameDemandDto demand = new KeyFrameDemandDto
            {
                Suppressed = Interlocked.Exchange(ref resumeCount, 0),
                Queued = Interlocked.Exchange(ref probeCount, 0),
                Unanswered = Volatile.Read(ref answerCount),
                Undelivered = undelivered,
                UndeliveredBytes = undelivered > 0 ? Volatile.Read(ref errorCount) : 0,
                GoldenAware = TuningDefaults.GoldenRecovery
            };

            // Held golden references and their stamps are attached only when
            // BuildReferenceSnapshot returns a snapshot.
            if (BuildReferenceSnapshot() is { } held)
            {
                demand.HeldGoldens = held.Item1;
                demand.HeldGoldenStamps = held.Item2;
            }

            channel.SendControlAsync(ControlMessageKind.RequestKeyFrame, demand);
            requested = true;
        }

        try
        {
            // An RTCP PLI is sent whenever the peer has a remote video track with a known SSRC,
            // independent of the control channel. Both paths can fire for one request. An SSRC of
            // 0 means no remote track is known, and a missing local track sends 0 as the sender
            // SSRC.
            RTCPeerConnection? pcForPli = peerConnection;
            MediaStreamTrack? remoteTrack = pcForPli?.VideoStream?.RemoteTrack;
            uint mediaSsrc = remoteTrack?.Ssrc ?? 0;

            if (pcForPli != null && mediaSsrc != 0)
            {
                pcForPli.SendRtcpFeedback(
                    SDPMediaTypesEnum.video,
                    new RTCPFeedback(
                        pcForPli.VideoStream.LocalTrack?.Ssrc ?? 0,
                        mediaSsrc,
                        PSFBFeedbackTypesEnum.PLI));

                requested = true;
            }
        }
        catch
        {
        }

        // Only a request that actually went out restarts the backoff timer and raises answerCount,
        // which lengthens the next backoff.
        if (requested)
        {
            lastActivityTick = nowMs;
            // When SequenceCompare.IsNewerFlag holds for the current answerCount and baseline
            // setting, lastDecodedFrame is moved to lastFrameIndex before the count is raised.
            if (SequenceCompare.IsNewerFlag(Volatile.Read(ref answerCount), TuningDefaults.BaselineKeyFramesEnabled))
            {
                Volatile.Write(ref lastDecodedFrame, Volatile.Read(ref lastFrameIndex));
            }
            Interlocked.Increment(ref answerCount);
            diagnosticLog.RepairRequest();
        }
    }

    /// <summary>
    /// candidateCount acts as a 0/1 flag, so only the first caller arms the timer. Later callers
    /// return while a request is queued. The delay is clamped to at least 1 ms. The timer is
    /// one-shot (period Infinite), created on first use and re-armed after that.
    /// </summary>
    private void QueueKeyFrameRequest(long delayMs)
    {
        if (Interlocked.CompareExchange(ref candidateCount, 1, 0) != 0)
        {
            return;
        }

        long dueMs = delayMs < 1 ? 1 : delayMs;
        try
        {
            lock (sendLock)
            {
                // Checked under sendLock so no timer is created or re-armed once disposed is set.
                // The flag is reset so the state stays consistent.
                if (disposed)
                {
                    Volatile.Write(ref candidateCount, 0);
                    return;
                }

                if (inputTimer == null)
                {
                    inputTimer = new Timer(OnTimerElapsed, null, dueMs, Timeout.Infinite);
                }
                else
                {
                    inputTimer.Change(dueMs, Timeout.Infinite);
                }
            }

            diagnosticLog.RepairRequestReason("kfQueued");
            Interlocked.Increment(ref probeCount);
            logger.LogDebug("Keyframe request held back for {DelayMs} ms and queued rather than dropped (B36)", dueMs);
        }
        catch (ObjectDisposedException)
        {
            // A timer disposed between the check and Change leaves nothing queued, so the flag is
            // cleared to allow later queueing.
            Volatile.Write(ref candidateCount, 0);
        }
    }

    /// <summary>
    /// Clears the queued flag before calling RequestKeyFrame. If the backoff is still running, that
    /// call can queue a fresh retry instead of being turned away. Exceptions are logged as warnings
    /// and not rethrown.
    /// </summary>
    private void ReleaseQueuedKeyFrame()
    {
        Volatile.Write(ref candidateCount, 0);
        if (disposed)
        {
            return;
        }

        try
        {
            RequestKeyFrame();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Queued keyframe request failed");
        }
    }

    /// <summary>
    /// Interlocked.Exchange both clears the flag and reports whether anything was queued. When
    /// nothing was, the lock and the timer are skipped. The timer is only stopped, not disposed, so
    /// QueueKeyFrameRequest can reuse it.
    /// </summary>
    private void CancelQueuedKeyFrame()
    {
        if (Interlocked.Exchange(ref candidateCount, 0) == 0)
        {
            return;
        }

        try
        {
            lock (sendLock)
            {
                inputTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void StartConnection()
    {
        RTCPeerConnection? pc = peerConnection;
        // MapConnectionState and ReconnectDecision.Decide turn the peer state and offer age into
        // one of the cases below.
        RtcConnectionState? state = pc == null ? null : MapConnectionState(pc.connectionState);
        // offerAgeMs is null when no offer is outstanding, meaning the offer was sent no later than
        // the last answer.
        long? offerAgeMs = offerSentTicks <= answerTicks ? null : Environment.TickCount64 - offerSentTicks;

        // Value3 ignores the call, resetting probeAnswers only when an offer is outstanding.
        // Value2 re-offers without resetting. Value1 resets the connection and falls through to
        // start. Any other result just starts the offer loop.
        switch (ReconnectDecision.Decide(reconnecting, state, offerAgeMs))
        {
            case AgentPipeClient.TaskStatus.Value3:
                if (offerAgeMs.HasValue)
                {
                    probeAnswers = 0;
                }
                logger.LogWarning("StartConnection called again but already started and the peer is {State}, ignoring", state?.ToString() ?? "absent");
                return;
            case AgentPipeClient.TaskStatus.Value2:
                // offerAgeMs is used here with the null-forgiving operator, so Value2 is only
                // reached with an offer outstanding.
                logger.LogInformation("Session ready arrived while our offer had gone unanswered for {Age:0.0}s (peer {State}) — the host never saw it; offering again", offerAgeMs!.Value / 1000d, state);
                probeAnswers = 0;
                _ = RunOfferLoopAsync();
                return;
            case AgentPipeClient.TaskStatus.Value1:
                logger.LogInformation("Session ready arrived while the peer was {State} — treating it as a re-join and rebuilding, rather than ignoring it as a duplicate", state);
                ResetConnection();
                break;
        }

        reconnecting = true;
        _ = RunOfferLoopAsync();
    }

    /// <summary>
    /// Runs an OfferWatchdog for this peer and offer time on the thread pool. The returned task is
    /// not kept or awaited.
    /// </summary>
    private void StartPeerTask(RTCPeerConnection peer, long offerTicks)
    {
        OfferWatchdog watchdog = new OfferWatchdog
        {
            host = this,
            peer = peer,
            offerTicks = offerTicks
        };
        Task.Run(watchdog.RunAsync);
    }

    public void Renegotiate()
    {
        // Renegotiation needs both a peer and the reconnecting flag that StartConnection and
        // RebuildPeerOnly set. Otherwise it only logs at debug level.
        if (peerConnection == null || !reconnecting)
        {
            logger.LogDebug("Renegotiate: no active connection, ignoring");
            return;
        }

        logger.LogInformation("Triggering SDP renegotiation (mode={Mode})", settings.Current.Mode);
        _ = RunOfferLoopAsync();
    }

    /// <summary>
    /// Clears per-peer state before building a new peer. Zeroing answerCount and setting
    /// firstKeyframeDecoded false means the next keyframe backoff is the flat 1000 ms until a
    /// keyframe decodes. The queued keyframe is cancelled first, and the rebuild task is kept in
    /// loopTask. A completion watcher is then started from the current tick.
    /// </summary>
    public void ResetConnection()
    {
        reconnecting = false;
        firstKeyframeDecoded = false;
        needsResync = false;
        reorderGapOpen = false;
        Interlocked.Exchange(ref damagedReferenceSince, 0);
        ClearReferenceSlots();
        Interlocked.Exchange(ref answerCount, 0);
        Volatile.Write(ref lastDecodedFrame, -1);
        Interlocked.Exchange(ref droppedFrames, 0);
        decodedFrames = 0;
        CancelQueuedKeyFrame();
        probeAnswers = 0;
        loopTask = RebuildPeerAsync();
        logger.LogInformation("Connection state reset: rebuilding peer connection; StartConnection can be called again");
        ScheduleVerify(Environment.TickCount64);
    }

    /// <summary>
    /// Re-checks that media is actually flowing once a route change (e.g. a Wi-Fi to
    /// Ethernet swap) has had time to settle. Only a connected peer is checked.
    /// </summary>
    public void VerifyMediaAfterRouteChange()
    {
        if (disposed)
        {
            return;
        }

        RTCPeerConnection? peer = peerConnection;
        if (peer == null)
        {
            return;
        }

        if (peer.connectionState != RTCPeerConnectionState.connected)
        {
            return;
        }

        // lastVideoTicks is sampled before the keyframe request, giving the check a starting mark
        // to compare later video arrival against.
        RouteChangeMediaCheck check = new RouteChangeMediaCheck
        {
            host = this,
            peer = peer,
            frameMarkAtStart = Volatile.Read(ref lastVideoTicks)
        };
        RequestKeyFrame();
        Task.Run(check.RunAsync);
    }

    /// <summary>
    /// Gates run in order. A disposed service does nothing. Unless forced, an ICE restart started
    /// under 5 s ago defers to that restart. Unless forced or skipBackoff, the transport backoff
    /// must have run out; when it has not, a supplied peer gets a deferred retry and a null peer
    /// drops the request. Finally nackScheduler must grant a claim.
    /// </summary>
    private void RecoverTransport(bool force = false, bool skipBackoff = false, string? reason = null, RTCPeerConnection? peer = null)
    {
        if (disposed)
        {
            return;
        }

        long nowMs = Environment.TickCount64;
        if (!force && IsPeerRecentlyRestarted(peerConnection))
        {
            logger.LogInformation("[host {Host}] Transport recovery deferred: an ICE restart is in flight and rebuilds by itself if it fails", hostId);
            return;
        }

        if (!force && !skipBackoff)
        {
            int waitMs = TransportBackoff.RemainingMs(nowMs, loopStartTick);
            if (waitMs > 0)
            {
                if (peer != null)
                {
                    DeferTransportRecovery(peer, waitMs, reason);
                }
                return;
            }
        }

        if (!nackScheduler.TryClaim(force, out ProbeState claim))
        {
            logger.LogInformation("[host {Host}] Transport recovery not started ({Why}): {Claim} requested {Age} ms ago is still in flight on this peer",
                hostId, reason ?? "transport failed", ClaimDescriber.Describe(claim), nackScheduler.ElapsedInState);
            return;
        }

        // loopStartTick records this start, and TransportBackoff measures the next wait from it.
        // The signaling recycle is fired without awaiting.
        loopStartTick = nowMs;
        logger.LogWarning("[host {Host}] WebRTC transport failed — starting automatic reconnect (signaling recycle + fresh peer)", hostId);
        _ = signaling.ForceRecycleAsync();
    }

    /// <summary>
    /// Rebuilds only the peer on the existing signaling connection, after winning a non-forced
    /// nackScheduler claim. ResetConnection clears reconnecting, so it is set again before the new
    /// offer loop starts.
    /// </summary>
    private void RebuildPeerOnly(string why)
    {
        if (disposed)
        {
            return;
        }

        if (!nackScheduler.TryClaim(false, out ProbeState claim))
        {
            logger.LogInformation("[host {Host}] Peer-only rebuild not started ({Why}): {Claim} requested {Age} ms ago is still in flight on this peer",
                hostId, why, ClaimDescriber.Describe(claim), nackScheduler.ElapsedInState);
            return;
        }

        loopStartTick = Environment.TickCount64;
        logger.LogWarning("[host {Host}] {Why} - peer-only rebuild: a fresh peer offers on the same signaling connection and the host replaces its peer (no signaling recycle)", hostId, why);
        diagnosticLog.Note("peer-only rebuild: " + why);
        signaling.NoteRecoveryStep("peer-only rebuild");
        ResetConnection();
        reconnecting = true;
        _ = RunOfferLoopAsync();
    }

    /// <summary>
    /// The state object is built before the check but only used when a task is started.
    /// </summary>
    private void DeferTransportRecovery(RTCPeerConnection peer, int debounceMs, string? why)
    {
        DeferredRecoveryState recovery = new DeferredRecoveryState
        {
            debounceMs = debounceMs,
            host = this,
            peer = peer,
            reason = why
        };

        // standbyConnection remembers the peer with a deferred retry. A second deferral for the
        // same peer starts no second task.
        if (Interlocked.Exchange(ref standbyConnection, peer) == peer)
        {
            return;
        }

        logger.LogInformation("[host {Host}] Transport recovery deferred {Ms} ms: the last one started under {Window} ms ago - will retry then if this peer is still down",
            hostId, debounceMs, 5000);
        Task.Run(recovery.RunAsync);
    }

    /// <summary>
    /// Evaluated on every read, so changes to either environment variable take effect on the next
    /// decision. KeepPeerPolicy.IsIceRestartAllowed weighs the enable and disable variables.
    /// </summary>
    private static bool IsIceRestartEnabled =>
        KeepPeerPolicy.IsIceRestartAllowed(
            ProductBinaries.GetEnvironmentVariable("VELDEVIA_ENABLE_ICE_RESTART"),
            ProductBinaries.GetEnvironmentVariable("VELDEVIA_DISABLE_ICE_RESTART"));

    private bool IsPeerRecentlyRestarted(RTCPeerConnection? peer)
    {
        // True only for the peer marked by RestartIce, and only while its restart began less than
        // 5000 ms ago.
        return peer != null
               && pendingConnection == peer
               && Environment.TickCount64 - Interlocked.Read(ref pendingSinceTick) < 5000;
    }

    private void HandleSignalingResumed(SignalingResumeInfo info)
    {
        if (disposed)
        {
            return;
        }

        RTCPeerConnection? peer = peerConnection;
        // A peer counts as having carried media only if an answer was applied after it was set
        // up.
        bool carriedMedia = peer != null && answerTicks > peerCreatedTicks;
        bool peerConnected = peer != null && peer.connectionState == RTCPeerConnectionState.connected;
        long lastVideoTick = Volatile.Read(ref lastVideoTicks);
        // With no video ever received, sinceVideoMs is long.MaxValue, which the log shows as
        // "never".
        long sinceVideoMs = lastVideoTick == 0 ? long.MaxValue : Environment.TickCount64 - lastVideoTick;
        bool iceRestartEnabled = IsIceRestartEnabled;
        ProbeLevel level = KeepPeerPolicy.Decide(carriedMedia, peerConnected, sinceVideoMs, info.NetworkChanged, !iceRestartEnabled);

        logger.LogInformation(
            "[host {Host}] Signaling resumed ({Cause}); the host kept the peer - {Action} (peer {State}, last video {Since} ms ago, network {Net}; {Mode})",
            hostId,
            info.Cause,
            KeepPeerPolicy.DescribeAction(level),
            peer?.connectionState.ToString() ?? "absent",
            sinceVideoMs == long.MaxValue ? "never" : sinceVideoMs.ToString(),
            info.NetworkChanged ? "changed" : "unchanged",
            KeepPeerPolicy.DescribeMode(iceRestartEnabled));
        diagnosticLog.Note("signaling resumed, host kept the peer: " + KeepPeerPolicy.DescribeAction(level));
        signaling.NoteRecoveryStep("peer check after resume: " + KeepPeerPolicy.DescribeAction(level));

        // Value0 keeps the peer as it is. Value1 keeps it and runs a delayed check. Value2 tries
        // an ICE restart. Every other level rebuilds, skipping the transport backoff but not the
        // ICE-restart or claim gates.
        switch (level)
        {
            case ProbeLevel.Value0:
                signaling.SetRecoveryPath("kept");
                return;
            case ProbeLevel.Value1:
                signaling.SetRecoveryPath("kept");
                CheckPeerAfterResume(peer!);
                return;
            case ProbeLevel.Value2:
                RestartIce("signaling resumed and the peer's path is in doubt");
                return;
            default:
                signaling.SetRecoveryPath("rebuild");
                signaling.NoteRecoveryStep("rebuild after resume");
                RecoverTransport(false, true, "signaling resumed and the peer's path is in doubt", null);
                return;
        }
    }

    /// <summary>
    /// Asks for a keyframe first, then starts the delayed step with the current tick as its start.
    /// New video from that keyframe can then show whether the kept peer still carries media.
    /// </summary>
    private void CheckPeerAfterResume(RTCPeerConnection peer)
    {
        DelayedRecoveryStep step = new DelayedRecoveryStep
        {
            host = this,
            peer = peer,
            startedTicks = Environment.TickCount64
        };
        RequestKeyFrame();
        Task.Run(step.RunAsync);
    }

    private void RestartIce(string why)
    {
        if (disposed)
        {
            return;
        }

        RTCPeerConnection? peer = peerConnection;
        // With no peer, or ICE restart disabled, this falls back to a rebuild that skips the
        // backoff.
        if (peer == null || !IsIceRestartEnabled)
        {
            logger.LogInformation("[host {Host}] Rebuilding the peer ({Why}) - {Mode}",
                hostId, why, peer == null ? "no peer to restart" : KeepPeerPolicy.DescribeMode(false));
            signaling.SetRecoveryPath("rebuild");
            signaling.NoteRecoveryStep("rebuild (no ICE restart)");
            RecoverTransport(false, true, why, null);
            return;
        }

        if (!nackScheduler.TryClaimRestart(out ProbeState claim))
        {
            logger.LogInformation("[host {Host}] Not restarting ICE ({Why}): {Claim} is already in flight on this peer ({Age} ms ago)",
                hostId, why, ClaimDescriber.Describe(claim), nackScheduler.ElapsedInState);
            return;
        }

        long startedAt = Environment.TickCount64;
        // Marking pendingConnection makes RecoverTransport defer non-forced recovery for this peer
        // for the next 5000 ms.
        pendingConnection = peer;
        Interlocked.Exchange(ref pendingSinceTick, startedAt);
        signaling.SetRecoveryPath("ice-restart");
        signaling.NoteRecoveryStep("ICE restart on the existing peer");
        logger.LogInformation("[host {Host}] Restarting ICE on the existing peer ({Why}) - keeps DTLS and the decoder; the peer is rebuilt if it has not carried video within {Ms} ms",
            hostId, why, 4500);
        diagnosticLog.Note("ice restart: " + why);

        try
        {
            // A fresh CandidateFilter with the preferred adapter replaces routeState before
            // restartIce gathers new candidates.
            routeState = new CandidateFilter(logger, settings.Current.PreferredNetworkAdapter);
            peer.restartIce();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[host {Host}] restartIce failed - rebuilding the peer instead", hostId);
            signaling.SetRecoveryPath("rebuild");
            // The fallback rebuild is forced, so the pending-restart check is bypassed.
            // pendingConnection is cleared only after that call.
            RecoverTransport(true, false, "restartIce failed", null);
            pendingConnection = null;
            return;
        }

        // probeAnswers is reset and a new offer loop carries the restarted ICE credentials. An
        // IceRestartState watcher then follows the peer from startedAt.
        probeAnswers = 0;
        _ = RunOfferLoopAsync();

        IceRestartState watcher = new IceRestartState
        {
            Host = this,
            Peer = peer,
            StartedAt = startedAt
        };
        Task.Run(watcher.RunAsync);
    }

    private void OnConnectionStateChanged(RTCPeerConnection peer)
    {
        // restartConnection remembers the last peer seen here, so only the first call per peer
        // reaches the checks below. When that first state is connected, no watcher is started for
        // that peer. The handshake sample window is passed only when the peer is the current one.
        if (restartConnection == peer)
        {
            return;
        }

        restartConnection = peer;
        if (peer.connectionState == RTCPeerConnectionState.connected)
        {
            return;
        }

        DtlsStallWatcher watcher = new DtlsStallWatcher
        {
            Host = this,
            Peer = peer,
            relayStalled = relayOnly,
            StartedAt = Environment.TickCount64,
            Handshake = peer == peerConnection ? sampleWindow : null
        };
        Task.Run(watcher.RunAsync);
    }

    private void OnHostNetworkChanged(string sessionId)
    {
        if (disposed)
        {
            return;
        }

        // Notices for another session, or not matching this host, are ignored.
        if (!MediaRecoveryPolicy.IsForThisSession(sessionId, hostId, signaling.JoinedSessionId))
        {
            return;
        }

        RTCPeerConnection? peer = peerConnection;
        if (peer == null)
        {
            logger.LogInformation("[host {Host}] The host reports its network changed; no peer to check (a rebuild is already under way)", hostId);
            return;
        }

        // A peer that is still connecting is left alone and handled by its connect watchdogs.
        if (MediaRecoveryPolicy.IsStillConnecting(peer.connectionState))
        {
            logger.LogInformation("[host {Host}] The host reports its network changed while this peer is still connecting - leaving it to the connect's own watchdogs (3.7.6)", hostId);
            diagnosticLog.Note("host network changed: peer still connecting - left to the connect");
            return;
        }

        // changedAt is taken before the keyframe request. The NetworkChangeState watcher measures
        // the path-proof time of MediaRecoveryPolicy.PathProofMs from it.
        long changedAt = Environment.TickCount64;
        logger.LogInformation("[host {Host}] The host reports its network changed - asking for a keyframe and giving the peer {Ms} ms to prove its path (peer {State})",
            hostId, MediaRecoveryPolicy.PathProofMs, peer.connectionState);
        diagnosticLog.Note("host network changed: keyframe requested to prove the path");
        RequestKeyFrame();

        NetworkChangeState watcher = new NetworkChangeState
        {
            Host = this,
            Peer = peer,
            ChangedAt = changedAt
        };
        Task.Run(watcher.RunAsync);
    }

    private void ScheduleRebuild(long startedTicks)
    {
        MediaBackWatcher watcher = new MediaBackWatcher
        {
            Host = this,
            StartedAt = startedTicks
        };

        // spareCounter is a one-shot flag: only the first call starts a MediaBackWatcher, and
        // nothing here clears it again.
        if (Interlocked.Exchange(ref spareCounter, 1) != 0)
        {
            return;
        }

        Task.Run(watcher.RunAsync);
    }

    /// <summary>
    /// Not guarded: every call, including each ResetConnection, starts another completion watcher.
    /// </summary>
    private void ScheduleVerify(long startedTicks)
    {
        RecoveryCompletionWatcher watcher = new RecoveryCompletionWatcher
        {
            Host = this,
            StartedAt = startedTicks
        };
        Task.Run(watcher.RunAsync);
    }

    /// <summary>
    /// Not guarded: each call starts its own grace watcher for the given peer.
    /// </summary>
    private void ScheduleIceCheck(RTCPeerConnection peer)
    {
        DisconnectedGraceWatcher watcher = new DisconnectedGraceWatcher
        {
            Host = this,
            Peer = peer
        };
        Task.Run(watcher.RunAsync);
    }
}
