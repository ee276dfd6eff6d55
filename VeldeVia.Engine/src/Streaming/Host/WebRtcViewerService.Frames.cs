/*
 * Turns received VP8 RTP packets and control-channel repair messages into painted frames. Live
 * packets from HandleRtpPacket and repairs from HandleControlEnvelope both go through
 * ReceivePacket into the jitter reorder buffer under jitterLock. DeliverReleased feeds the
 * released packets to the frame assembler and hands each assembled frame to ProcessFrame.
 * ProcessFrame gates the frame on keyframe, resync, integrity and gap state, decodes it under
 * decodeLock and passes the pictures to frameSink. TrackSequence keeps the set of missing sequence
 * numbers that opens and closes the reorder gap. Shared flags such as needsResync and
 * reorderGapOpen, plus two parity-indexed reference slots, link these paths, and most failures end
 * in a keyframe request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Streaming.Host;

internal partial class WebRtcViewerService : VeldeVia.Engine.Abstractions.IWebRtcViewerService, System.IAsyncDisposable
{
    /// <summary>
    /// Gives how long the current picture has been held while a resync is pending. The result is
    /// nowTick minus lastPaintTick, clamped at zero. It is 0 before any frame was delivered, when
    /// no resync is needed, or when nothing has been painted yet. Example: lastPaintTick 10000 and
    /// nowTick 10750 give 750.
    /// </summary>
    public long HeldPictureMs(long nowTick)
    {
        if (!hasDeliveredFrame || !needsResync)
        {
            return 0L;
        }
        long value = Interlocked.Read(in lastPaintTick);
        if (value == 0L)
        {
            return 0L;
        }
        return Math.Max(0L, nowTick - value);
    }

    private void UpdateHighestSequence(ushort sequence)
    {
        // highestSequence is an int so that a negative value can mean that no sequence has been
        // seen yet.
        int highest = Volatile.Read(in highestSequence);
        // The signed 16-bit difference handles wraparound. Example: highest 65530 and sequence 3
        // give (short)(3 - 65530) = 9, which is positive, so 3 counts as newer and is stored.
        if (highest < 0 || (short)(sequence - highest) > 0)
        {
            Volatile.Write(ref highestSequence, sequence);
        }
    }

    private bool IsRepairWorthwhile(ushort sequence)
    {
        // A repair is only considered when a NACK was sent for this sequence. SequenceMath decides
        // the rest from the newest sequence seen and the milliseconds elapsed since the NACK.
        bool requested;
        long sentTick;
        lock (nackLock)
        {
            requested = nackSentTicks.TryGetValue(sequence, out sentTick);
        }
        return requested && SequenceMath.IsOlderSequence(sequence, Volatile.Read(in highestSequence), true, Environment.TickCount64 - sentTick);
    }

    private void HandleRtpPacket(RTPPacket packet)
    {
        byte[] payload = packet.Payload;
        // Empty payloads are dropped before they are counted, so the RTP packet diagnostics only
        // cover packets that carry data.
        if (payload == null || payload.Length == 0)
        {
            return;
        }
        diagnosticLog.RecordRtpPacket();
        // Live packets reach the jitter buffer through ReceivePacket, the same entry point that
        // repaired packets use.
        ReceivePacket(packet.Header.SequenceNumber, packet.Header.Timestamp, packet.Header.MarkerBit == 1, payload);
    }

    private void HandleControlEnvelope(VeldeVia.Shared.Models.ControlEnvelope envelope)
    {
        // Keyframe-deferred and golden-check messages have their own handlers. Every kind other
        // than the two repair kinds is ignored.
        if (envelope.Kind == VeldeVia.Shared.Models.ControlMessageKind.KeyFrameDeferred)
        {
            HandleKeyFrameDeferred(envelope);
            return;
        }
        if (envelope.Kind == VeldeVia.Shared.Models.ControlMessageKind.GoldenCheck)
        {
            HandleGoldenCheck(envelope);
            return;
        }
        bool batched = envelope.Kind == VeldeVia.Shared.Models.ControlMessageKind.PacketRepairBatch;
        if (!batched && envelope.Kind != VeldeVia.Shared.Models.ControlMessageKind.PacketRepair)
        {
            return;
        }
        if (string.IsNullOrEmpty(envelope.PayloadJson))
        {
            return;
        }
        if (batched)
        {
            List<VeldeVia.Shared.Models.PacketRepairDto>? list;
            try
            {
                // Deserialization failures are logged at trace level only, and the envelope is
                // dropped. A batch whose Packets list is null or empty is also ignored.
                list = JsonSerializer.Deserialize<VeldeVia.Shared.Models.PacketRepairBatchDto>(envelope.PayloadJson, VeldeVia.Engine.Services.ControlChannel.PayloadJson)?.Packets;
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "[host {Host}] Malformed packet repair batch", hostId);
                return;
            }
            if (list == null || list.Count <= 0)
            {
                return;
            }
            // A batch is counted once as a repair message, and then each packet in it is applied
            // in list order.
            diagnosticLog.RecordRepairMessage(true);
            foreach (VeldeVia.Shared.Models.PacketRepairDto item in list)
            {
                ApplyPacketRepair(item);
            }
            return;
        }
        VeldeVia.Shared.Models.PacketRepairDto? packetRepairDto;
        try
        {
            packetRepairDto = JsonSerializer.Deserialize<VeldeVia.Shared.Models.PacketRepairDto>(envelope.PayloadJson, VeldeVia.Engine.Services.ControlChannel.PayloadJson);
        }
        catch (Exception ex2)
        {
            logger.LogTrace(ex2, "[host {Host}] Malformed packet repair", hostId);
            return;
        }
        if (packetRepairDto is not null)
        {
            diagnosticLog.RecordRepairMessage(false);
            ApplyPacketRepair(packetRepairDto);
        }
    }

    private void ApplyPacketRepair(VeldeVia.Shared.Models.PacketRepairDto repair)
    {
        // A missing payload, invalid base64 or an empty decoded array all discard the repair
        // without any logging.
        if (string.IsNullOrEmpty(repair.Payload))
        {
            return;
        }
        byte[] array;
        try
        {
            array = Convert.FromBase64String(repair.Payload);
        }
        catch (FormatException)
        {
            return;
        }
        if (array.Length != 0)
        {
            // The sequence is truncated to 16 bits to match RTP numbering, and a marker value of
            // exactly 1 counts as set. The packet is flagged as a repair by ReceivePacket, because
            // every insert there sets that flag.
            ReceivePacket((ushort)repair.Sequence, repair.Timestamp, repair.Marker == 1, array);
        }
    }

    private void ReceivePacket(ushort sequence, uint timestamp, bool marker, byte[] payload)
    {
        bool notLate;
        long sentTick;
        lock (jitterLock)
        {
            // Once the service is disposed or has no jitter buffer, packets are dropped under the
            // lock, so nothing reaches the assembler after teardown.
            if (jitter == null || disposed)
            {
                return;
            }
            // releasedFrames is a shared scratch list that is guarded by jitterLock. It must be
            // cleared before each Insert or Drain so DeliverReleased only sees this call's output.
            releasedFrames.Clear();
            long lateBefore = jitter.LateCount;
            jitter.Insert(sequence, new FramePacket(payload, marker, timestamp, true), Environment.TickCount64, releasedFrames);
            // The change in LateCount across the single Insert shows whether this packet arrived
            // after its window had closed.
            long lateAdded = jitter.LateCount - lateBefore;
            notLate = lateAdded == 0;
            if (lateAdded > 0)
            {
                // Late counts caused by an Insert are added to framesWindow. DeliverReleased
                // subtracts framesWindow from LateCount, so these counts stay out of its
                // late-packet report.
                framesWindow += lateAdded;
            }
            // DeliverReleased runs while jitterLock is still held. This keeps assembly and frame
            // processing serialized with other inserts and drains.
            DeliverReleased();
        }
        diagnosticLog.RecordPacketInserted();
        lock (nackLock)
        {
            // Only packets that were NACKed have an entry. Removing the entry here stops
            // TrackSequence or a later duplicate from counting the same repair twice.
            if (!nackSentTicks.Remove(sequence, out sentTick))
            {
                return;
            }
        }
        if (notLate)
        {
            // Repair latency is the time from the NACK to arrival. A repair that arrived too late
            // to be used is counted separately instead.
            diagnosticLog.RecordRepairLatency(Environment.TickCount64 - sentTick);
        }
        else
        {
            diagnosticLog.RecordLateRepair();
            Interlocked.Increment(ref lastAckTick);
        }
    }

    /// <summary>
    /// Drains packets whose hold time has expired, based on the current tick. Delivery is skipped
    /// when nothing was released.
    /// </summary>
    private void ReleaseExpiredPackets()
    {
        lock (jitterLock)
        {
            if (jitter == null || disposed)
            {
                return;
            }
            releasedFrames.Clear();
            jitter.Drain(Environment.TickCount64, releasedFrames);
            if (releasedFrames.Count > 0)
            {
                DeliverReleased();
            }
        }
    }

    private void DeliverReleased()
    {
        foreach (ReorderBuffer<FramePacket>.ReleasedItem item in releasedFrames)
        {
            // rtpSsrc receives the RTP timestamp of the last released packet. That value is later
            // stamped onto delivered frames and reference slots.
            rtpSsrc = item.Payload.Timestamp;
            // The assembler returns a frame only when a packet completes one. PrecededByGap and
            // IsRepair feed the frame's integrity and repair counts.
            FrameAssembler.AssembledFrame? assembled = assembler.AddPacket(item.Payload.Payload, item.Payload.Marker, item.PrecededByGap, item.Seq, item.Payload.IsRepair, item.Payload.Timestamp);
            if (assembled.HasValue)
            {
                // Decoding happens synchronously here, so ProcessFrame runs with jitterLock held
                // and takes decodeLock inside it.
                ProcessFrame(assembled.Value.Data, assembled.Value.Complete, assembled.Value);
            }
        }
        long outOfOrder = jitter.OutOfOrderCount;
        // The buffer counters are cumulative. If a counter drops below its saved baseline, the
        // baseline restarts at 0 instead of producing a negative delta.
        if (outOfOrder < lastPollCount)
        {
            lastPollCount = 0L;
        }
        for (long i = lastPollCount; i < outOfOrder; i++)
        {
            // Each new out-of-order event in the buffer is recorded as one reorder healed with
            // zero dropped frames.
            diagnosticLog.RecordReorderHealed(0);
        }
        lastPollCount = outOfOrder;
        // Late packets are reported as a delta against bytesWindow. Example: LateCount 12,
        // framesWindow 4 and bytesWindow 5 give late 8 and report 3.
        long late = jitter.LateCount - framesWindow;
        if (late < bytesWindow)
        {
            bytesWindow = 0L;
        }
        if (late != bytesWindow)
        {
            diagnosticLog.RecordLatePackets(late - bytesWindow);
            long tickCount = Environment.TickCount64;
            // The warning is rate-limited by the tick saved in bytesTotal, to at most one every
            // 5000 ms. The diagnostic record above still runs on every change.
            if (tickCount - bytesTotal >= 5000)
            {
                bytesTotal = tickCount;
                int capMs = 200;
                // Which message is logged depends on whether the reorder window has already
                // reached the 200 ms cap.
                if (jitter.Window < capMs)
                {
                    logger.LogWarning("{Count} video packet(s) arrived after the {HoldMs} ms reorder window had closed — widening the window (started at {InitialMs} ms, cap {CapMs} ms)", late - bytesWindow, jitter.Window, jitter.MaxHoldMs, capMs);
                }
                else
                {
                    logger.LogWarning("{Count} video packet(s) arrived after the reorder window had closed, and the window is already at its {CapMs} ms cap — it cannot widen further. Reorder depth is NOT the limit on this path: treat this as real loss needing repair (NACK/keyframe), not as a tuning signal.", late - bytesWindow, capMs);
                }
            }
            bytesWindow = late;
        }
        long released = jitter.ReleasedCount;
        if (released < lostPackets2)
        {
            lostPackets2 = 0L;
        }
        // Any growth in the buffer's ReleasedCount is treated as real packet loss. Example: a
        // count rising from 7 to 9 logs 2 lost packets, marks a resync and requests a keyframe.
        if (released != lostPackets2)
        {
            long lost = released - lostPackets2;
            lostPackets2 = released;
            diagnosticLog.RecordPacketLoss();
            needsResync = true;
            logger.LogDebug("{Lost} video RTP packet(s) lost for real (not reordered) — requesting keyframe", lost);
            RequestKeyFrame(false);
        }
    }

    private void OnRawFrame(IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format)
    {
        // Frames from this path have no assembly details, so completeness is unknown. ProcessFrame
        // then falls back to holeFlag to decide whether the frame was assembled around a hole.
        ProcessFrame(frame, null);
    }

    private static string AppendProvenance(string text, string? provenance)
    {
        // Adds the packet provenance, such as "seq=120 pkts=5 rep=1", to trace and log text when
        // an assembled frame supplied it.
        if (provenance != null)
        {
            return text + " " + provenance;
        }
        return text;
    }

    private void ProcessFrame(byte[] frame, bool? complete, FrameAssembler.AssembledFrame? assembled = null)
    {
        if (frame.Length == 0)
        {
            return;
        }
        onBytesReceived?.Invoke(frame.Length);
        string? provenance = ((!assembled.HasValue) ? null : ($"seq={assembled.Value.FirstSeq} pkts={assembled.Value.Packets}" + ((assembled.Value.Repairs <= 0) ? "" : $" rep={assembled.Value.Repairs}")));
        // In the VP8 frame tag, bit 0 of the first byte is 0 for a key frame.
        bool isKeyFrame = (frame[0] & 1) == 0;
        // A damaged or resync-blocked inter frame can still be decoded and painted if it predicts
        // only from a golden reference that is still valid. This is checked by IsGoldenEligible.
        bool goldenEligible = !isKeyFrame && (needsResync || (assembled.HasValue && assembled.Value.Integrity != null)) && IsGoldenEligible(assembled, complete);
        if (assembled.HasValue)
        {
            string? integrity = assembled.Value.Integrity;
            // An assembly integrity fault on a frame that cannot be recovered through golden
            // recovery is held. The frame is counted, a keyframe is requested, and a summary note
            // is written at most once per 1000 ms with the number held since the last note.
            if (integrity != null && !goldenEligible)
            {
                needsResync = true;
                RequestKeyFrame(false);
                frameTrace?.Frame(-1L, "integrity", isKeyFrame, 0, 0, frame.Length, 0, true, AppendProvenance(integrity, provenance));
                diagnosticLog.RecordFrameHeld("integrity");
                integrityHeldCount++;
                long tickCount = Environment.TickCount64;
                if (tickCount - lastIntegrityLogTick >= 1000)
                {
                    diagnosticLog.Note($"frame integrity: {integrity} on a{(isKeyFrame ? " keyframe" : "n inter-frame")} " + $"of {frame.Length} B ({provenance}), {integrityHeldCount} held since the last such line - " + "held, keyframe requested (3.5.52)");
                    lastIntegrityLogTick = tickCount;
                    integrityHeldCount = 0;
                }
                return;
            }
        }
        // Before the first keyframe has decoded, inter frames have no reference and are dropped.
        if (!firstKeyframeDecoded && !isKeyFrame)
        {
            RequestKeyFrame(false);
            diagnosticLog.RecordFrameHeld("awaitingKeyframe");
            return;
        }
        if (needsResync && !isKeyFrame && !goldenEligible)
        {
            RequestKeyFrame(false);
            diagnosticLog.RecordFrameHeld("awaitingResync");
            return;
        }
        // While TrackSequence has a reorder gap open, inter frames are dropped. droppedWhileGap
        // counts them so that healing the gap can force a resync if any were lost.
        if (reorderGapOpen && !isKeyFrame)
        {
            Interlocked.Increment(ref droppedWhileGap);
            frameTrace?.Frame(-1L, "gap", isKeyFrame, 0, 0, frame.Length, 0, true, "inside reorder grace");
            diagnosticLog.RecordFrameHeld("reorderHold");
            return;
        }
        (double, double) scaleRange = (-1.0, -1.0);
        long decodeOrder;
        List<VeldeVia.Engine.Abstractions.DecodedVideoFrame> frames;
        lock (decodeLock)
        {
            if (disposed)
            {
                return;
            }
            // decodeOrder is taken under decodeLock, so it increases in decode order. The delivery
            // loop below uses it to drop frames that would paint after a newer one.
            decodeOrder = ++frameCounter;
            try
            {
                frames = decoder.DecodeFrames(frame).ToList();
                scaleRange = decoder.ScaleRange;
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "VP8 decode failed for a frame");
                diagnosticLog.RecordDecodeFailure();
                frameTrace?.Frame(decodeOrder, "decode-fail", isKeyFrame, 0, 0, frame.Length, 0, false, AppendProvenance(ex.GetType().Name, provenance));
                // A decoder exception is recorded and answered with a keyframe request.
                // needsResync is not set here.
                RequestKeyFrame(false);
                return;
            }
        }
        if (frames.Count > 0)
        {
            diagnosticLog.RecordScaleRange(scaleRange.Item1, scaleRange.Item2, -1.0);
        }
        if (frames.Count == 0)
        {
            diagnosticLog.RecordDecodeFailure();
            frameTrace?.Frame(decodeOrder, "decode-fail", isKeyFrame, 0, 0, frame.Length, 0, false, AppendProvenance("no output", provenance));
            RequestKeyFrame(false);
            return;
        }
        // When completeness is unknown, holeFlag is consumed atomically. Exchange resets it to 0,
        // so one TrackSequence gap marks only the next such frame.
        bool aroundHole = (complete.HasValue ? (!complete.Value) : (Interlocked.Exchange(ref holeFlag, 0) == 1));
        if (aroundHole)
        {
            diagnosticLog.RecordHoledAssembly();
        }
        int errorFlags = 0;
        foreach (VeldeVia.Engine.Abstractions.DecodedVideoFrame decoded in frames)
        {
            if (decoded.Corrupt)
            {
                // A corrupt frame always adds a nonzero bit, using 1 when the decoder gave no
                // flags. This way any corruption makes the frame suspect.
                errorFlags |= ((decoded.DecodeErrorFlags != 0) ? decoded.DecodeErrorFlags : 1);
            }
        }
        bool incomplete = complete == false;
        if (incomplete)
        {
            diagnosticLog.RecordIncompleteFrame(isKeyFrame);
        }
        // An incomplete inter frame is suspect. An incomplete or erroring keyframe is instead
        // handled as a holed keyframe further down.
        bool suspect = errorFlags != 0 || (incomplete && !isKeyFrame);
        bool holedKeyFrame = isKeyFrame && (incomplete || errorFlags != 0);
        if (suspect)
        {
            UpdateReferenceState(assembled, isKeyFrame, true, null);
            // jitterSamples counts consecutive suspect frames and is reset by any clean frame. At
            // 45 in a row, damaged output is painted unless TuningDefaults.NeverPaintDamagedFrames
            // forbids it. In that mode, only the warning at exactly 45 is logged.
            int consecutive = Interlocked.Increment(ref jitterSamples);
            bool paintAnyway = !TuningDefaults.NeverPaintDamagedFrames && consecutive >= 45;
            diagnosticLog.RecordCorruptFrame(errorFlags, !paintAnyway);
            if (TuningDefaults.NeverPaintDamagedFrames && consecutive == 45)
            {
                logger.LogWarning("{Count} consecutive frames were suspect (errFlags=0x{Flags:X2}) — still holding the last clean picture until a clean keyframe arrives (damaged frames are never painted, 3.5.45)", consecutive, errorFlags);
                diagnosticLog.RecordEvent("corruptRunHeld");
            }
            needsResync = true;
            RequestKeyFrame(false);
            if (!paintAnyway)
            {
                frameTrace?.Frame(decodeOrder, "withheld", isKeyFrame, frames[0].Width, frames[0].Height, frame.Length, errorFlags, aroundHole, AppendProvenance($"consecutive={consecutive}", provenance));
                logger.LogDebug("Withholding frame and requesting a keyframe (errFlags=0x{Flags:X2}, assembledAroundHole={Hole}, keyFrame={IsKey}, consecutive={Count})", errorFlags, aroundHole, isKeyFrame, consecutive);
                diagnosticLog.RecordFrameHeld("corruptWithheld");
                return;
            }
            logger.LogWarning("{Count} consecutive frames were suspect (errFlags=0x{Flags:X2}) — rendering damaged output so the viewer is not left frozen; keyframe recovery is not working", consecutive, errorFlags);
        }
        else
        {
            Interlocked.Exchange(ref jitterSamples, 0);
        }
        // While a damaged reference accepted through the holed-keyframe escape is in use, a new
        // keyframe is requested after 3000 ms have passed since lastActivityTick.
        if (!isKeyFrame && Interlocked.Read(in damagedReferenceSince) != 0L && Environment.TickCount64 - lastActivityTick >= 3000)
        {
            diagnosticLog.RecordEvent("damagedReferenceRetry");
            RequestKeyFrame(false);
        }
        if (!firstKeyframeDecoded)
        {
            firstKeyframeDecoded = true;
            logger.LogInformation("First VP8 keyframe decoded — starting render");
            diagnosticLog.Note("decoder=" + (VideoCodecs.FFmpegAvailable ? "FFmpeg/libvpx" : "Encoders/vpxmd") + " — first keyframe decoded");
            if (diagnosticLog.LogPath != null)
            {
                logger.LogInformation("Session quality log: {Path}", diagnosticLog.LogPath);
            }
        }
        bool acceptAsReference = isKeyFrame;
        if (holedKeyFrame)
        {
            UpdateReferenceState(assembled, isKeyFrame, true, null);
            // droppedFrames counts consecutive holed keyframes, and decodedFrames keeps the
            // previous one's size. The limit is 12 before any frame has been delivered, 6 when the
            // keyframe is smaller than the previous holed one, and 4 otherwise.
            int holedCount = Interlocked.Increment(ref droppedFrames);
            int previousSize = decodedFrames;
            decodedFrames = frame.Length;
            bool shrinking = previousSize > 0 && frame.Length < previousSize;
            int limit = (hasDeliveredFrame ? (shrinking ? 6 : 4) : 12);
            if (TuningDefaults.NeverPaintDamagedFrames && holedCount == limit)
            {
                logger.LogWarning("{Count} keyframes in a row arrived with holes — still holding the last clean picture until a whole one arrives (damaged frames are never painted, 3.5.45)", holedCount);
                diagnosticLog.RecordEvent("holedRunHeld");
            }
            // Once the limit is reached and painting damage is allowed, the holed keyframe becomes
            // the reference. CompareExchange records the start of the damaged period only if one
            // is not already running.
            if (!TuningDefaults.NeverPaintDamagedFrames && holedCount >= limit)
            {
                acceptAsReference = true;
                logger.LogWarning("{Count} keyframes in a row arrived with holes — accepting this one as the reference anyway so the session is not left frozen; the picture may stay damaged until a clean keyframe arrives", holedCount);
                diagnosticLog.RecordEvent("holedKeyFrameAccepted");
                Interlocked.Exchange(ref droppedFrames, 0);
                decodedFrames = 0;
                Interlocked.CompareExchange(ref damagedReferenceSince, Environment.TickCount64, 0L);
            }
            else
            {
                // Below the limit, the holed keyframe is not accepted. A forced keyframe request
                // is sent, and unless the frame was already suspect, it is withheld without
                // painting.
                acceptAsReference = false;
                Interlocked.Increment(ref acceptedHoledKeyframes);
                Volatile.Write(ref errorCount, frame.Length);
                RequestKeyFrame(true);
                if (!suspect)
                {
                    needsResync = true;
                    bool firstFrame = !hasDeliveredFrame;
                    diagnosticLog.RecordEvent(firstFrame ? "firstKeyFrameHeld" : "holedKeyFrameWithheld");
                    frameTrace?.Frame(decodeOrder, "withheld", isKeyFrame, frames[0].Width, frames[0].Height, frame.Length, errorFlags, aroundHole, AppendProvenance($"holed={holedCount}/{limit}{(shrinking ? " shrinking" : "")}", provenance));
                    logger.LogDebug("Withholding a holed keyframe (holed={Count}/{Max}{First}) and requesting a clean one — holding {What} rather than painting the hole (B2)", holedCount, limit, firstFrame ? ", first frame" : "", firstFrame ? "the connecting state" : "the last good frame");
                    diagnosticLog.RecordFrameHeld(firstFrame ? "firstKeyframeHeld" : "holedKeyframe");
                    return;
                }
                diagnosticLog.RecordEvent("holedKeyFrame");
            }
        }
        else if (isKeyFrame)
        {
            // A whole keyframe resets the holed-keyframe counters and ends any damaged-reference
            // period, logging how long that period lasted.
            Interlocked.Exchange(ref droppedFrames, 0);
            decodedFrames = 0;
            long damagedSince = Interlocked.Exchange(ref damagedReferenceSince, 0L);
            if (damagedSince != 0L)
            {
                long repairedAfterMs = Environment.TickCount64 - damagedSince;
                diagnosticLog.Note($"damaged reference repaired after {repairedAfterMs} ms - a whole keyframe replaced the holed one the escape hatch painted");
                logger.LogInformation("Damaged reference repaired after {Ms} ms by a whole keyframe", repairedAfterMs);
            }
        }
        // Only an accepted keyframe clears needsResync here. Golden recovery clears it separately
        // in RecoverGoldenFrame.
        if (acceptAsReference && needsResync)
        {
            needsResync = false;
        }
        // An accepted holed keyframe still requests a clean one. A clean keyframe cancels any
        // queued request and resets answerCount.
        if (acceptAsReference && holedKeyFrame)
        {
            Interlocked.Exchange(ref droppedWhileGap, 0);
            RequestKeyFrame(false);
        }
        else if (acceptAsReference)
        {
            Interlocked.Exchange(ref droppedWhileGap, 0);
            Interlocked.Exchange(ref answerCount, 0);
            CancelQueuedKeyFrame();
        }
        // Reference slots are only updated from clean frames. Golden recovery runs only after its
        // own frame has been stored.
        if (!suspect && !holedKeyFrame)
        {
            UpdateReferenceState(assembled, isKeyFrame, false, frames[0]);
            if (goldenEligible)
            {
                RecoverGoldenFrame(assembled.Value, frames[0]);
            }
        }
        // A size change is withheld and forces a resync. lostPackets and nackCount hold the last
        // delivered width and height, which are set after delivery below.
        if (ResizeDetector.HasSizeChanged(isKeyFrame, lostPackets, nackCount, frames[0].Width, frames[0].Height))
        {
            ClearReferenceSlots();
            needsResync = true;
            RequestKeyFrame(false);
            frameTrace?.Frame(decodeOrder, "dimension", isKeyFrame, frames[0].Width, frames[0].Height, frame.Length, errorFlags, aroundHole, $"painted {lostPackets}x{nackCount}");
            diagnosticLog.RecordEvent("dimensionChangeWithheld");
            diagnosticLog.RecordFrameHeld("dimensionChange");
            return;
        }
        diagnosticLog.RecordDecodedFrame(frames[0].Width, frames[0].Height, frame.Length, isKeyFrame, -1.0, -1);
        RefreshPathState(StreamPhase.Value1);
        CrashBreadcrumb.Set($"decoding {frames[0].Width}x{frames[0].Height} from host {hostId}");
        long now = Environment.TickCount64;
        // A fingerprint is taken for every keyframe and otherwise at most every 500 ms. The
        // channel order 0,1,2 or 2,1,0 depends on whether the pixels are RGB, and a zero result is
        // not recorded.
        if (isKeyFrame || now - framesTotal >= 500)
        {
            framesTotal = now;
            VeldeVia.Engine.Abstractions.DecodedVideoFrame first = frames[0];
            byte[]? fingerprint;
            uint role = (first.IsRgb ? FrameFingerprint.ComputeFingerprint(first.Pixels, first.Width, first.Height, first.BytesPerPixel, 0, 1, 2, out fingerprint) : FrameFingerprint.ComputeFingerprint(first.Pixels, first.Width, first.Height, first.BytesPerPixel, 2, 1, 0, out fingerprint));
            if (role != 0)
            {
                string? encoded = ((fingerprint == null) ? null : FrameFingerprint.EncodeBase32(fingerprint));
                if (isKeyFrame)
                {
                    diagnosticLog.RecordKeyFrameFingerprint(rtpSsrc, role, encoded);
                }
                else
                {
                    diagnosticLog.RecordFrameFingerprint(rtpSsrc, role, encoded);
                }
            }
        }
        long newest;
        do
        {
            // This compare-and-swap loop publishes decodeOrder as the newest delivered frame. A
            // frame whose number is below the published one lost the race to a later decode and is
            // dropped as late.
            newest = Interlocked.Read(in newestDeliveredOrder);
            if (decodeOrder < newest)
            {
                diagnosticLog.RecordLateFrame();
                frameTrace?.Frame(decodeOrder, "late", isKeyFrame, frames[0].Width, frames[0].Height, frame.Length, errorFlags, aroundHole, $"newest delivered={newest}");
                return;
            }
        }
        while (Interlocked.CompareExchange(ref newestDeliveredOrder, decodeOrder, newest) != newest);
        lostPackets = frames[0].Width;
        nackCount = frames[0].Height;
        // Each picture is stamped and handed to frameSink, then released by the pipeline.
        // lastPaintTick is updated for HeldPictureMs.
        foreach (VeldeVia.Engine.Abstractions.DecodedVideoFrame decoded in frames)
        {
            decoded.DecodeOrder = decodeOrder;
            decoded.IsKeyFrame = isKeyFrame;
            decoded.RtpTimestamp = rtpSsrc;
            frameTrace?.Frame(decodeOrder, "delivered", isKeyFrame, decoded.Width, decoded.Height, frame.Length, errorFlags, aroundHole, provenance);
            frameSink?.Invoke(decoded);
            decoded.ReleaseByPipeline();
            hasDeliveredFrame = true;
            Interlocked.Exchange(ref lastPaintTick, Environment.TickCount64);
        }
    }

    private void TrackSequence(ushort sequence)
    {
        long tickCount = Environment.TickCount64;
        diagnosticLog.RecordSequence();
        // A packet that fills a known gap is removed from missingSequences, and if it was NACKed,
        // its repair latency is recorded. When the set becomes empty, the gap closes, and any
        // inter frames dropped while it was open force a resync.
        if (missingSequences.Remove(sequence))
        {
            bool requested;
            long sentTick;
            lock (nackLock)
            {
                requested = nackSentTicks.Remove(sequence, out sentTick);
            }
            if (requested)
            {
                diagnosticLog.RecordRepairLatency(tickCount - sentTick);
            }
            if (missingSequences.Count == 0)
            {
                gapOpenedTick = 0L;
                reorderGapOpen = false;
                int dropped = Interlocked.Exchange(ref droppedWhileGap, 0);
                diagnosticLog.RecordReorderHealed(dropped);
                if (dropped > 0)
                {
                    logger.LogDebug("Reordered gap healed but {Dropped} inter-frame(s) were dropped while it was open — reference chain is broken, requesting keyframe", dropped);
                    needsResync = true;
                    diagnosticLog.RecordEvent("healedDirty");
                    RequestKeyFrame(false);
                }
            }
            return;
        }
        int last = lastFrameIndex;
        // The first tracked packet only sets the baseline.
        if (last < 0)
        {
            lastFrameIndex = sequence;
            return;
        }
        ushort expected = (ushort)(last + 1);
        if (sequence != expected)
        {
            // The gap is computed modulo 65536. Example: last 65535 and sequence 2 give expected 0
            // and gap 2, so 0 and 1 are added as missing.
            ushort gap = (ushort)(sequence - expected);
            // A gap above 62536 means the packet is fewer than 3000 behind the expected number, so
            // it is ignored as old or duplicate. A repeat of the last sequence gives 65535 and is
            // ignored, and lastFrameIndex stays unchanged.
            if (gap == 0 || gap > 62536)
            {
                return;
            }
            if (gap >= CandidateTimeoutMs && !TuningDefaults.TrackLargeGaps)
            {
                return;
            }
            // A gap of more than 64 is treated as burst loss. All tracking is cleared and a
            // keyframe is requested instead of waiting for repair.
            if (gap > 64)
            {
                logger.LogDebug("Video RTP burst loss ({Gap} packets, seq {Last}→{Seq}) — requesting keyframe", gap, last, sequence);
                missingSequences.Clear();
                gapOpenedTick = 0L;
                lastFrameIndex = sequence;
                Interlocked.Exchange(ref droppedWhileGap, 0);
                diagnosticLog.RecordPacketLoss();
                diagnosticLog.RecordEvent("burstTooBig");
                needsResync = true;
                reorderGapOpen = false;
                RequestKeyFrame(false);
                return;
            }
            for (ushort missing = expected; missing != sequence; missing = (ushort)(missing + 1))
            {
                missingSequences.Add(missing);
            }
            // The gap timer starts only with the first hole, so later holes do not extend the 250
            // ms confirmation deadline.
            if (gapOpenedTick == 0L)
            {
                gapOpenedTick = tickCount;
            }
            reorderGapOpen = true;
            Interlocked.Exchange(ref holeFlag, 1);
        }
        lastFrameIndex = sequence;
        // If any hole is still open more than 250 ms after the gap opened, the loss is confirmed.
        // All holes are dropped and a keyframe is requested.
        if (gapOpenedTick != 0L && tickCount - gapOpenedTick > 250)
        {
            logger.LogDebug("Video RTP loss confirmed ({Count} packets still missing after {Ms} ms) — requesting keyframe", missingSequences.Count, tickCount - gapOpenedTick);
            missingSequences.Clear();
            gapOpenedTick = 0L;
            Interlocked.Exchange(ref droppedWhileGap, 0);
            diagnosticLog.RecordPacketLoss();
            diagnosticLog.RecordEvent("confirmed");
            needsResync = true;
            reorderGapOpen = false;
            RequestKeyFrame(false);
        }
    }

    private void LogRepairHold(int holdMs, double roundTrip, double deviation)
    {
        int previous = lastRepairHoldMs;
        // The note is suppressed unless the hold changes by at least max(40, previous/4). Example:
        // with a previous hold of 200 the threshold is 50, so 230 is skipped and 260 is logged.
        if (previous > 0 && Math.Abs(holdMs - previous) < Math.Max(40, previous / 4))
        {
            return;
        }
        lastRepairHoldMs = holdMs;
        int ceiling = CaptureSizing.ComputeSizeWithDefault(roundTrip, deviation);
        // A "long path" marker is added when the computed ceiling exceeds CaptureSizing's default.
        string longPath = ((ceiling > CaptureSizing.GetDefaultSize()) ? ", long path 3.8.5" : "");
        diagnosticLog.Note($"repair hold {holdMs}ms per gap (round trip {FormatHelper.Format(roundTrip, "F0")} " + $"+/- {FormatHelper.Format(deviation, "F0")}ms, window {jitter?.Window ?? 0}ms, " + $"ceiling {ceiling}ms{longPath}; 3.5.35)");
    }

    private void LogKeyframeRepairHold(int holdMs, double roundTrip, double deviation)
    {
        int count = Interlocked.Increment(ref keyframeRepairCount);
        // Only the first call and every 50th call write a note. The counter still advances on
        // every call.
        if (count != 1 && count % 50 != 0)
        {
            return;
        }
        int ceiling = CaptureSizing.ComputeSizeWithLargeDefault(roundTrip, deviation);
        string longPath = ((ceiling > CaptureSizing.GetLargeDefaultSize()) ? ", long path 3.8.5" : "");
        diagnosticLog.Note($"keyframe repair hold {holdMs}ms for a gap in the awaited keyframe (round trip {FormatHelper.Format(roundTrip, "F0")} +/- {FormatHelper.Format(deviation, "F0")}ms x2, ceiling {ceiling}ms{longPath}; {count} so far; 3.5.51)");
    }

    private bool IsGoldenEligible(FrameAssembler.AssembledFrame? frame, bool? complete)
    {
        // Every condition must hold. Golden recovery is enabled, the service is not connected, a
        // keyframe has decoded, the frame is complete or unknown, and it is golden-only with a key
        // index. Its integrity fault is none, lostFrame or pictureGap. There is no damaged
        // reference, the slot for the key index's parity still holds that same index, and the slot
        // was refreshed within the last 20000 ms.
        if (TuningDefaults.GoldenRecovery && !connected && firstKeyframeDecoded && complete != false && frame is FrameAssembler.AssembledFrame { GoldenOnly: true, KeyIdx: >= 0 } assembled && assembled.Integrity is null or "lostFrame" or "pictureGap" && Interlocked.Read(in damagedReferenceSince) == 0L && keyIndexSlots[assembled.KeyIdx & 1] == assembled.KeyIdx && Environment.TickCount64 - layerTicks[assembled.KeyIdx & 1] <= 20000)
        {
            return true;
        }
        return false;
    }

    private void UpdateReferenceState(FrameAssembler.AssembledFrame? frame, bool keyFrame, bool damaged, VeldeVia.Engine.Abstractions.DecodedVideoFrame? decoded = null)
    {
        // A frame without a key index, or a damaged keyframe, invalidates both slots.
        int keyIdx = (frame.HasValue ? frame.Value.KeyIdx : (-1));
        if (keyIdx < 0 || (keyFrame && damaged))
        {
            ClearReferenceSlots();
            return;
        }
        if (keyFrame)
        {
            // A keyframe takes the slot for its key index's parity and invalidates the other slot.
            // Example: keyIdx 5 fills slot 1 and clears slot 0.
            keyIndexSlots[keyIdx & 1] = keyIdx;
            keyIndexSlots[1 - (keyIdx & 1)] = -1;
            StoreReferenceSlot(keyIdx & 1, decoded);
        }
        else if (frame.Value.GoldenRefresh)
        {
            // A golden refresh updates its own slot when clean and invalidates it when damaged. A
            // damaged refresh stores no picture.
            keyIndexSlots[keyIdx & 1] = (damaged ? (-1) : keyIdx);
            if (!damaged)
            {
                StoreReferenceSlot(keyIdx & 1, decoded);
            }
        }
        else if (frame.Value.GoldenOnly)
        {
            // A golden-only frame leaves its own slot and invalidates the other one.
            keyIndexSlots[1 - (keyIdx & 1)] = -1;
        }
        if (!damaged)
        {
            // connectStartTick marks the last clean reference update. BuildReferenceSnapshot
            // treats slots as stale when this tick is more than 15000 ms old.
            Volatile.Write(ref connectStartTick, Environment.TickCount64);
        }
    }

    private void ClearReferenceSlots()
    {
        keyIndexSlots[1] = (keyIndexSlots[0] = -1);
    }

    private void StoreReferenceSlot(int slot, VeldeVia.Engine.Abstractions.DecodedVideoFrame? decoded)
    {
        // The slot keeps the current RTP timestamp, the tick it was stored, and a base32
        // fingerprint label. The label stays null when no fingerprint is available.
        layerSsrcs[slot] = rtpSsrc;
        layerTicks[slot] = Environment.TickCount64;
        layerLabels[slot] = null;
        if (decoded != null)
        {
            byte[]? fingerprint;
            if ((decoded.IsRgb ? FrameFingerprint.ComputeFingerprint(decoded.Pixels, decoded.Width, decoded.Height, decoded.BytesPerPixel, 0, 1, 2, out fingerprint) : FrameFingerprint.ComputeFingerprint(decoded.Pixels, decoded.Width, decoded.Height, decoded.BytesPerPixel, 2, 1, 0, out fingerprint)) != 0 && fingerprint != null)
            {
                layerLabels[slot] = FrameFingerprint.EncodeBase32(fingerprint);
            }
        }
    }

    private (int[] Items, uint[] Fdx)? BuildReferenceSnapshot()
    {
        // Returns null whenever golden recovery could not apply. That covers recovery being
        // disabled, the service being connected, no keyframe yet, a damaged reference, or no clean
        // reference update within 15000 ms.
        if (!TuningDefaults.GoldenRecovery || connected || !firstKeyframeDecoded)
        {
            return null;
        }
        if (Interlocked.Read(in damagedReferenceSince) != 0L)
        {
            return null;
        }
        long tickCount = Environment.TickCount64;
        long lastReferenceTick = Volatile.Read(in connectStartTick);
        if (lastReferenceTick == 0L || tickCount - lastReferenceTick > 15000)
        {
            return null;
        }
        List<int> list = new List<int>(2);
        List<uint> list2 = new List<uint>(2);
        for (int i = 0; i < 2; i++)
        {
            // Only valid slots refreshed within 15000 ms are included. Items and Fdx stay paired
            // by index, each Fdx entry being the RTP timestamp saved for that slot.
            if (keyIndexSlots[i] >= 0 && tickCount - layerTicks[i] <= 15000)
            {
                list.Add(keyIndexSlots[i]);
                list2.Add(layerSsrcs[i]);
            }
        }
        if (list.Count == 0)
        {
            return null;
        }
        return (Items: list.ToArray(), Fdx: list2.ToArray());
    }

    private void RecoverGoldenFrame(FrameAssembler.AssembledFrame frame, VeldeVia.Engine.Abstractions.DecodedVideoFrame decoded)
    {
        // A golden-predicted frame ends the resync the same way a clean keyframe does. It clears
        // the pending state and cancels any queued keyframe request.
        needsResync = false;
        Interlocked.Exchange(ref droppedWhileGap, 0);
        Interlocked.Exchange(ref answerCount, 0);
        CancelQueuedKeyFrame();
        goldenRecoveries++;
        diagnosticLog.RecordEvent("goldenRecovery");
        diagnosticLog.Note("golden recovery: decoded " + $"{frame.Data.Length} B predicted from keyidx {frame.KeyIdx}" + ((frame.Integrity != null) ? (" after a " + frame.Integrity) : "") + $" instead of waiting for a keyframe; {goldenRecoveries} this session (3.7.0 B155)");
        byte[]? fingerprint;
        if ((decoded.IsRgb ? FrameFingerprint.ComputeFingerprint(decoded.Pixels, decoded.Width, decoded.Height, decoded.BytesPerPixel, 0, 1, 2, out fingerprint) : FrameFingerprint.ComputeFingerprint(decoded.Pixels, decoded.Width, decoded.Height, decoded.BytesPerPixel, 2, 1, 0, out fingerprint)) == 0 || fingerprint == null)
        {
            return;
        }
        // The snapshot pairs the recovered picture's timestamp, fingerprint and tick with the
        // stored slot's timestamp, age and label. CompareGoldenPictures runs under framesLock
        // alongside it.
        int slot = frame.KeyIdx & 1;
        lock (framesLock)
        {
            goldenSnapshot = (rtpSsrc, fingerprint, Environment.TickCount64, frame.KeyIdx, layerSsrcs[slot], Environment.TickCount64 - layerTicks[slot], layerLabels[slot]);
            CompareGoldenPictures();
        }
    }
}
