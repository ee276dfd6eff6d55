/*
 * Turns one captured frame into at most one encoded VP8 frame and hands it to the passed viewers,
 * deciding along the way whether to skip it, force a keyframe, or answer recovery from a stored
 * reference. Control runs in a fixed order: viewer keyframe and recovery requests are gathered,
 * the encode size and safety keyframe timer are checked, and frame-rate and bitrate targets are
 * updated only when no keyframe is pending. The frame can then be dropped by pacing, stillness or
 * the viewport budget before it is encoded under encoderLock. After encoding, timing averages,
 * motion-afford verdicts, fingerprints, the shared quality ceiling and keyframe diagnostics are
 * updated, and the bytes are sent directly, through send lanes, or synchronously. Fields such as
 * idle, backlogKeyframePending, fpsOverride and pendingSendMs carry state between calls, so each
 * call depends on what the previous one left behind.
 */
using System;
using System.Collections.Generic;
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

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    /// <summary>
    /// One captured frame, encoded once and fanned out to every connected viewer.
    /// </summary>
    /// <param name="frame">The captured frame.</param>
    /// <param name="viewers">The connected viewers to fan out to.</param>
    private void ProcessCapturedFrame(CapturedFrame frame, WebRtcSession[] viewers)
    {
        // A value type holding this frame's encode results; it is filled after encoding and passed
        // by reference to DescribeFrame for the keyframe notes.
        FrameState frameState = default;
        frameState.Host = this;
        // keyframe collects every reason to force a keyframe on this frame; once set by any step
        // it is never cleared, and later steps only add to it.
        bool keyframe = false;
        // An empty reason lets a later source, such as the safety timer, name itself; the final
        // keyframe note falls back to "encoder decision" when nothing set it.
        string keyframeReason = string.Empty;
        List<string>? askedBy = null;
        // One timestamp is shared by the whole request loop, so every viewer stamped on this frame
        // gets the same SequenceNumber value.
        long now = Environment.TickCount64;
        // Set when any viewer has IsKeyFrame raised; it later forces an encode of an unchanged
        // frame and makes the recovery step walk the viewers.
        bool anyRecoveryPending = false;

        foreach (var viewer in viewers)
        {
            if (viewer.IsKeyFrame) anyRecoveryPending = true;
            // LastAckTicks holds the tick at which a delayed request becomes due, and zero means
            // none is pending; a request still in the future is left alone for a later frame.
            long ackRequest = Interlocked.Read(ref viewer.LastAckTicks);
            // CompareExchange clears the request only if it still holds the value just read, so a
            // request written again in between survives for the next frame instead of being lost.
            if (ackRequest != 0 && now >= ackRequest &&
                Interlocked.CompareExchange(ref viewer.LastAckTicks, 0, ackRequest) == ackRequest)
                viewer.IsClosing = true;
            // LastNackTicks follows the same due-time and clear-once pattern, but it only turns
            // into a keyframe request when the viewer's send queue agrees below.
            long nackRequest = Interlocked.Read(ref viewer.LastNackTicks);
            if (nackRequest != 0 && now >= nackRequest &&
                Interlocked.CompareExchange(ref viewer.LastNackTicks, 0, nackRequest) == nackRequest)
            {
                // Volatile.Read is used because StreamState can be swapped by another thread; a
                // viewer with no queue yet always takes the ignored branch.
                PacedSendQueue? queue = Volatile.Read(ref viewer.StreamState);
                bool acknowledged = RetransmitRules.IsAcknowledged(1, viewer.IsCancelled, viewer.LastState);
                if (queue != null && OffsetMath.ShouldFinalize(acknowledged, queue.NeedsReset(), queue.CurrentSession))
                {
                    viewer.IsClosing = true;
                    // The honored and ignored counters are updated with Interlocked, since they
                    // can be read from other threads.
                    Interlocked.Increment(ref nackKeyframesHonored);
                }
                else
                {
                    Interlocked.Increment(ref nackKeyframesIgnored);
                }
            }
            // IsClosing is the per-viewer keyframe request flag here, whether it came from the ack
            // timer, the nack path or was set elsewhere; it is cleared as soon as it is consumed.
            if (viewer.IsClosing)
            {
                keyframe = true;
                keyframeReason = "viewer request/join";
                viewer.IsClosing = false;
                // The list is only allocated when some viewer actually asks, so frames without
                // requests allocate nothing; the collected keys end up in the keyframe diagnostics
                // note.
                askedBy ??= new List<string>();
                askedBy.Add(viewer.GetSessionKey());
                // Stamping lastJoinTick marks the link as recently disturbed, which IsCleanLink
                // uses below to keep the safety keyframe interval short.
                if (KeyframeTiming.ShouldStampJoin(TuningDefaults.SafetyIgnoresShieldedViewers, viewer.IsLocked || viewer.IsCancelled))
                    lastJoinTick = Environment.TickCount64;
            }
        }
        // backlogKeyframePending is set after a paced-send backlog dropped frames on an earlier
        // call; it is consumed once here so the very next frame repairs the gap with a keyframe.
        if (backlogKeyframePending)
        {
            backlogKeyframePending = false;
            // A viewer request already named as the reason keeps its label; the backlog only
            // labels the keyframe when it is the sole cause.
            if (!keyframe) keyframeReason = "paced send backlog";
            keyframe = true;
        }
        // A keyframe answers every viewer at once, so pending delayed requests are cleared and
        // every viewer in the array gets the same SequenceNumber stamp.
        if (keyframe)
        {
            foreach (var viewer in viewers)
            {
                Interlocked.Exchange(ref viewer.LastAckTicks, 0L);
                Interlocked.Exchange(ref viewer.SequenceNumber, now);
            }
        }

        // TryPlanViewport returns true only when the encode size should change; a target of 0
        // stands for the capture size, as the log arguments below show.
        if (TryPlanViewport(viewers, frame.Width, frame.Height, Environment.TickCount64,
                out int targetEncodeWidth, out int targetEncodeHeight))
        {
            // Encoder settings change under encoderLock so they cannot interleave with an encode;
            // if the service was disposed meanwhile, the frame is abandoned.
            lock (encoderLock)
            {
                if (disposed) return;
                ceiling.SetRequestedSize(targetEncodeWidth, targetEncodeHeight);
                var speed = SpeedProfile;
                ceiling.TemporalLayerCount(speed.Item1);
                ceiling.RealtimeDeadline(speed.Item2);
            }
            // A size change always forces a keyframe, and its reason overwrites any earlier one,
            // because the decoder needs a fresh reference at the new size.
            keyframe = true;
            keyframeReason = "encode size change";
            int previousWidth = encodedWidth;
            int previousHeight = encodedHeight;
            encodedWidth = targetEncodeWidth;
            encodedHeight = targetEncodeHeight;
            // The pacer and the diagnostic note both get the new size; lastNote is reset so the
            // next note logic starts fresh after the change.
            packetPacer.Observe(targetEncodeWidth, targetEncodeHeight, Environment.TickCount64);
            lastNote = null;
            logger.LogInformation(
                "Encode size now {W}x{H} (capture {CapW}x{CapH}, {N} viewer(s))",
                targetEncodeWidth == 0 ? frame.Width : targetEncodeWidth,
                targetEncodeHeight == 0 ? frame.Height : targetEncodeHeight,
                frame.Width, frame.Height, viewers.Length);
            diagnostics.Note($"encode size {FormatResolutionText(previousWidth, previousHeight)} → {FormatResolutionText(targetEncodeWidth, targetEncodeHeight)} " +
                             $"(capture {frame.Width}x{frame.Height}, viewports " +
                             string.Join(" ", viewers.Select(DelegateCache.Instance.ResolutionOf)) + ")");
        }

        // A fresh tick is read here because the viewport planning above can take time; the rest of
        // the frame uses this tick, not the earlier now.
        long tick = Environment.TickCount64;
        TickHousekeeping();
        // lastSettleTime arms a one-shot: once the grace period has passed, the encoder target is
        // adjusted once and the stamp is cleared so it does not fire again.
        if (lastSettleTime != 0 && !ConnectionStability.IsWithinGrace(tick - lastSettleTime))
        {
            lastSettleTime = 0;
            AdjustEncoderTarget(false);
        }
        // Viewer feedback states are refreshed at most every 500 ms rather than on every frame.
        if (tick - lastFeedbackSweep >= 500)
        {
            lastFeedbackSweep = tick;
            UpdateViewerFeedbackStates(tick);
        }
        int estimateKbps = stabilityTracker.EstimateKbps(tick);
        int cleanEstimateKbps = GetMinCleanEstimate();
        // The chosen bitrate combines the live estimate, the lowest clean estimate across viewers
        // and the bitrate configured for the current mode; it drives the safety interval below.
        int chosenKbps = KeyframeTiming.ChooseBitrate(estimateKbps, cleanEstimateKbps, GetModeBitrateKbps(settingsService.Current.Mode));
        diagnostics.RecordBandwidth(estimateKbps, cleanEstimateKbps, chosenKbps);
        // firstViewerTick is stamped only once, on the first frame processed, and IsClinkLink
        // measures clean-link time from it.
        if (firstViewerTick == 0) firstViewerTick = tick;
        // One eligible viewer with loss in its window is enough to stamp lastLossTick, so the loop
        // stops at the first one.
        foreach (var viewer in viewers)
        {
            if (viewer.GetMetrics().LossOverWindow() > 0d &&
                KeyframeTiming.ShouldStampJoin(TuningDefaults.SafetyIgnoresShieldedViewers, viewer.IsLocked || viewer.IsCancelled))
            {
                lastLossTick = tick;
                break;
            }
        }

        // Safety keyframe timer: the interval stretches on a clean link and on a still screen.
        bool cleanLink = KeyframeTiming.IsCleanLink(tick, firstViewerTick, lastJoinTick, lastLossTick);
        // The interval is derived from the last keyframe's size and the chosen bitrate, then
        // possibly stretched for a still screen and again on evidence; each flag below is true
        // only when its step changed the value.
        long safetyInterval = KeyframeTiming.SafetyInterval(lastKeyframeSize, chosenKbps, cleanLink);
        long baseInterval = safetyInterval;
        safetyInterval = KeyframeTiming.StillScreenInterval(safetyInterval, TuningDefaults.StillScreenIntervalMs(), keyframeNeeded, cleanLink);
        bool stillScreen = safetyInterval != baseInterval;
        long stillInterval = safetyInterval;
        safetyInterval = KeyframeTiming.EvidenceInterval(safetyInterval, TuningDefaults.EvidenceIntervalMs());
        bool onEvidence = safetyInterval != stillInterval;
        // The safety keyframe fires once the interval has elapsed since the last one; its reason
        // text is only used when no earlier step already named one.
        if (tick - lastSafetyKeyframe >= safetyInterval)
        {
            keyframe = true;
            if (keyframeReason.Length == 0)
            {
                keyframeReason = $"safety timer ({safetyInterval / 1000}s, {chosenKbps}kbps" +
                                 (cleanLink ? ", clean-link x3" : "") +
                                 (stillScreen ? ", still screen" : "") +
                                 (onEvidence ? ", on evidence" : "") + ")";
            }
            lastSafetyKeyframe = tick;
        }
        else if (keyframe)
        {
            // Any other forced keyframe also restarts the safety timer, so the safety keyframe
            // never arrives shortly after a requested one.
            lastSafetyKeyframe = tick;
        }

        // The whole frame-rate and bitrate block, including the send gate, runs only when no
        // keyframe is forced, so a forced keyframe is never held back by pacing.
        if (!keyframe)
        {
            CheckRelayPaths(activeViewers);
            int captureFps = screenCapture.TargetFps;
            // The ceiling combines every viewer's reported quality with the capture target and is
            // clamped to the capture target, so it never exceeds the rate frames arrive at.
            int ceilingFps = FrameRate.ClampFps(
                QualityTable.MaxFps(viewers.Select(DelegateCache.Instance.ReportedQuality).ToArray(), captureFps),
                captureFps);
            currentGeneration = ceilingFps;
            // A ceiling at or above the capture rate means the host setting limits it; anything
            // lower is put down to a viewer's request.
            string ceilingSource = ceilingFps >= captureFps ? $"host MaxFrameRate={captureFps}" : "viewer request";
            if (viewers.Length > 1)
            {
                // The resolve summary is logged only when its text differs from the last one, so a
                // steady multi-viewer state produces a single note.
                string resolve = $"fps={ceilingFps} kbps={ceiling.TargetFps()} size={(encodedWidth == 0 ? "native" : $"{encodedWidth}x{encodedHeight}")} " +
                                 $"from {viewers.Length} viewers [" +
                                 string.Join(", ", viewers.Select(DelegateCache.Instance.StatusLabel)) + "]";
                if (resolve != lastResolveNote)
                {
                    lastResolveNote = resolve;
                    diagnostics.Note("multi-viewer resolve: " + resolve);
                }
            }
            else if (lastResolveNote != null)
            {
                // Clearing the stored text when back to one viewer makes the next multi-viewer
                // resolve log again even if it matches the earlier one.
                lastResolveNote = null;
            }

            int uncappedFps = ceilingFps;
            // The battery cap may lower the ceiling; batteryLimited records whether it did, and
            // the ceiling source label switches to battery in that case.
            ceilingFps = FrameRatePolicy.BatteryCap(ceilingFps, RefreshBatteryState(), settingsService.Current.ReduceFrameRateOnBattery);
            bool batteryLimited = ceilingFps < uncappedFps;
            if (batteryLimited) ceilingSource = "on battery";
            frameRateCeiling = ceilingFps;
            var viewerCounts = CountViewers();
            diagnostics.RecordViewers(viewerCounts.Item1, viewerCounts.Item2, viewerCounts.Item3);
            int targetKbps = ceiling.TargetFps();
            // targetFps is resolved from the encoder's TargetFps() value and the ceiling;
            // TargetFps() is the figure logged as the encoder's kbps.
            int targetFps = FrameRate.ResolveIntervalMs(targetKbps, ceilingFps);
            diagnostics.RecordFrameRateTarget(targetFps, ceilingFps, FrameRate.FrameIntervalMs(targetKbps), targetKbps);

            // Evaluate can update lastKeyframeTick through the ref argument; a changed tier is
            // logged, noted and broadcast to viewers before it is stored.
            ProbeMode tier = DegradationTierText.Evaluate(ceiling.TargetFps(), qualityProbe.StaticFraction(),
                AnyViewerHasControl(viewers), deliveryMode, ref lastKeyframeTick, Environment.TickCount64);
            if (tier != deliveryMode)
            {
                logger.LogInformation(
                    "Degradation tier: {Before} → {After} ({Why}) at {Kbps} kbps, {Static:P0} of recent frames unchanged",
                    DegradationTierText.Label(deliveryMode), DegradationTierText.Label(tier), DegradationTierText.Reason(tier),
                    ceiling.TargetFps(), qualityProbe.StaticFraction());
                diagnostics.Note($"tier {DegradationTierText.Label(deliveryMode)} → {DegradationTierText.Label(tier)} — {DegradationTierText.Reason(tier)}");
                deliveryMode = tier;
                BroadcastDegradationTier(tier);
            }
            int tierCap = DegradationTierText.FpsCap(tier);
            // A tier cap of 0 or less means the tier imposes no frame-rate limit.
            if (tierCap > 0) targetFps = Math.Min(targetFps, tierCap);
            // encodeFps is the rate the measured per-frame encode cost allows for the requested
            // target.
            int encodeFps = ThrottleMath.ComputeTargetFps(estimatedFrameMs, targetFps);
            int askedFps = targetFps;
            // fpsOverride holds the rate used on the previous frame; when ShouldChangeFpsWithFloor
            // says no change is due, that rate is kept, capped at the new target, otherwise the
            // lower of target and encode rate is taken. For example, previous 30, target 30,
            // encode rate 24 and no change due gives 30.
            if (fpsOverride > 0 && !ThrottleMath.ShouldChangeFpsWithFloor(fpsOverride, Math.Min(targetFps, encodeFps), ceilingFps))
                targetFps = Math.Min(fpsOverride, targetFps);
            else
                targetFps = Math.Min(targetFps, encodeFps);
            // Storing the chosen rate makes it the baseline for the same comparison on the next
            // frame.
            fpsOverride = targetFps;
            var batteryFps = FrameRatePolicy.ResolveBatteryFps(batteryLimited, ceilingFps, batterySaverOn, batteryTrimActive, targetFps < askedFps, targetFps);
            batteryFpsLimit = batteryFps.Item1;
            batteryFpsStep = batteryFps.Item2;

            // When the clock trigger fires, the speed profile is re-read and pushed to the encoder
            // under encoderLock, then the on or off state is logged with the encode costs.
            if (clock.EvaluateTrigger(tick, TuningDefaults.StillSpeedHoldMs(), IsSpeedPinned() || IsCpuConstrained(),
                    targetFps < askedFps, targetFps, estimatedFrameMs, resizeMs, askedFps))
            {
                (int, bool) speed;
                lock (encoderLock)
                {
                    if (disposed) return;
                    speed = SpeedProfile;
                    ceiling.TemporalLayerCount(speed.Item1);
                    ceiling.RealtimeDeadline(speed.Item2);
                }
                bool stillSpeedOn = clock.IsActive();
                double predictedMs = ActivityThrottle.ComputeBackoffTarget(estimatedFrameMs, resizeMs);
                logger.LogInformation(
                    "Encode-bound still speed {State}: {Speed} - encode {EncodeMs} ms/frame (resize {ResizeMs}) at {Fps} fps of {Ceiling}; still speed predicted {PredictedMs} ms, hold {HoldS} s",
                    stillSpeedOn ? "on" : "off", DescribeSpeed(speed), FormatHelper.Format(estimatedFrameMs, "F1"),
                    FormatHelper.Format(resizeMs, "F1"), targetFps, askedFps, FormatHelper.Format(predictedMs, "F1"),
                    clock.IntervalMs() / 1000L);
                diagnostics.Note($"encode-bound still speed {(stillSpeedOn ? "on" : "off")} - {DescribeSpeed(speed)} " +
                                 $"(encode {FormatHelper.Format(estimatedFrameMs, "F1")}ms resize {FormatHelper.Format(resizeMs, "F1")}ms " +
                                 $"at {targetFps}/{askedFps}fps, still predicted {FormatHelper.Format(predictedMs, "F1")}ms, " +
                                 $"hold {clock.IntervalMs() / 1000L}s)");
            }

            int deliveredFps = stabilityTracker.DeliveredFps(tick);
            // A result of 0 from the clamp, or from either hold below, means the encoder frame
            // rate stays as it is; CpuUsed() is read and written here as the encoder frame rate.
            int newEncoderFps = FpsClamp.ClampFps(deliveredFps, targetFps, ceiling.CpuUsed());
            // During the post-reconnect bitrate hold, a change is suppressed only while the
            // encoder's current rate is at or below the target.
            if (newEncoderFps > 0 && IsBitrateHeld() && ceiling.CpuUsed() <= targetFps)
            {
                logger.LogDebug("Encoder fps {From} -> {To} held: the post-reconnect bitrate hold is in force",
                    ceiling.CpuUsed(), newEncoderFps);
                newEncoderFps = 0;
            }
            // The link monitor can veto a change that would otherwise apply; its reason is logged
            // at debug level.
            if (newEncoderFps > 0 && newEncoderFps != ceiling.CpuUsed() &&
                !linkMonitor.AllowsFpsChange(ceiling.CpuUsed(), newEncoderFps, targetFps, tick))
            {
                logger.LogDebug("Encoder fps {From} -> {To} held: {Why}",
                    ceiling.CpuUsed(), newEncoderFps, linkMonitor.FpsHoldReason(ceiling.CpuUsed(), newEncoderFps, targetFps, tick));
                newEncoderFps = 0;
            }
            if (newEncoderFps > 0 && newEncoderFps != ceiling.CpuUsed())
            {
                // The per-frame budget in the note converts kbps to bytes per frame: 2000 kbps at
                // 25 fps gives 2000 × 1000 / (25 × 8) = 10000 bytes.
                diagnostics.Note($"encoder fps {ceiling.CpuUsed()} → {newEncoderFps} " +
                                 $"(ask {targetFps}fps, delivered {(deliveredFps > 0 ? $"{deliveredFps}fps active" : "not yet measured")}; " +
                                 $"per-frame budget {ceiling.TargetFps() * 1000L / (newEncoderFps * 8)} bytes)");
                ceiling.CpuUsed(newEncoderFps);
            }

            var link = MeasureLinkQuality();
            int linkKbps = link.Item1;
            double instantLoss = link.Item2;
            double sustainedLoss = link.Item3;
            string linkSource = link.Item4;
            // With HostUploadShare on, pressureCounter replaces the measured link rate whenever it
            // is lower, and the source label records that.
            if (TuningDefaults.HostUploadShare)
            {
                int uploadShare = pressureCounter;
                if (uploadShare < linkKbps)
                {
                    linkKbps = uploadShare;
                    linkSource = "upload-share";
                }
            }
            double resyncRate = quantizerStepper.GetRate(tick);
            // Budgets above 64 KiB are judged on instant loss; smaller ones on sustained loss.
            bool largeBudget = ceiling.QualityFloor() > 65536;
            double loss = largeBudget ? instantLoss : sustainedLoss;
            // When an escalation was released on this tick, the budget change below is skipped for
            // this frame.
            bool escalationReleased = TryReleaseEscalation(tick);
            ReleaseLossRetry(tick);
            int keyframeBudget = BandwidthEstimator.FloorFor(
                BandwidthEstimator.Estimate(linkKbps, loss, ceiling.QualityFloor(), resyncRate, out StreamStage bound));
            // When ClockDriftMs() is positive, the buffer limit always applies: it caps the
            // estimate if the bound was Value1 or Value2, and otherwise replaces it outright and
            // marks the bound as Value7.
            if (ceiling.ClockDriftMs() > 0)
            {
                int buffer = ConcurrencyLimits.BufferFor(linkKbps, TuningDefaults.KeyFrameMaxTargetBytes);
                if (bound == StreamStage.Value1 || bound == StreamStage.Value2)
                {
                    keyframeBudget = Math.Min(keyframeBudget, buffer);
                }
                else
                {
                    keyframeBudget = buffer;
                    bound = StreamStage.Value7;
                }
            }
            // inputAccess.Cap limits the budget from above; it is raised again after each keyframe
            // further down.
            int keyframeCap = inputAccess.Cap;
            if (keyframeBudget > keyframeCap)
            {
                keyframeBudget = BandwidthEstimator.FloorFor(keyframeCap);
                bound = StreamStage.Value6;
            }
            // The keyframe budget only moves when it differs from the current floor and the
            // escalator agrees; the note records the inputs behind the decision.
            if (!escalationReleased && keyframeBudget != ceiling.QualityFloor() &&
                keyframeEscalator.Evaluate(ceiling.QualityFloor(), keyframeBudget, tick))
            {
                diagnostics.Note($"keyframe budget {ceiling.QualityFloor() / 1024}KB → {keyframeBudget / 1024}KB " +
                                 $"({linkKbps}kbps {linkSource}, loss {FormatHelper.Format(loss, 1)} {(largeBudget ? "instant" : "sustained")}, " +
                                 $"resync {FormatHelper.Format(resyncRate, "F2")}/min{(resyncRate >= 2d ? " — GROWTH BLOCKED" : "")}, " +
                                 $"bound={BandwidthEstimator.KindName(bound)}, " +
                                 $"affordable={(int)BandwidthEstimator.KbpsFromBytes(linkKbps) / 1024}KB, " +
                                 $"ceiling={TuningDefaults.KeyFrameMaxTargetBytes / 1024}KB)");
                int previousBudget = ceiling.QualityFloor();
                ceiling.PinQualityFloor(keyframeBudget);
                // ShouldArm compares the old and new budgets against the configured quantizer
                // steps to decide whether a loss retry is armed.
                if (LossRetryMath.ShouldArm(bound, previousBudget, keyframeBudget, TuningDefaults.LossRetryQuantizerSteps))
                    ArmLossRetry(tick, previousBudget, keyframeBudget);
            }

            // The time since the last encode is measured twice, from the millisecond tick counter
            // and from the stopwatch; frames due only by the stopwatch are recorded so the two
            // clocks can be compared.
            long sinceEncode = tick - lastEncodeTick;
            bool dueByTick = FrameRate.IsDue(sinceEncode, targetFps, screenCapture.TargetFps);
            // Before the first encode, lastEncodeTick is 0 and the stopwatch difference is
            // meaningless, so the tick difference is used instead.
            double sinceEncodeMs = lastEncodeTick != 0
                ? frameStopwatch.Elapsed.TotalMilliseconds - lastEncodeElapsedMs
                : sinceEncode;
            bool dueByClock = FrameRate.IsDue((long)Math.Round(sinceEncodeMs), targetFps, screenCapture.TargetFps);
            diagnostics.RecordFrameInterval(sinceEncode, sinceEncodeMs, dueByClock && !dueByTick);
            // A frame the send gate refuses is skipped; it is counted as paced when the capture
            // rate already fits the target and as a gate skip otherwise.
            if (!frameSendGate.ShouldSend(frameStopwatch.Elapsed.TotalMilliseconds, targetFps, screenCapture.TargetFps))
            {
                int captureTarget = screenCapture.TargetFps;
                if (captureTarget > 0 && captureTarget <= targetFps)
                    diagnostics.CountPacedSkip();
                else
                    diagnostics.CountGateSkip();
                // idle tells the next encode, which may be much later, to pass a quality ceiling
                // hint to the encoder.
                idle = true;
                return;
            }
            if (targetFps != lastReportedFps)
            {
                logger.LogInformation(
                    "Frame rate now {Fps} fps (was {Was}; ceiling {Ceiling} fps, encoder {Kbps} kbps, encode {EncodeMs:F0} ms/frame)",
                    targetFps, lastReportedFps, ceilingFps, ceiling.TargetFps(), estimatedFrameMs);
                int bitrateFps = ThrottleMath.ComputeTargetFps(estimatedFrameMs, ceilingFps);
                // The limit label is picked in order: at the ceiling, then the tier cap, then the
                // bitrate-only rate, and finally encode cost.
                string limit = targetFps >= ceilingFps ? "at ceiling"
                    : tierCap > 0 && targetFps == tierCap ? "limited by " + DegradationTierText.Label(tier) + " tier"
                    : targetFps < bitrateFps ? "limited by bitrate"
                    : "limited by encode cost";
                diagnostics.Note($"frame rate {targetFps}fps — {limit} (ceiling {ceilingFps}fps from {ceilingSource}, " +
                                 $"{ceiling.TargetFps()}kbps, encode {FormatHelper.Format(estimatedFrameMs, "F1")}ms/frame)");
                lastReportedFps = targetFps;
            }
        }

        // These encoder settings are re-applied on every encoded frame, including forced keyframes
        // that skipped the block above.
        ceiling.KeyframeBudget(ConcurrencyLimits.ThreadsForWindow(Vp8Encoder.QuantizerRange.Item2, motionAffordEnabled,
            TuningDefaults.HostCpuPriority, lowPowerMode ? TuningDefaults.LowPowerThreads() : 0));
        ceiling.RuntimeRateEnabled(motionAffordEnabled);
        // The unchanged check is timed separately, and its cost is added to pendingSendMs together
        // with the encode and send times.
        var unchangedWatch = System.Diagnostics.Stopwatch.StartNew();
        bool unchanged = IsUnchangedFrame(frame);
        diagnostics.RecordTimings(-1d, unchangedWatch.Elapsed.TotalMilliseconds, -1d, -1d, -1d);
        pendingSendMs += unchangedWatch.Elapsed.TotalMilliseconds;
        // A viewer waiting for recovery needs a frame, so an unchanged screen is still encoded.
        if (anyRecoveryPending) unchanged = false;
        // On a still screen whose quantizer window allows it, a sharp refresh keyframe is forced
        // and the quantizer ceiling is released.
        if (unchanged && !keyframe && ceiling.QuantizerWindow())
        {
            keyframe = true;
            keyframeReason = "sharp refresh (quantizer ceiling released on a still screen)";
            unchanged = false;
            ReleaseQuantizerCeiling();
            diagnostics.Note("screen still under a released quantizer ceiling - sharp refresh keyframe, refining again (3.5.31)");
        }
        // When all three conditions hold, the still screen is refreshed with the keyframe that was
        // already forced instead of being skipped.
        if (SendDecisions.AllTrue(TuningDefaults.StillKeyFrameRefines, unchanged, keyframe))
        {
            unchanged = false;
            MarkStillRefresh();
        }
        // Once the screen has converged, changed frames without a keyframe or recovery are encoded
        // only at the minor-change rate until a larger change or input arrives.
        if (!unchanged && !keyframe && !anyRecoveryPending && stillConverged && TuningDefaults.MinorChangeFpsCapEnabled)
        {
            long current = Environment.TickCount64;
            // A zero stamp means never, and long.MaxValue makes that side count as long enough
            // ago.
            long sinceEncode = lastEncodeTick == 0 ? long.MaxValue : current - lastEncodeTick;
            // lastFeedTime is read with Interlocked because it can be written from another thread.
            long lastFeed = Interlocked.Read(ref lastFeedTime);
            long sinceFeed = lastFeed == 0 ? long.MaxValue : current - lastFeed;
            if (!BackoffCalculator.IsThresholdMet(sinceEncode, sinceFeed, TuningDefaults.MinorChangeFpsCap))
            {
                // The note is written only for the first skip in a run, while every skip is
                // counted.
                if (stillSkipCount++ == 0)
                    diagnostics.Note($"screen converged, only minor changes since - encoding at most {TuningDefaults.MinorChangeFpsCap}fps " +
                                     "until a larger change or input (3.5.34 D1, 3.9.3 B213)");
                diagnostics.CountStillSkip();
                idle = true;
                return;
            }
        }
        else if (stillConverged && !TuningDefaults.MinorChangeFpsCapEnabled)
        {
            // Turning the minor-change cap off while converged leaves still mode right away.
            LeaveStillMode("switched off");
        }
        // An unchanged frame with no keyframe due is dropped here.
        if (!keyframe && unchanged)
        {
            diagnostics.CountStillSkip();
            idle = true;
            return;
        }
        // When the viewport skip percentage is set and the frame exceeds that share, it is
        // dropped, and lastBudgetSkipTick tells the shared ceiling below that a budget skip
        // happened recently.
        if (!keyframe && !anyRecoveryPending && TuningDefaults.ViewportSkipPercent() > 0 &&
            FrameThresholds.IsOverBudget(TuningDefaults.ViewportSkipPercent(), MeasureViewportShare(viewers, out double viewportShare), viewportShare))
        {
            lastBudgetSkipTick = tick;
            diagnostics.CountBudgetSkip();
            idle = true;
            return;
        }

        // Viewers asking for recovery are answered from a stored reference when one fits,
        // otherwise with a keyframe.
        bool recoveryAvailable = RecoveryAvailable();
        // A slot of -1 means no stored reference is used; recovering stays null unless some viewer
        // is answered from a reference.
        int recoverySlot = -1;
        List<WebRtcSession>? recovering = null;
        if (anyRecoveryPending)
        {
            foreach (var viewer in viewers)
            {
                // Each viewer's recovery flag is cleared as it is collected, and is raised again
                // after the encode if the recovery did not take.
                if (viewer.IsKeyFrame)
                {
                    viewer.IsKeyFrame = false;
                    recovering ??= new List<WebRtcSession>();
                    recovering.Add(viewer);
                }
            }
            // If a keyframe is already going out, it answers the recovering viewers, so the list
            // is dropped.
            if (recovering != null && !keyframe)
            {
                recoverySlot = recoveryAvailable ? FindRecoverySlot(recovering) : -1;
                // With no usable slot, the recovering viewers are answered with a keyframe
                // instead, counted as a join and stamped like the requesters at the top.
                if (recoverySlot < 0)
                {
                    keyframe = true;
                    keyframeReason = "viewer request/join";
                    foreach (var viewer in recovering)
                    {
                        askedBy ??= new List<string>();
                        askedBy.Add(viewer.GetSessionKey());
                        Interlocked.Exchange(ref viewer.SequenceNumber, now);
                    }
                    joinKeyframeCount++;
                    recovering = null;
                }
            }
            else
            {
                recovering = null;
            }
            // Either way of answering recovery counts as a join for the clean-link timing.
            if (recovering != null || keyframe)
                lastJoinTick = Environment.TickCount64;
        }

        var encodeWatch = System.Diagnostics.Stopwatch.StartNew();
        // Process kernel and user times are sampled around the encode so its CPU cost is recorded
        // apart from wall time.
        double kernelBefore = ProcessTimes.KernelMs();
        double userBefore = ProcessTimes.UserMs();
        RecoveryController.RecoveryDecision decision = default;
        int quantizer;
        double resizeCost;
        // Everything from queueing the keyframe to reading the congestion model's slots happens
        // under encoderLock, so the encoder state and the recovery decision match this frame.
        lock (encoderLock)
        {
            if (disposed) return;
            try
            {
                if (keyframe) ceiling.QueueKeyframe();
                // The hint is passed after an idle gap or for a repeated frame, and idle is
                // cleared because this frame is being encoded.
                if (idle || frame.IsRepeat) ceiling.QualityCeilingHint();
                idle = false;
                long presentationTicks = congestionModel.BuildRequest(tick, recoveryAvailable, keyframe, recoverySlot);
                if (ceiling.UsesExternalClock()) ceiling.SetLastPresentationTicks(presentationTicks);
                frameState.FrameBytes = ceiling.Encode(frame.Width, frame.Height, frame.Data, frame.Format);
                quantizer = ceiling.LastQuantizer();
                resizeCost = ceiling.RebuildPending();
                bool rebuilt = ceiling.PendingRebuildCause() != EncoderRebuildCause.None;
                if (rebuilt) lastRebuildTick = tick;
                // The decision gets whether the encode produced bytes and whether the encoder
                // rebuilt, so it can choose a recovery path.
                decision = congestionModel.Resolve(tick, frameState.FrameBytes != null && frameState.FrameBytes.Length > 0,
                    ceiling.ShouldRebuildForQuantizer(), rebuilt);
                cpuLoadPercent = congestionModel.GetSlot(0);
                cpuLoadLast = congestionModel.GetSlot(1);
            }
            catch (Exception ex)
            {
                // Any encode exception drops this frame after logging; the next captured frame
                // starts over.
                debugLogger.LogError(ex, "VP8 encode failed");
                return;
            }
        }
        diagnostics.RecordEncodeTimes(ProcessTimes.Delta(kernelBefore, ProcessTimes.KernelMs()),
            ProcessTimes.Delta(userBefore, ProcessTimes.UserMs()), resizeCost);
        // Unless a golden restore answers them, the recovering viewers get their flag back when
        // the encode produced nothing or ShouldRebuildForQuantizer() is false, so they ask again
        // on the next frame.
        if (recovering != null && decision.Kind != RecoveryController.RecoveryKind.GoldenRestore)
        {
            if (frameState.FrameBytes == null || frameState.FrameBytes.Length <= 0 || !ceiling.ShouldRebuildForQuantizer())
            {
                foreach (var viewer in recovering)
                    viewer.IsKeyFrame = true;
            }
        }
        // An empty encode result means nothing to send, so processing ends here.
        if (frameState.FrameBytes == null || frameState.FrameBytes.Length == 0) return;

        int frameBytes = frameState.FrameBytes.Length;
        frameQueue.AddSample(tick, frameBytes);
        lastQuantizer = quantizer;
        if (!ceiling.ShouldRebuildForQuantizer()) encodeLimiter.UpdateSmoothing(quantizer);
        // lastStatsTick accumulates the bits of every encoded frame.
        lastFrameBits = frameBytes * 8L;
        lastStatsTick += lastFrameBits;
        double encodeMs = encodeWatch.Elapsed.TotalMilliseconds;
        pendingSendMs += encodeMs;
        // In a VP8 frame tag, bit 0 of the first byte is 0 for a key frame, so this reads what the
        // encoder actually emitted, whatever was asked for.
        bool isKeyframe = (frameState.FrameBytes[0] & 1) == 0;
        // Non-key frames inside the warm-up window after an encoder rebuild are kept out of the
        // encode-time averages and only counted.
        bool warmedUp = FrameGate.IsGateOpen(tick - lastRebuildTick, lastRebuildTick != 0, TuningDefaults.EncoderWarmupMs);
        if (!keyframe && !isKeyframe && !warmedUp)
        {
            warmupFrames++;
            warmupMs += encodeMs;
            if (TuningDefaults.WarmupPeakEnabled() && motionAffordEnabled && StreamingPolicy.IsHighBitrate(reaskPending, encodeMs))
                warmupPeakMs = Math.Max(warmupPeakMs, encodeMs);
        }
        if (!keyframe && !isKeyframe && warmedUp)
        {
            // The first warmed-up frame writes a summary of the excluded frames and resets the
            // counters.
            if (warmupFrames > 0)
            {
                diagnostics.Note($"encoder warm-up: {warmupFrames} frame(s) after the rebuild left out of " +
                                 $"the encode-time average, {warmupMs / warmupFrames:0.0}ms each against {estimatedFrameMs:0.0}ms (3.8.4)");
                warmupFrames = 0;
                warmupMs = 0d;
            }
            estimatedFrameMs = ThrottleMath.Smooth(estimatedFrameMs, encodeMs);
            measuredFrameMs = ThrottleMath.SmoothUnlessForced(measuredFrameMs, encodeMs, stillConverged);
            // resizeMs moves 15% toward the latest resize cost: from 10 ms with a cost of 20 ms it
            // becomes 11.5 ms.
            resizeMs += 0.15 * (resizeCost - resizeMs);
        }

        // Motion afford: can a full-resolution frame be encoded and sent fast enough for the motion floor?
        bool highMotion = IsHighMotion();
        bool predictsFullSize = false;
        // While downscaled in high motion, affordSince marks when the predicted full-size cost
        // first fell to 40 ms or below, and resets when it rises above.
        if (motionAffordEnabled && motionDownscaled && highMotion)
        {
            double predictedMs = StreamingPolicy.ComputeScaledRate(estimatedFrameMs + sendMs,
                StreamingPolicy.GetScaleFactor(true, settingsService.Current.Mode));
            if (predictedMs > 0d && predictedMs <= 40d)
            {
                if (affordSince == 0) affordSince = tick;
            }
            else
            {
                affordSince = 0;
            }
            predictsFullSize = StreamingPolicy.IsStartupPhase(true, reaskConfirmations, affordSince == 0 ? -1L : tick - affordSince);
        }
        else
        {
            affordSince = 0;
        }
        // Once a downscale verdict exists, the full-resolution question is asked again, either
        // because full size is predicted or because the re-ask spacing allows it.
        if (motionAffordEnabled && motionDownscaled && lastBacklogCheck != 0)
        {
            if (predictsFullSize ||
                StreamingPolicy.IsWithinClampedWindow(tick - lastBacklogCheck, reaskConfirmations, (long)TuningDefaults.QueueAskSpacingMs))
            {
                long verdictAgeS = (tick - lastBacklogCheck) / 1000;
                motionDownscaled = false;
                downscaleConfirmed = false;
                affordReported = false;
                reaskPending = true;
                warmupPeakMs = 0d;
                // lastStallTick pushes the next verdict report 3 s into the future so the re-asked
                // frames can settle first.
                lastStallTick = tick + 3000;
                affordSince = 0;
                underSince = 0;
                speedFirst = highMotion;
                // High motion re-asks at cpu-used 5, otherwise at 2.
                int reaskCpuUsed = highMotion ? 5 : 2;
                string why = predictsFullSize
                    ? $"the downscaled cost has predicted full size under {FormatHelper.Format(40d, "0")}ms for 10s, 3.8.7"
                    : "due";
                logger.LogInformation(
                    "Motion afford re-ask ({Why}): the UNDER verdict measured {Age}s ago is asked again at full resolution, cpu-used {CpuUsed} ({Confirmations} re-ask(s) confirmed it so far)",
                    why, verdictAgeS, reaskCpuUsed, reaskConfirmations);
                diagnostics.Note($"motion re-ask - the UNDER verdict measured {verdictAgeS}s ago is asked again at full " +
                                 $"resolution, cpu-used {reaskCpuUsed} ({reaskConfirmations} confirmed so far, 3.7.7; {why})");
            }
        }
        // The afford verdict is skipped while the speed is pinned.
        if (motionAffordEnabled && !IsSpeedPinned())
        {
            double fullFrameMs = estimatedFrameMs + sendMs;
            // underSince records when the full-size cost, encode plus send, first became
            // acceptable and resets when it stops being so.
            bool under = StreamingPolicy.IsAcceptableRate(fullFrameMs);
            if (!under)
                underSince = 0;
            else if (underSince == 0)
                underSince = tick;
            bool warmupUnder = TuningDefaults.WarmupPeakEnabled() && reaskPending && warmupPeakMs > 0d;
            // The UNDER verdict needs the acceptable cost to last for the motion pressure window,
            // or a slow warm-up frame during a re-ask.
            bool verdictUnder = (under && StreamingPolicy.IsAtLeast(tick - underSince, (long)TuningDefaults.MotionPressureSustainMs)) || warmupUnder;
            bool goSpeedFirst = verdictUnder && highMotion && !speedFirst;
            int measuredCpuUsed = speedFirst ? 5 : 2;
            // A positive report is made only once, after the stall delay has passed and a
            // full-frame cost has been measured.
            bool reportOk = !affordReported && lastStallTick != 0 && tick >= lastStallTick && fullFrameMs > 0d;
            if (TuningDefaults.WarmupPeakEnabled() && StreamingPolicy.ShouldAdjust(reaskPending, reportOk, verdictUnder, under))
                reportOk = false;
            double scale = StreamingPolicy.GetScaleFactor(true, settingsService.Current.Mode);
            bool freezeScale = verdictUnder && !goSpeedFirst && StreamingPolicy.IsSufficientArea(fullFrameMs, scale);
            // A report counts re-ask confirmations: each UNDER answer to a re-ask adds one, and
            // any other answer resets the count.
            if (verdictUnder || reportOk)
            {
                affordReported = true;
                double fullFps = StreamingPolicy.ToIntervalMs(fullFrameMs);
                string verdict = goSpeedFirst
                    ? "cpu-used 5 at full resolution (speed first, 3.8.7)"
                    : verdictUnder
                        ? "downscale x" + FormatHelper.Format(scale, "0.00") + ", " +
                          DescribeEncoderLevel(StreamingPolicy.GetEncoderLevel(true, freezeScale, TuningDefaults.VideoCoarseShrink, false))
                        : $"holding full resolution, cpu-used {measuredCpuUsed}";
                if (highMotion && measuredCpuUsed != 2)
                    verdict += $" (measured at cpu-used {measuredCpuUsed}, 3.8.7)";
                if (warmupUnder)
                    verdict = verdict + " (a warm-up frame took " + FormatHelper.Format(warmupPeakMs, "0") + "ms, 3.9.12)";
                logger.LogInformation(
                    "Motion afford: full-resolution frame costs {FrameMs:0.0} ms (encode {EncodeMs:0.0} + send {SendMs:0.0}) = {Fps:0.0} fps against a {Floor} fps floor — {Verdict}",
                    fullFrameMs, estimatedFrameMs, sendMs, fullFps, 20, verdict);
                diagnostics.Note($"motion afford {(verdictUnder ? "UNDER" : "ok")} " +
                                 $"(full-res {FormatHelper.Format(fullFrameMs, "0.0")}ms = encode {FormatHelper.Format(estimatedFrameMs, "0.0")} " +
                                 $"+ send {FormatHelper.Format(sendMs, "0.0")} => {FormatHelper.Format(fullFps, "0.0")}fps vs 20fps floor) - {verdict}" +
                                 (reaskPending ? " (re-ask, 3.7.7)" : ""));
                if (reaskPending)
                    reaskConfirmations = verdictUnder ? reaskConfirmations + 1 : 0;
                reaskPending = false;
                warmupPeakMs = 0d;
            }
            // Speed first restarts the measurement: the verdict is asked again after another 3 s
            // delay at the faster setting.
            if (goSpeedFirst)
            {
                speedFirst = true;
                underSince = 0;
                affordReported = false;
                lastStallTick = tick + 3000;
                ApplySpeedFirst();
            }
            else if (verdictUnder)
            {
                // Otherwise an UNDER verdict downscales, and lastBacklogCheck marks the time the
                // re-ask logic above measures from.
                motionDownscaled = true;
                downscaleFrozen = freezeScale;
                downscaleConfirmed = false;
                lastBacklogCheck = tick;
            }
        }

        // A fingerprint is taken at most every 500 ms, plus on every forced keyframe and whenever
        // a recovery slot was used.
        bool fingerprintDue = tick - lastFingerprintTick >= 500;
        bool takeFingerprint = keyframe || fingerprintDue || recoverySlot >= 0;
        if (takeFingerprint) lastFingerprintTick = tick;
        byte[]? fingerprint = null;
        // The fingerprint arguments depend only on whether the pixel format is BGRA; a hash of 0
        // means no fingerprint was taken this frame.
        uint fingerprintHash = takeFingerprint
            ? frame.Format == VideoPixelFormat.Bgra
                ? FrameFingerprint.ComputeFingerprint(frame.Data, frame.Width, frame.Height, 4, 2, 1, 0, out fingerprint)
                : FrameFingerprint.ComputeFingerprint(frame.Data, frame.Width, frame.Height, 1, 0, 0, 0, out fingerprint)
            : 0u;
        // Keyframes the encoder produced on its own, without being asked, are counted separately.
        if (isKeyframe && !keyframe) diagnostics.CountEncoderKeyframe();
        diagnostics.RecordViewerCount(activeViewers.Length);
        diagnostics.RecordFrame(encodedWidth > 0 ? encodedWidth : frame.Width, encodedHeight > 0 ? encodedHeight : frame.Height,
            frameBytes, isKeyframe, encodeMs, quantizer);
        stabilityTracker.RecordSent(frameBytes, isKeyframe, Environment.TickCount64);

        int bitrateKbps = ceiling.TargetFps();
        // The encoder line is noted whenever the target changes, and the settings line only the
        // first time; uploadAdjustCount holds the last target noted.
        if (bitrateKbps != uploadAdjustCount)
        {
            var (qmin, qmax) = Vp8Encoder.QuantizerRange;
            if (!configLogged)
            {
                diagnostics.Note($"config from {settingsService.SettingsPath} — maxFps={settingsService.Current.MaxFrameRate} " +
                                 $"mode={settingsService.Current.Mode} suppressStillFrames={settingsService.Current.SuppressStillFrames} " +
                                 $"pacedKeyframeSend={settingsService.Current.PacedKeyframeSend} " +
                                 $"reduceFpsOnBattery={settingsService.Current.ReduceFrameRateOnBattery} " +
                                 $"captureBackendRequested={(settingsService.Current.UseDesktopDuplication ? "DXGI" : "GDI")} " +
                                 "(what actually served frames: see the \"capture source\" events)");
            }
            diagnostics.Note($"encoder={(VideoCodecs.FFmpegAvailable ? "FFmpeg/libvpx" : "Encoders/vpxmd")} " +
                             $"target={bitrateKbps}kbps qmin={qmin} qmax={qmax}");
            if (!configLogged && diagnostics.LogPath != null)
                debugLogger.LogInformation("Session quality log: {Path}", diagnostics.LogPath);
            configLogged = true;
            uploadAdjustCount = bitrateKbps;
        }
        // Each encoder note that is not null is forwarded to diagnostics.
        string? initNote = ceiling.ScaleCheckCount();
        if (initNote != null) diagnostics.Note("encoder init — " + initNote);
        string? speedNote = ceiling.TakeSpeedNote();
        if (speedNote != null) diagnostics.Note("encoder " + speedNote);
        string? clockNote = ceiling.FlagClockReset();
        if (clockNote != null) diagnostics.Note("encoder " + clockNote);
        string? rateNote = ceiling.RuntimeRateEnabled();
        if (rateNote != null) diagnostics.Note("encoder " + rateNote);
        // The paced keyframe send setting is read from the settings once and then kept; this code
        // does not read it again.
        if (!pacedSendOverride.HasValue)
            pacedSendOverride = settingsService.Current.PacedKeyframeSend;

        // From here ShouldRebuildForQuantizer() drives the keyframe accounting: IsDirty decides
        // the bandwidth estimator sample, lastKeyframeBytes and the unasked keyframe note.
        frameState.IsDirty = ceiling.ShouldRebuildForQuantizer();
        EncoderRebuildCause rebuildCause = ceiling.PendingRebuildCause();
        var frameStats = ceiling.LastFrameStats;
        frameState.Bitrate = frameStats.Item1;
        frameState.ByteCount = frameStats.Item2;
        frameState.Duration = frameStats.Item3;
        frameState.Stride = ceiling.TargetFps();
        frameState.Height = ceiling.CpuUsed();
        frameState.Width = ceiling.QualityFloor();
        frameState.State = ceiling.LastQuantizer();
        frameState.Scale = rateBudget.Scale(frameState.Stride, tick);
        rateBudget.Record(frameBytes);
        frameState.IsKeyFrame = false;
        if (frameState.IsDirty)
        {
            // When the encoder reports no credited deferrals, the upper end of the quantizer range
            // is passed instead.
            int deferrals = ceiling.CreditedDeferralCount();
            frameState.IsKeyFrame = bandwidthEstimator.Add(frameBytes, frameState.ByteCount, frameState.State,
                deferrals > 0 ? deferrals : Vp8Encoder.QuantizerRange.Item2);
            ceiling.KeyframeRatio(bandwidthEstimator.CurrentRatio);
        }
        feedbackTracker.Record(frameBytes, frameState.State, frameState.IsDirty, Vp8Encoder.QuantizerRange.Item2);
        TrackEncoderOutput(tick, frameState.Width, frameState.Stride);
        if (frameState.IsDirty) lastKeyframeBytes = frameBytes;

        // Shared quality ceiling across viewers.
        int withheldBefore = throttle.SuppressedCount;
        int shareKbps = frameState.Stride;
        // With SharedFollowsSlower on, the slowest viewer's rate replaces the encoder rate as the
        // share, provided it is positive.
        if (TuningDefaults.SharedFollowsSlower)
        {
            int slowestKbps = SlowestViewerKbps(viewers);
            if (slowestKbps > 0) shareKbps = slowestKbps;
        }
        // The shared ceiling is evaluated only on frames where IsDirty is false; a budget skip
        // within the last 3000 ms is passed in as a flag.
        if (!frameState.IsDirty)
        {
            BitrateController.BitrateChange? change = throttle.Evaluate(tick, frameBytes, frameState.State,
                Vp8Encoder.QuantizerRange.Item2, shareKbps, viewers.Length, TuningDefaults.SharedCeilingSteps,
                motionAffordEnabled, TuningDefaults.SharedCeilingSteps, lowPowerMode ? TuningDefaults.LowPowerThreads() : 0,
                TuningDefaults.SharedCeilingMinViewers(), lastBudgetSkipTick != 0 && !(tick - lastBudgetSkipTick > 3000));
            if (change.HasValue)
            {
                var applied = change.GetValueOrDefault();
                ceiling.TargetBitrateKbps = throttle.ScaleToLevel(Vp8Encoder.QuantizerRange.Item2);
                // Lowering or holding the ceiling gives a short note; raising it also lists the
                // frame counts and rates behind the change.
                string note = applied.ToCeiling <= applied.FromCeiling
                    ? $"shared ceiling q{applied.FromCeiling} → q{applied.ToCeiling}: {applied.Reason}, {applied.Viewers} viewers (3.7.0 B154)"
                    : $"shared ceiling q{applied.FromCeiling} → q{applied.ToCeiling}: {applied.Viewers} viewers, " +
                      $"{applied.AtCeilingPct:0}% of {applied.Frames} frames at the ceiling, sent {applied.SentKbps} " +
                      $"against {applied.TargetKbps}kbps, {applied.Reason} (3.7.0 B154)";
                diagnostics.Note(note);
            }
        }
        // A growing withheld count is noted at most every 30 s.
        if (throttle.SuppressedCount > withheldBefore && tick - lastWithheldNote >= 30000)
        {
            lastWithheldNote = tick;
            diagnostics.Note($"shared ceiling kept at q{Vp8Encoder.QuantizerRange.Item2}: over the share at the " +
                             $"ceiling, but the screen is not in sustained motion (smoothed changed {FormatHelper.Format(smoothedChange * 100d, "0")}%, " +
                             $"encode {(encodedWidth == 0 ? "native" : $"{encodedWidth}x{encodedHeight}")}); " +
                             $"{throttle.SuppressedCount} withheld this session (3.7.2 B154)");
        }
        frameState.TimeStamp = frameState.ByteCount * frameState.Duration;

        if (keyframe)
        {
            // A keyframe request that follows the previous one too closely, per StallCheck with a
            // 2500 ms window, is taken to mean the previous keyframe was lost, and the streak
            // grows.
            long sinceLastRequest = lastKeyframeRequestTick == 0 ? long.MaxValue : tick - lastKeyframeRequestTick;
            if (StallCheck.IsStalled(TuningDefaults.KeyFrameRepairHold, sinceLastRequest, 2500L,
                    Interlocked.Read(ref lastKeyframeTime), lastKeyframeRequestTick))
            {
                keyframeLossStreak++;
                logger.LogWarning(
                    "Keyframe requested {Ms} ms after the last one — that keyframe appears not to have arrived ({Count} in a row)",
                    sinceLastRequest, keyframeLossStreak);
            }
            else
            {
                keyframeLossStreak = 0;
            }
            lastKeyframeRequestTick = tick;
            // The packet count rounds up to 1150-byte packets: 5000 bytes gives (5000 + 1149) /
            // 1150 = 5 packets.
            int packets = (frameBytes + 1150 - 1) / 1150;
            // Pacing spreads a keyframe over 1 to 4 times the base time, growing with the loss
            // streak up to 3.
            int spread = 1 + Math.Min(keyframeLossStreak, 3);
            double spreadMs = pacedSendOverride.GetValueOrDefault() && ModeBudget.ShouldPace(frameBytes, frameState.IsDirty)
                ? ModeBudget.SpreadMs(frameBytes, packets, ceiling.TargetFps(), spread, viewers.Length,
                    GetUploadLimitKbps(ceiling.TargetFps(), viewers.Length))
                : 0d;
            logger.LogDebug(
                "Sending keyframe: {Bytes} bytes ≈ {Packets} RTP packets, {Mode} over {Spread:F0} ms (≈{BurstMbps:F1} Mbps, spreadFactor {Factor})",
                frameBytes, packets, pacedSendOverride.GetValueOrDefault() ? "paced" : "unpaced", spreadMs,
                spreadMs > 0d ? frameBytes * 8d / spreadMs / 1000d : 0d, spread);
            diagnostics.Note(string.Concat(
                $"keyframe {frameBytes / 1024}KB in {packets} packets, ",
                spreadMs > 0d
                    ? $"paced over {FormatHelper.Format(spreadMs, "F0")}ms ≈ {FormatHelper.Format(frameBytes * 8d / spreadMs / 1000d, "F1")}Mbps burst"
                    : "unpaced",
                keyframeLossStreak > 0 ? $", {keyframeLossStreak} lost in a row" : "",
                spreadMs > 0d ? DescribePacing(viewers) : "",
                spreadMs > 0d ? DescribeLinks(viewers) : "",
                askedBy != null ? ", asked by " + string.Join(" ", askedBy) : "",
                rebuildCause != EncoderRebuildCause.None ? ", rebuilt for " + EncoderRebuildCauseNames.Describe(rebuildCause) : "",
                DescribeFrame(ref frameState),
                " — ",
                keyframeReason.Length == 0 ? "encoder decision" : keyframeReason));
            // lastKeyframeSize feeds the safety keyframe interval on the next frame.
            lastKeyframeSize = frameBytes;
            int ceilingQuantizer = ceiling.TakeQuantizerNote();
            // keyframeAtCeiling is true when this keyframe's quantizer reached a positive ceiling
            // quantizer.
            keyframeAtCeiling = ceilingQuantizer > 0 && quantizer >= ceilingQuantizer;
        }
        else if (frameState.IsDirty)
        {
            // Keyframes no step asked for are counted and their bytes summed for the session.
            unaskedKeyframes++;
            unaskedKeyframeBytes += frameBytes;
            int packets = (frameBytes + 1150 - 1) / 1150;
            diagnostics.Note($"encoder emitted an unasked keyframe: {frameBytes / 1024}KB ({packets} packets), " +
                             $"{unaskedKeyframes} so far this session, {unaskedKeyframeBytes / 1024L}KB total, " +
                             $"rebuild: {EncoderRebuildCauseNames.Describe(rebuildCause)}" + DescribeFrame(ref frameState));
        }
        if (frameState.IsDirty)
        {
            // After a keyframe, the keyframe budget cap is raised back to at least 64 KiB.
            inputAccess.RaiseCap(Math.Max(65536, TuningDefaults.KeyFrameMaxTargetBytes));
            Interlocked.Increment(ref keyframesSentSinceStep);
        }
        RecordEncodedBytes(frameBytes);
        lastEncodeTick = tick;
        lastEncodeElapsedMs = frameStopwatch.Elapsed.TotalMilliseconds;
        // The send gate is committed with the stopwatch time of this encode, which the next gate
        // check measures from.
        frameSendGate.Commit(lastEncodeElapsedMs);
        uint rtpTimestamp = ElapsedRtpTicks(tick);
        // Fingerprints go to separate keyframe and frame records keyed by the RTP timestamp.
        if (fingerprintHash != 0u)
        {
            string? fingerprintText = fingerprint == null ? null : FrameFingerprint.EncodeBase32(fingerprint);
            if (keyframe)
                diagnostics.RecordKeyframeFingerprint(rtpTimestamp, fingerprintHash, fingerprintText);
            else
                diagnostics.RecordFrameFingerprint(rtpTimestamp, fingerprintHash, fingerprintText);
        }

        // The temporal layer count is clamped to 1 or 2, and the session is rebuilt with its
        // existing options whenever that count changes.
        int layers = Math.Clamp(Math.Min(ceiling.MaxLayers(), TuningDefaults.TemporalLayers), 1, 2);
        if (encoderSession.LayerCount() != layers)
            encoderSession = new EncoderSession(layers, encoderSession.Options());
        QualityTier? layerTier = encoderSession.NextTier(ceiling.ShouldRebuildForQuantizer(), ceiling.SwsFlagsOverride(),
            TuningDefaults.TemporalLayeringMode);
        if (layerTier.HasValue)
        {
            QualityTier value = layerTier.GetValueOrDefault();
            // An unpinned tier takes the recovery decision's key index and golden flags, so the
            // sent frame matches what the encoder was told.
            if (!value.IsPinned() && decision.KeyIdx >= 0)
            {
                value.SetKeyIndex(decision.KeyIdx);
                value.SetGoldenOnly(decision.GoldenOnly);
                value.SetGoldenRefresh(decision.GoldenRefresh);
                layerTier = value;
            }
        }
        // A reference is stored in slot 0 or 1, chosen by the decision generation's low bit,
        // whenever a golden refresh happened or ShouldRebuildForQuantizer() is true.
        if (decision.KeyIdx >= 0 && (decision.GoldenRefresh || ceiling.ShouldRebuildForQuantizer()))
            RememberReference(decision.Generation & 1, ceiling.ShouldRebuildForQuantizer(), rtpTimestamp,
                fingerprint ?? FingerprintOf(frame), tick);
        // Viewers answered by a golden restore get their answer here, not the keyframe path.
        if (recovering != null && decision.Kind == RecoveryController.RecoveryKind.GoldenRestore)
            AnswerWithGoldenRestore(recovering, decision, rtpTimestamp, frameBytes, fingerprint, tick);

        var sendWatch = System.Diagnostics.Stopwatch.StartNew();
        bool paced = pacedSendOverride.GetValueOrDefault() && ModeBudget.ShouldPace(frameBytes, frameState.IsDirty);
        // A streak with no re-request for 2500 ms is cleared before this send, so pacing goes back
        // to 1x; a keyframe sent on this frame just reset the request tick, so it cannot clear its
        // own streak.
        if (keyframeLossStreak > 0 && tick - lastKeyframeRequestTick >= 2500)
        {
            diagnostics.Note($"keyframe loss streak of {keyframeLossStreak} cleared - no re-request within 2500ms, pacing spread back to 1x");
            keyframeLossStreak = 0;
        }
        int spreadFactor = 1 + Math.Min(keyframeLossStreak, 3);
        // Without per-viewer sending, the frame goes out directly, and the send time is smoothed
        // into sendMs only for non-keyframes.
        if (!TuningDefaults.PerViewerSend)
        {
            SendDirect(viewers, frameState.FrameBytes, rtpTimestamp, layerTier, 1, ceiling.TargetFps());
            double directMs = sendWatch.Elapsed.TotalMilliseconds;
            diagnostics.RecordTimings(-1d, -1d, directMs, -1d, -1d);
            pendingSendMs += directMs;
            if (!keyframe && !isKeyframe)
                sendMs = ThrottleMath.Smooth(sendMs, directMs);
            return;
        }
        double backlogAgeMs = TuningDefaults.PacedSendAhead ? pacedSendQueue.GetPendingAgeMs(2000) : PacedBacklogAgeMs();
        // With at least two frames queued behind one still being sent, the queue is dropped, this
        // frame is not sent, and the next call starts with a keyframe through
        // backlogKeyframePending.
        if (pacedSendQueue.LowWater >= 2)
        {
            int dropped = pacedSendQueue.HighWater + 1;
            pacedSendQueue.Resync(0);
            backlogKeyframePending = true;
            diagnostics.RecordBacklogAge(backlogAgeMs);
            diagnostics.RecordTimings(-1d, -1d, sendWatch.Elapsed.TotalMilliseconds, -1d, -1d);
            pendingSendMs += sendWatch.Elapsed.TotalMilliseconds;
            diagnostics.Note($"paced send backlog: the sender is still on one frame after {backlogAgeMs:0}ms with 2 queued behind it - " +
                             $"{dropped} unsent frame(s) dropped, the next frame is a keyframe (3.5.51)");
            StepBacklogLadder(tick);
            return;
        }
        // Paced frames, or any frame when WindowSize is false, try the send lanes first; if they
        // refuse, the frame is sent synchronously.
        if ((paced || !pacedSendQueue.WindowSize) &&
            TrySubmitToLanes(new LaneState(viewers, frameState.FrameBytes, rtpTimestamp, layerTier, spreadFactor, ceiling.TargetFps(), false, paced)))
        {
            diagnostics.RecordBacklogAge(backlogAgeMs);
        }
        else
        {
            double laneMs = SendFrameToViewers(viewers, frameState.FrameBytes, rtpTimestamp, layerTier, paced, spreadFactor,
                ceiling.TargetFps(), null, null, 1);
            diagnostics.RecordTimings(-1d, -1d, -1d, -1d, laneMs);
            if (backlogAgeMs > 0d)
                diagnostics.RecordBacklogAge(backlogAgeMs);
        }
        double sendElapsedMs = sendWatch.Elapsed.TotalMilliseconds;
        diagnostics.RecordTimings(-1d, -1d, sendElapsedMs, -1d, -1d);
        pendingSendMs += sendElapsedMs;
        // Keyframes are left out of the smoothed send time so their larger bursts do not inflate
        // the motion-afford cost.
        if (!keyframe && !isKeyframe)
            sendMs = ThrottleMath.Smooth(sendMs, sendElapsedMs);
    }
}
