/*
 * Handles the per-viewer peer plumbing and the per-frame encode-size decision for the WebRTC host.
 * Remote ICE candidates are held in `pendingIceCandidates` until the viewer's peer connection
 * exists. `RecoverQueuedIce` then moves them into the session's own list, and `ApplyPendingIce` or
 * `QueueRemoteIce` hand them to the connection. Data channels split into one control channel,
 * whose Opened event triggers the initial messages, and input channels wired to `ChannelState`
 * handlers. On each captured frame, `OnFrameCaptured` splits established viewers into main and
 * isolated lanes. `TryPlanViewport` merges viewport requests, hold timers, power and scroll
 * scaling and the downscale ladder (guarded by `ladderLock`) into a size proposed only after it
 * has stayed steady.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    private void LogKeyframeStall(long timeMs, int keyframeBytes, int ladderStep)
    {
        // A quiet time of zero or less turns the delivery downscale ladder off, so no step is
        // attempted and nothing is logged.
        if (TuningDefaults.DeliveryDownscaleQuietMs() <= 0) return;
        int from, to; bool entered;
        long quietMs;
        int depth;
        // The step result, backoff delay and cooldown depth are read together under the lock, so
        // the message below describes one consistent ladder state even if another thread steps the
        // ladder concurrently.
        lock (ladderLock)
        {
            entered = feedbackStats.TryStepUp(timeMs, out from, out to);
            quietMs = feedbackStats.BackoffDelay;
            depth = feedbackStats.Cooldown;
        }
        // When `TryStepUp` reports that no step was entered, the ladder is unchanged and there is
        // nothing to tell the operator.
        if (!entered)
            return;
        // THE note — depth and floor, in terms the operator can act on.
        var qmax = SizeSteps.GrowSteps(
            TuningDefaults.FloorMaxQuantizer, ladderStep);
        // `quietMs / 1000` is integer division, so a 2500 ms backoff is reported as 2 s.
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)logger, "Keyframes still not assembling at {Bytes} bytes with the keyframe ladder exhausted (qmax {QMax}) — encode size reduced to x{Scale} (delivery downscale step {From} -> {To}); it steps back up after {QuietS}s with no holed keyframe (B60)", new object[] { keyframeBytes, qmax, FormatHelper.Format(StepController.ScaleFor(to), "0.00"), from, to, quietMs / 1000 });
        // The relapse suffix appears only when the cooldown depth is positive, i.e. the quiet
        // period has already been lengthened by earlier relapses.
        var note = "delivery downscale step " + from + " → " + to + ": encode x" + (FormatHelper.Format(StepController.ScaleFor(to), "0.00")) + " " + ("— keyframes still holed at " + keyframeBytes / 1024 + "KB with the ladder exhausted (qmax " + qmax + "); fewer pixels is the lever left. Releases one step after " + quietMs / 1000 + "s quiet") + (depth > 0 ? " (relapse " + depth + ", quiet doubled)" : "") + " (B60)";
        diagnostics.Note(note);
    }

    /// <summary>
    /// Returns the ladder level after trying to step down: the current `Level` when no release
    /// happened, otherwise the new level `to`. `TryPlanViewport` calls this on every planning pass,
    /// so releases happen only as often as planning runs.
    /// </summary>
    private int ReleaseDownscaleStep(long now)
    {
        int from, to;
        long quietMs;
        lock (ladderLock)
        {
            if (!feedbackStats.TryStepDown(now, out from, out to)) return feedbackStats.Level;
            quietMs = feedbackStats.BackoffDelay;
        }
        // Logging and the diagnostics note run outside `ladderLock`, so the lock covers only the
        // ladder update itself.
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)logger, "No holed keyframe for {QuietS}s — delivery downscale step {From} -> {To} (encode x{Scale}) (B60)", new object[] { quietMs / 1000, from, to, FormatHelper.Format(StepController.ScaleFor(to), "0.00") });
        diagnostics.Note("delivery downscale released " + from + " → " + to + ": encode x" + (FormatHelper.Format(StepController.ScaleFor(to), "0.00")) + " " + ("— no holed keyframe for " + quietMs / 1000 + "s (B60)"));
        return to;
    }

    /// <summary>
    /// Starts the disconnect-grace loop for a viewer on the thread pool; the task is not awaited,
    /// so exceptions inside `RunAsync` are not observed here.
    /// </summary>
    private void StartViewerLoop(string viewerId, WebRtcSession session)
    {
        var state = new DisconnectGraceState();
        state.Host = this;
        state.ViewerId = viewerId;
        state.Viewer = session;
        // Any earlier ConnectCancel on the session is cancelled and disposed before the new source
        // is installed, so an earlier loop started here is told to stop.
        CancelSendToken(state.Viewer);
        state.Cancellation = new CancellationTokenSource();
        state.Viewer.ConnectCancel = state.Cancellation;
        _ = Task.Run(state.RunAsync);
    }

    /// <summary>
    /// Starts the connect watchdog for a peer on the thread pool, fire-and-forget. Its token source
    /// becomes `session.StreamCancel`, which `CancelWatchToken` later cancels and disposes.
    /// </summary>
    private void StartPeerLoop(string viewerId, RTCPeerConnection connection, WebRtcSession session, ConnectionTracker tracker)
    {
        var watchdog = new ConnectWatchdogContext();
        watchdog.Connection = connection;
        watchdog.Host = this;
        watchdog.ViewerId = viewerId;
        watchdog.Session = session;
        watchdog.StallReporter = tracker;
        watchdog.StopSource = new CancellationTokenSource();
        watchdog.Session.StreamCancel = watchdog.StopSource;
        _ = Task.Run(watchdog.RunWatchdog);
    }

    /// <summary>
    /// Clears the field before cancelling, so a second call finds null and returns; exceptions from
    /// Cancel or Dispose (e.g. a source already disposed) are swallowed.
    /// </summary>
    private static void CancelWatchToken(WebRtcSession session)
    {
        var source = session.StreamCancel;
        session.StreamCancel = null;
        if (source == null) return;
        try { source.Cancel(); source.Dispose(); } catch { /* already disposed */ }
    }

    /// <summary>
    /// Same pattern as `CancelWatchToken`, for ConnectCancel: detach first, then cancel and
    /// dispose, ignoring failures.
    /// </summary>
    private static void CancelSendToken(WebRtcSession session)
    {
        var source = session.ConnectCancel;
        session.ConnectCancel = null;
        if (source != null)
        {
            try { source.Cancel(); source.Dispose(); } catch { /* already disposed */ }
        }
    }

    /// <summary>
    /// Routes a newly added data channel: a control-labelled channel becomes the session's
    /// `ControlChannel` with its handlers attached, and any other channel gets the input handlers.
    /// Failures are logged, not rethrown.
    /// </summary>
    private void AddDataChannel(WebRtcSession session, string viewerId, RTCDataChannel dataChannel)
    {
        var state = new ChannelState();
        state.Session = session;
        state.Host = this;
        state.ViewerId = viewerId;
        try
        {
            LoggerExtensions.LogInformation((ILogger)debugLogger, "Data channel added for viewer {ViewerId}: {Label} (state {State})", new object[3] { state.ViewerId, dataChannel.label, dataChannel.readyState });
            // Each initial action below is both subscribed to Opened and run at once if the
            // channel is already open, so a channel added open and one that opens later receive
            // the same messages.
            if (ControlChannel.IsControlLabel(dataChannel.label))
            {
                var control = new ControlChannelState();
                control.Handlers = state;
                control.Channel = new ControlChannel(dataChannel, logger, control.Handlers.ViewerId);
                control.Handlers.Session.ControlChannel = control.Channel;
                // A channel that is already open marks the session verified immediately; otherwise
                // `MarkInputReady` runs on Opened.
                if (control.Channel.IsOpen) control.Handlers.Session.IsVerified = true;
                control.Channel.Opened += control.Handlers.MarkInputReady;
                this.channelAdded?.Invoke(control.Handlers.ViewerId, control.Channel);
                // Pointer state is resynchronised when the control channel closes.
                control.Channel.Closed += SyncPointerState;
                control.Channel.Opened += control.Handlers.RefreshViewer;
                if (control.Channel.IsOpen) AddViewer(control.Handlers.ViewerId, control.Handlers.Session);
                control.Channel.Opened += control.ApplyDefaults;
                if (control.Channel.IsOpen) SendViewerSettings(control.Channel, control.Handlers.Session, (string?)null, (string?)null);
                // Host status is sent only when the Wake-on-LAN allow list is empty.
                if (settingsService.Current.WakeOnLanAllowedViewerIds.Count == 0)
                {
                    control.Channel.Opened += control.SendHostStatus;
                    if (control.Channel.IsOpen) SendHostStatus(control.Channel, control.Handlers.ViewerId);
                }
                control.Channel.Opened += control.SendRoster;
                // The roster's last argument is whether `borrowState` is set.
                if (control.Channel.IsOpen) SendRoster(control.Handlers.ViewerId, control.Handlers.Session, borrowState != null);
                control.Channel.Opened += control.SendSnapshot;
                if (control.Channel.IsOpen) SendSnapshot(control.Channel);
                // The return skips the input handlers below, so a control channel never receives
                // them.
                control.Channel.ControlReceived += control.DispatchControl;
                return;
            }
            // Non-control channels are treated as input channels and get the four `ChannelState`
            // callbacks.
            dataChannel.onmessage += state.OnInputMessage;
            dataChannel.onopen += state.OnInputOpen;
            dataChannel.onclose += state.OnInputClosed;
            dataChannel.onerror += state.OnInputError;
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogError((ILogger)debugLogger, ex, "Error adding data channel for viewer {ViewerId}", new object[1] { state.ViewerId });
        }
    }

    /// <summary>
    /// Accepts a remote ICE candidate in one of three ways: held per viewer when no session or peer
    /// connection exists yet, queued on the session when it is not active, or applied to the
    /// connection at once.
    /// </summary>
    private void QueueRemoteIce(IceCandidateDto candidate, string viewerId)
    {
        try
        {
            if (!viewers.TryGetValue(viewerId, out var session) || ReferenceEquals(session.PeerConnection, null))
            {
                // The list from GetOrAdd is shared with `RecoverQueuedIce`, so it is locked on
                // itself for both the count check and the add.
                var pending = pendingIceCandidates.GetOrAdd(viewerId, _ => new List<IceCandidateDto>());
                int count;
                lock (pending)
                {
                    // At most 32 candidates are held per viewer; the 33rd and later are dropped
                    // with a warning until an offer creates the peer.
                    if (pending.Count >= 32)
                    {
                        LoggerExtensions.LogWarning((ILogger)debugLogger, "Discarding an ICE candidate for viewer {ViewerId}: {Count} are already held and no offer has arrived, so this viewer is trickling into a peer that is not coming", new object[2] { viewerId, pending.Count });
                        return;
                    }
                    pending.Add(candidate);
                    count = pending.Count;
                }
                LoggerExtensions.LogInformation((ILogger)debugLogger, "ICE candidate for viewer {ViewerId} arrived before its PeerConnection existed - held ({Count} waiting) and applied as soon as the offer creates the peer", new object[2] { viewerId, count });
                return;
            }
            // A session with a connection that is not yet active collects candidates in its own
            // list, which `ApplyPendingIce` drains later.
            if (!session.GetIsActive())
            {
                lock (session.GetCandidates())
                    session.GetCandidates().Add(candidate);
                return;
            }
            AddIceCandidate(candidate, session.PeerConnection);
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogError((ILogger)debugLogger, ex, "Error handling remote ICE candidate for viewer {ViewerId}", new object[1] { viewerId });
        }
    }

    /// <summary>
    /// Moves a viewer's early candidates into the session's list. The dictionary entry is removed
    /// first, so candidates arriving afterwards start a fresh list instead of joining this one.
    /// </summary>
    private void RecoverQueuedIce(string viewerId, WebRtcSession session)
    {
        if (!pendingIceCandidates.TryRemove(viewerId, out var pending)) return;
        List<IceCandidateDto> recovered;
        List<IceCandidateDto> lockTarget = pending;
        bool lockTaken = false;
        try
        {
            // Monitor.Enter with a lockTaken flag plus Exit in finally behaves like a lock
            // statement; the early return at the empty check still releases the lock.
            global::System.Threading.Monitor.Enter((object)lockTarget, ref lockTaken);
            if (pending.Count == 0) return;
            // The candidates are copied and cleared under the first lock, then appended under the
            // session's lock; the two locks are never held at the same time.
            recovered = new List<IceCandidateDto>(pending);
            pending.Clear();
        }
        finally
        {
            if (lockTaken)
            {
                global::System.Threading.Monitor.Exit((object)lockTarget);
            }
        }
        lockTarget = session.GetCandidates();
        lockTaken = false;
        try
        {
            global::System.Threading.Monitor.Enter((object)lockTarget, ref lockTaken);
            session.GetCandidates().AddRange(recovered);
        }
        finally
        {
            if (lockTaken)
            {
                global::System.Threading.Monitor.Exit((object)lockTarget);
            }
        }
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)debugLogger, "Recovered {Count} ICE candidate(s) for viewer {ViewerId} that arrived before its PeerConnection existed", new object[] { recovered.Count, viewerId });
    }
    /// <summary>
    /// Drains the session's queued candidates into the peer connection. Without a connection it
    /// returns and the candidates stay queued for a later call.
    /// </summary>
    private void ApplyPendingIce(WebRtcSession session)
    {
        if (ReferenceEquals(session.PeerConnection, null)) return;
        List<IceCandidateDto> pending;
        // The snapshot is taken and the list cleared under the lock, and `addIceCandidate` runs
        // outside it, so new candidates can be queued while these are applied.
        lock (session.GetCandidates())
        {
            if (session.GetCandidates().Count == 0) return;
            pending = new List<IceCandidateDto>(session.GetCandidates());
            session.GetCandidates().Clear();
        }
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)debugLogger, "Applying {Count} pending ICE candidates", new object[] { pending.Count });
        foreach (var candidate in pending)
        {
            AddIceCandidate(candidate, session.PeerConnection);
        }
    }
    private void AddIceCandidate(IceCandidateDto candidate, RTCPeerConnection connection)
    {
        // Each failure is caught and logged here, so one bad candidate does not stop the loop in
        // `ApplyPendingIce`.
        try
        {
            connection.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = candidate.Candidate,
                sdpMid = candidate.SdpMid,
                sdpMLineIndex = (ushort)candidate.SdpMLineIndex
            });
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogError((ILogger)debugLogger, ex, "addIceCandidate failed: {SdpMid}", new object[1] { candidate.SdpMid });
        }
    }

    /// <summary>
    /// Decides the encoder's target size for this frame. Returns true when a
    /// new size was settled on, handing it out through width and height.
    /// </summary>
    private bool TryPlanViewport(WebRtcSession[] sessions, int nativeWidth, int nativeHeight, long now, out int width, out int height)
    {
        // `NowTicks` carries `now` into the alive, pending and grace checks used below.
        var predicates = new ConnectionPredicates();
        predicates.NowTicks = now;
        height = width = 0;
        // A change in capture size makes the old pacing, hold and viewport history meaningless, so
        // all of them are reset before planning.
        if (nativeWidth != captureWidth
            || nativeHeight != captureHeight)
        {
            captureWidth = nativeWidth;
            captureHeight = nativeHeight;
            packetPacer.Clear();
            keyframeScheduler.Reset();
            lastViewportSize = (0, 0);
            shrinkKept = false;
            shrinkSinceTick = 0;
        }
        // Only sessions that pass `IsAlive` contribute viewport requests. A result of (0, 0) from
        // `ComputeCaptureSize` means encode at native size; `encodedWidth == 0` tells it nothing
        // has been encoded yet.
        var requests = sessions.Where(predicates.IsAlive).Select(DelegateCache.Instance.ViewportOf).ToArray();
        var (selW, selH) = ResolutionRules.ComputeCaptureSize(requests, nativeWidth, nativeHeight, encodedWidth == 0, TuningDefaults.ViewportGrowsAtOnce);
        // When the grow-at-once rule picks native, the older rule is run again only to report the
        // viewport it would have chosen. Example: legacy 1800 against native 1920 notes a ratio of
        // 0.938. `ratioNoticeSize` stops the same size being noted twice.
        if (selW == 0 && selH == 0 && TuningDefaults.ViewportGrowsAtOnce)
        {
            var (legacyW, legacyH) = ResolutionRules.ComputeCaptureSize(requests, nativeWidth, nativeHeight, encodedWidth == 0, false);
            if (legacyW > 0)
            {
                if (legacyW != ratioNoticeSize.Item1 || legacyH != ratioNoticeSize.Item2)
                {
                    ratioNoticeSize = (legacyW, legacyH);
                    var ratio = (double)legacyW / (double)Math.Max(nativeWidth, 1);
                    this.diagnostics.Note("encode size native " + nativeWidth + "x" + nativeHeight + " for a " + legacyW + "x" + legacyH + " viewport " + ("(ratio " + (FormatHelper.Format(ratio, "0.000")) + ") - near unity, the ") + "resize would cost more CPU than the pixels it saves (3.5.34 D2)");
                }
            }
        }
        else if (selW > 0)
        {
            ratioNoticeSize = (0, 0);
        }
        // A native pick caused by viewers that never reported a viewport is noted once. The flag
        // rearms when no such viewer remains or a non-native size is selected.
        if (selW == 0 && selH == 0)
        {
            var silent = sessions.Count(predicates.IsPendingAndAlive);
            var excluded = sessions.Count(DelegateCache.Instance.HasNoBacklog);
            // The early warnings stay even with adaptive off (warnings, not control).
            if (silent > 0 && !silenceNativeLogged)
            {
                silenceNativeLogged = true;
                this.diagnostics.Note("encode size native chosen by SILENCE — " + silent + " of " + sessions.Length + " viewer(s) never " + ("reported a viewport, which past the grace window counts as asking for native. A reconnected viewer older than 3.2.16 suppresses the report as a duplicate.") +
                    (excluded > 0 ? " " + excluded + " further peer(s) were EXCLUDED from this decision because " + ("their control channel never opened — abandoned reconnect attempts, which cannot have an opinion about the encode size.") : string.Empty)
                );
            }
            else if (silent == 0)
            {
                silenceNativeLogged = false;
            }
        }
        else
        {
            silenceNativeLogged = false;
        }
        // `askedW`/`askedH` keep the size the viewers asked for, before `SelectPosition` may hold
        // a larger earlier size for `ViewportShrinkHoldMs`.
        int askedW = selW, askedH = selH;
        var (heldW, heldH) = keyframeScheduler.SelectPosition(selW, selH, nativeWidth, nativeHeight, requests.Length, now, (long)TuningDefaults.ViewportShrinkHoldMs);
        selW = heldW; selH = heldH;
        if (keyframeScheduler.IsDirty)
        {
            // The held-size note is repeated only when the asked or held size changes; the record
            // is cleared once nothing is being held.
            if (askedW != heldEncodeSize.Item1 || askedH != heldEncodeSize.Item2 || selW != heldEncodeSize.Item3 || selH != heldEncodeSize.Item4)
            {
                heldEncodeSize = (askedW, askedH, selW, selH);
                this.diagnostics.Note("encode size held at " + FormatResolution(selW, selH) + " for " + requests.Length + " viewers - " + ("their windows now ask for " + FormatResolution(askedW, askedH) + "; it comes down once none has needed it for " + (TuningDefaults.ViewportShrinkHoldMs / 1000) + "s (3.8.0 B179)"));
            }
        }
        else if (!keyframeScheduler.IsDirty)
        {
            heldEncodeSize = default;
        }
        // Native was asked for while a smaller size is being encoded: check whether native is
        // affordable before granting it.
        if (selW == 0 && selH == 0 && encodedWidth > 0 && TuningDefaults.NativeHoldShortfallPct > 0)
        {
            var targetFps = fpsOverride > 0 ? fpsOverride : this.screenCapture.TargetFps;
            // The measured frame time is used when available, otherwise the estimate. The note
            // below scales it by the pixel ratio: 8 ms at 1280x720 predicts 8 × 2.25 = 18 ms at
            // 1920x1080.
            var frameMs = measuredFrameMs > 0 ? measuredFrameMs : estimatedFrameMs;
            var downscale = ResolutionRules.ShouldDownscale(frameMs, encodedWidth, encodedHeight, nativeWidth, nativeHeight, targetFps, TuningDefaults.NativeHoldShortfallPct);
            // `shrinkSinceTick` marks when native first read affordable; any unaffordable reading
            // resets it to 0, so the grant hold restarts.
            if (downscale)
            {
                shrinkSinceTick = 0;
            }
            else if (shrinkSinceTick == 0)
            {
                shrinkSinceTick = now;
            }
            // The smaller size is kept while native is unaffordable, or while a size is already
            // being kept and native has not read affordable for `NativeGrantHoldMs`.
            if (downscale || (shrinkKept && !ResolutionRules.IsIntervalElapsed(shrinkSinceTick, now, TuningDefaults.NativeGrantHoldMs)))
            {
                // The kept size comes from viewers that reported a size, then falls back to
                // `lastViewportSize`; if both are 0, native stands.
                var sized = requests.Where(DelegateCache.Instance.HasSize).ToArray();
                int keptW, keptH;
                if (sized.Length == 0) { keptW = 0; keptH = 0; }
                else { var fit = ResolutionRules.ComputeCaptureSize(sized, nativeWidth, nativeHeight, false, TuningDefaults.ViewportGrowsAtOnce); keptW = fit.Item1; keptH = fit.Item2; }
                if (keptW <= 0) { var last = lastViewportSize; keptW = last.Item1; keptH = last.Item2; }
                if (keptW > 0)
                {
                    if (!shrinkKept)
                    {
                        shrinkKept = true;
                        this.diagnostics.Note("encode size kept at " + keptW + "x" + keptH + " - native " + nativeWidth + "x" + nativeHeight + " was asked for, " + ("but at " + (FormatHelper.Format(frameMs, "0.0")) + "ms a frame for " + encodedWidth + "x" + encodedHeight + " ") + ("it would cost ~" + (FormatHelper.Format(frameMs * nativeWidth * nativeHeight / ((double)encodedWidth * encodedHeight), "0.0")) + "ms, " + (TuningDefaults.NativeHoldShortfallPct) + "% or more short of " + targetFps + " fps (3.8.14 B204)"));
                    }
                    selW = keptW;
                    selH = keptH;
                }
            }
            else
            {
                if (shrinkKept && TuningDefaults.NativeGrantHoldMs > 0)
                {
                    this.diagnostics.Note("encode size native " + nativeWidth + "x" + nativeHeight + " granted - its predicted cost has read " + ("affordable for " + (FormatHelper.Format(TuningDefaults.NativeGrantHoldMs / 1000d, "0.#")) + "s (3.8.15 B209)"));
                }
                shrinkKept = false;
            }
        }
        else if (selW > 0)
        {
            shrinkKept = false;
            shrinkSinceTick = 0;
        }
        if (selW > 0)
        {
            lastViewportSize = (selW, selH);
        }
        // `floorWidth` is taken before the reduced-mode, low-power, scroll and ladder adjustments,
        // so the floor clamp measures against the viewport-driven size.
        var floorWidth = selW > 0 ? selW : nativeWidth;
        // Reduced delivery mode forces native here and also skips the low-power and scroll scaling
        // below.
        if (DegradationTierText.IsReduced(deliveryMode))
        {
            selW = 0;
            selH = 0;
        }
        if (IsLowPowerActive() && !DegradationTierText.IsReduced(deliveryMode))
        {
            var (policyW, policyH) = StreamingPolicy.ComputeOutputSize(true, settingsService.Current.Mode, selW > 0 ? selW : nativeWidth, selH > 0 ? selH : nativeHeight);
            selW = policyW;
            selH = policyH;
        }
        else if (encodeLimiter.IsScrolling && !DegradationTierText.IsReduced(deliveryMode))
        {
            var (scaledW, scaledH) = MotionClassifier.ScaleDown(selW > 0 ? selW : nativeWidth, selH > 0 ? selH : nativeHeight);
            selW = scaledW;
            selH = scaledH;
        }
        // A positive ladder step shrinks the size, but only if `FitSize` gives something smaller
        // than the current width or height.
        var step = ReleaseDownscaleStep(now);
        if (step > 0)
        {
            var currentW = selW > 0 ? selW : nativeWidth;
            var currentH = selH > 0 ? selH : nativeHeight;
            var (fitW, fitH) = StepController.FitSize(step, currentW, currentH);
            if (fitW < currentW || fitH < currentH)
            {
                selW = fitW;
                selH = fitH;
            }
        }
        // `ClampToStep` keeps the size at or above `StreamMinWidth` relative to `floorWidth`;
        // Item3 reports that the clamp applied, and is kept in `atSizeFloor`.
        var clamped = StepController.ClampToStep(selW, selH, TuningDefaults.StreamMinWidth, floorWidth);
        if (clamped.Item3)
        {
            ReportNote("encode size " + selW + "x" + selH + " held at the floor, " + clamped.Item1 + "x" + clamped.Item2 + " - past it the " + ("picture gets softer, not smaller (3.8.3)"));
            selW = clamped.Item1;
            selH = clamped.Item2;
        }
        atSizeFloor = clamped.Item3;
        // A size within 48 px of the current encode on both axes, and on the same side of native
        // (0) as it, counts as no change. Example: 1300x720 against 1280x720 returns false and
        // clears the settle timer, while native against 1280 differs by 1280 and goes on.
        if (Math.Abs(selW - encodedWidth) > 48 || Math.Abs(selH - encodedHeight) > 48
            ? false : (selW == 0) == (encodedWidth == 0))
        {
            stableSinceTick = 0;
            return false;
        }
        // A first proposal, or one that moved more than 48 px from the last proposal, restarts the
        // settle timer.
        if (stableSinceTick == 0
            || Math.Abs(selW - lastProposedWidth) > 48
            || Math.Abs(selH - lastProposedHeight) > 48)
        {
            lastProposedWidth = selW;
            lastProposedHeight = selH;
            stableSinceTick = now;
            return false;
        }
        // The settle wait is 2500 ms before the first encode, when `lastSettleTime` is set, or
        // when any session is within grace; otherwise it is 700 ms.
        var urgent = lastSettleTime != 0 || sessions.Any(predicates.IsWithinGrace);
        long settleMs = encodedWidth == 0 | urgent ? 2500 : 700;
        if (now - stableSinceTick < settleMs)
        {
            return false;
        }
        // The pacer flags are refreshed from settings before each evaluation. Its note is reported
        // even when the size is rejected.
        packetPacer.FlapGuardEnabled = TuningDefaults.FlapPinRenews;
        packetPacer.RebuildRequested = TuningDefaults.FastResize;
        var accepted = packetPacer.Evaluate(selW, selH, nativeWidth, nativeHeight, now, out int newWidth, out int newHeight, out string note);
        ReportNote(note);
        if (!accepted)
        {
            return false;
        }
        // Clearing the timer on acceptance means the next change must settle again from scratch.
        stableSinceTick = 0;
        width = newWidth;
        height = newHeight;
        return true;
    }
    private void ReportNote(string note)
    {
        // Only a repeat of the immediately previous note is suppressed, so notes that alternate A,
        // B, A are all recorded.
        if (note == null || note == lastNote)
        {
            return;
        }
        lastNote = note;
        this.diagnostics.Note(note);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)logger, "{Note}", new object[] { note });
    }
    private void ReportDirectPair(WebRtcSession session, PathInfo path, long now)
    {
        // `StartTicks` works as a small state: 0 means not scheduled, a positive value is the tick
        // to report at, and -1 means already reported.
        var state = new DirectPairState();
        state.Target = session;
        // The first probe whose kind is `Value4` schedules the report 10000 ticks later; with
        // `now` from `CheckRelayPaths` that is 10 s.
        if (state.Target.StartTicks == 0 && path.Kind() == StreamOutcome.Value4)
        {
            state.Target.StartTicks = now + 10000;
        }
        if (state.Target.StartTicks <= 0 || now < state.Target.StartTicks)
        {
            return;
        }
        // Marked done before `DescribePairs`, so a null description is not retried.
        state.Target.StartTicks = -1;
        var pairs = PathProber.DescribePairs(state.Target.PeerConnection);
        if (pairs == null)
        {
            return;
        }
        // The viewer id is found by matching the session; "?" is shown when none matches.
        var viewerId = viewers.FirstOrDefault(state.MatchesSession).Key ?? "?";
        this.diagnostics.Note("viewer " + viewerId + " " + pairs);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((Microsoft.Extensions.Logging.ILogger)logger, "Viewer {ViewerId}: {DirectPairs}", new object[] { viewerId, pairs });
    }
    private void ReportSharedLinks(WebRtcSession[] sessions)
    {
        // A shared address needs at least two sessions.
        if (sessions.Length < 2)
        {
            return;
        }
        // Sessions are grouped by share key, and only keys held by more than one session are
        // reported.
        foreach (var group in sessions.Select(DelegateCache.Instance.ShareKeyOf).Where(DelegateCache.Instance.HasKey).GroupBy(DelegateCache.Instance.KeyName).Where(DelegateCache.Instance.HasDuplicates))
        {
            var names = string.Join(" ", group.Select(DelegateCache.Instance.KeyValue).OrderBy(DelegateCache.Instance.Identity, StringComparer.Ordinal));
            // The key plus the ordinally sorted names is remembered in `knownViewerIds`, so each
            // grouping is noted once and a change in its members gives a new note.
            if (this.knownViewerIds.Add(group.Key + "|" + names))
            {
                this.diagnostics.Note("shared link: viewers " + names + " reach this host from one address " + group.Key + " (3.5.41)");
                LoggerExtensions.LogInformation((ILogger)logger, "Viewers {ViewerIds} reach this host from one address {LinkKey}", new object[2] { names, group.Key });
            }
        }
    }

    /// <summary>
    /// Cached 2s: whether any viewer's media is relayed through TURN.
    /// </summary>
    private bool CheckRelayPaths(WebRtcSession[] sessions)
    {
        var now = Environment.TickCount64;
        // Results are cached for 2000 ms; `lastPathCheckTick` starts at 0, so the first call
        // always probes.
        if (lastPathCheckTick != 0 && now - lastPathCheckTick < 2000)
        {
            return relayActive;
        }
        lastPathCheckTick = now;
        var startTs = System.Diagnostics.Stopwatch.GetTimestamp();
        var relayed = false;
        foreach (var session in sessions)
        {
            var path = PathProber.Probe(session.PeerConnection);
            // `Value4` is the path kind this method counts as relayed, matching the log text
            // below.
            if (path.Kind() == StreamOutcome.Value4)
            {
                relayed = true;
            }
            this.ReportDirectPair(session, path, now);
            // A new path is stored in `session.Codec` and described only when its kind is not
            // `Value0` and it differs from the stored one.
            if (path.Kind() != StreamOutcome.Value0 && !(path == session.Codec))
            {
                session.Codec = path;
                this.diagnostics.Note(path.Describe(StreamPhase.Value1));
                path.Log((ILogger)this.logger, StreamPhase.Value1);
            }
        }
        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(startTs).TotalMilliseconds;
        // Probing runs on the calling capture thread, so a pass of 10 ms or more is noted together
        // with the adapter read counters.
        if (elapsedMs >= 10.0)
        {
            this.diagnostics.Note("path check took " + elapsedMs.ToString("F0") + "ms for " + sessions.Length + " viewer(s) on the capture thread; " + ($"adapter reads {PathProber.Counters.ReadCount()}, last {PathProber.Counters.LastReadMs():F0}ms (3.9.12)"));
        }
        this.ReportSharedLinks(sessions);
        // Relay status is logged only when it changes.
        if (relayed != relayActive)
        {
            relayActive = relayed;
            LoggerExtensions.LogInformation((ILogger)logger, relayed ? "Media is being relayed through TURN for at least one viewer" : "Media is no longer relayed for any viewer", Array.Empty<object>());
        }
        return relayed;
    }

    private void OnFrameCaptured(CapturedFrame frame)
    {
        var startTs = System.Diagnostics.Stopwatch.GetTimestamp();
        // Reset per frame so the send time subtracted from the encode time at the end belongs to
        // this frame only.
        pendingSendMs = 0;
        frameObserver?.Invoke(frame);
        var observerMs = System.Diagnostics.Stopwatch.GetElapsedTime(startTs).TotalMilliseconds;
        frameCount++;
        // The established viewers are snapshotted once and published in `activeViewers` for the
        // rest of the frame.
        var active = viewers.Values.Where(DelegateCache.Instance.IsEstablished).ToArray();
        activeViewers = active;
        // With no established viewer, the buffered frame, keyframe request and bitrate minimum are
        // cleared, the host goes idle and lane encoders are flushed.
        if (active.Length == 0)
        {
            frameBuffer = null;
            frameBufferLength = 0;
            keyframeNeeded = false;
            minViewerKbps = int.MaxValue;
            idle = true;
            this.FlushLaneEncoders(Environment.TickCount64);
            return;
        }
        bool lanesChanged = this.UpdateIsolationLanes(Environment.TickCount64);
        var mainViewers = active;
        var isolatedViewers = Array.Empty<WebRtcSession>();
        // Lanes are split only when some viewer is paused: main gets the unpaused viewers,
        // isolated gets the flagged ones.
        if (active.Any(DelegateCache.Instance.IsPaused))
        {
            mainViewers = active.Where(DelegateCache.Instance.IsNotPaused).ToArray();
            isolatedViewers = active.Where(DelegateCache.Instance.IsFlagged).ToArray();
        }
        if (lanesChanged)
        {
            var busyMs = 0.0;
            // With send ownership on, each sender queue is waited on for up to 2000 ms; a result
            // of 1900 ms or more is treated as still busy and noted.
            if (TuningDefaults.ViewerSendOwnership)
            {
                busyMs = this.pacedSendQueue.WaitUntilIdle(2000);
                foreach (var lane in sendLanes)
                {
                    busyMs = Math.Max(busyMs, lane.GetQueue().WaitUntilIdle(2000));
                }
            }
            if (busyMs >= 1900)
            {
                this.diagnostics.Note($"lane change: a sender was still busy after {busyMs:0}ms - " + (TuningDefaults.ViewerSendOwnership ? "the moved viewer starts on its new stream with a keyframe once the old one finishes its frame (3.5.52)" : "sending anyway, frames may interleave (send ownership off)"));
            }
            this.AdjustEncoderTarget(false);
        }
        long encodeStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // Prep time excludes the observer's time, which is recorded separately.
        double prepMs = System.Diagnostics.Stopwatch.GetElapsedTime(startTs, encodeStart).TotalMilliseconds - observerMs;
        if (mainViewers.Length != 0)
        {
            this.ProcessCapturedFrame(frame, mainViewers);
        }
        long isolatedStart = System.Diagnostics.Stopwatch.GetTimestamp();
        double encodeMs = System.Diagnostics.Stopwatch.GetElapsedTime(encodeStart, isolatedStart).TotalMilliseconds;
        // When no viewer is isolated, the lane encoders are flushed instead of fed.
        if (isolatedViewers.Length != 0)
        {
            this.DistributeFrame(frame, isolatedViewers);
        }
        else
        {
            this.FlushLaneEncoders(Environment.TickCount64);
        }
        // Encode time is reported as -1 when no main viewer was encoded, and otherwise has the
        // frame's send time subtracted, floored at 0.
        this.diagnostics.RecordTimings(observerMs, prepMs, mainViewers.Length != 0 ? Math.Max(0d, encodeMs - pendingSendMs) : -1d, System.Diagnostics.Stopwatch.GetElapsedTime(isolatedStart).TotalMilliseconds);
    }
}
