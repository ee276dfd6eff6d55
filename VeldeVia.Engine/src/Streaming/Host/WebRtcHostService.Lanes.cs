/*
 * Turns viewer transport feedback into rate estimates and uses those estimates to place each
 * viewer on the shared stream or in a separate isolation lane, then fans each captured frame out
 * to the send lanes. HandleTransportFeedback decodes a base64 TWCC report carried in JSON, merges
 * it with the retry buffer, and feeds the delay-based counters and the loss metrics before
 * retargeting the encoder. UpdateIsolationLanes runs in two passes: it first counts connected and
 * clean viewers, then decides lane membership per viewer, with IsCancelled holding whether the
 * viewer is in the lane. DistributeFrame picks a tier per session and, for each send lane that has
 * members, either queues a copied frame batch or encodes and sends it inline. SubmitLaneFrame is
 * the path for queued batches. Per-viewer time queues are guarded by locking the queue object
 * itself, and their tick stamps are compared against Environment.TickCount64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;

namespace Streaming.Host;

internal partial class WebRtcHostService
{

    /// <summary>
    /// Returns without touching any metric when the payload is empty, the JSON is invalid, Twcc is
    /// missing, the base64 is bad, the report cannot be parsed, or the configured bitrate is not
    /// positive. Otherwise it merges the report into the retry buffer, updates the delay-based
    /// counters and then the loss metrics, and ends by retargeting the encoder.
    /// </summary>
    private void HandleTransportFeedback(WebRtcSession viewer, string viewerId, string? payloadJson)
    {
        if (string.IsNullOrEmpty(payloadJson)) return;

        TransportFeedbackDto? feedback;
        // A JSON literal null deserializes to a null feedback object, and the null-conditional
        // check below then returns.
        try { feedback = JsonSerializer.Deserialize<TransportFeedbackDto>(payloadJson, GetJsonOptions()); }
        catch (JsonException) { return; }

        if (string.IsNullOrEmpty(feedback?.Twcc)) return;

        byte[] raw;
        try { raw = Convert.FromBase64String(feedback.Twcc); }
        catch (FormatException) { return; }

        var report = TwccFeedbackParser.Parse(raw);
        if (report is null)
        {
            logger.LogDebug("Unparseable transport feedback from viewer {ViewerId} ({Bytes} bytes)", viewerId, raw.Length);
            return;
        }

        var bitrate = CurrentConfiguredBitrate();
        if (bitrate <= 0) return;

        // The span covers only the reports accepted by HasMeasuredProbe: it is the arrival time of
        // the last one minus that of the first, in microseconds. For example, arrivals at 1000 and
        // 21000 give a span of 20000. With fewer than two accepted reports the span is 0.
        var reported = report.Reports.Where(DelegateCache.Instance.HasMeasuredProbe).ToArray();
        var span = reported.Length >= 2 ? reported[^1].ArrivalMicros.Value - reported[0].ArrivalMicros.Value : 0L;
        // The merge is timed, and the time in ms is passed on as loopCost for the feedback record.
        var loopBegan = Environment.TickCount64;
        // The count of unmatched packets from the retry buffer is added both to the packet total
        // and to the lost count. For example, 40 reports with 2 lost and 3 unmatched produce
        // FrameSample(43, 5, span, bitrate).
        var unmatched = viewer.GetRetryBuffer().ReceiveRange(report.BaseSequenceNumber, report.Reports.Count, report.Reports.Count);
        var loopCost = (int)(Environment.TickCount64 - loopBegan);
        var evidence = new FrameSample(report.Reports.Count + unmatched, report.LostCount + unmatched,
                                       span, bitrate);
        var context = new FeedbackContext { Viewer = viewer };
        var gradient = GradientAnalyzer.Analyze(report.Reports, context.ReadStats);

        var delayCut = false;
        // Each received packet that has an arrival time, and whose sequence number the pacer still
        // holds, is recorded with its send tick and size. These records feed the delay-based rate
        // before ApplyFeedback runs.
        if (TuningDefaults.DelayBasedRate)
        {
            foreach (var packet in report.Reports)
            {
                if (packet.Received && packet.ArrivalMicros is { } arrival
                    && viewer.GetPacer().TryGetSent(packet.SequenceNumber, out var sentTicks, out var size))
                    viewer.GetCounters().RecordArrival(sentTicks, arrival, size);
            }

            var now = Environment.TickCount64;
            var recentLoss = false;
            if (TuningDefaults.DelayCutQuietGuard)
            {
                // PendingBytes is read here as a tick stamp; it is written with TickCount64
                // further down. Because && binds tighter than ||, recentLoss is true if the stamp
                // is nonzero and no more than 3000 ms old, or if this report lost at least 2% of
                // its packets and more than zero. For example, 50 reports with 1 lost gives 1 >=
                // 1.0, so recentLoss is true.
                var lastLoss = Interlocked.Read(ref viewer.PendingBytes);
                recentLoss = lastLoss != 0 && now - lastLoss <= 3000
                    || report.Reports.Count > 0 && report.LostCount >= 0.02 * report.Reports.Count && report.LostCount > 0;
            }
            // The pacer is passed only when the quiet guard is on. The returned flag says whether
            // the delay-based rate was cut on this feedback.
            delayCut = viewer.GetCounters().ApplyFeedback(now, ClampQuantizer(ComputeQualityCap()),
                TuningDefaults.DelayCutQuietGuard ? viewer.GetPacer() : null, recentLoss);
            if (delayCut)
                LogDelayCut(viewer, now);
        }

        // These three values are captured before Apply so the checks after it can tell whether
        // this particular Apply changed the estimate, started a new hold, or declined a cut.
        var estimateBefore = viewer.GetMetrics().EstimateKbps();
        var holdBefore = viewer.GetMetrics().HoldGeneration();
        var declinedBefore = viewer.GetMetrics().DeclinedCutCount();
        // When Apply rejects the evidence, nothing is noted or recorded, and the encoder is
        // retargeted only if the delay path cut the rate.
        if (!viewer.GetMetrics().Apply(evidence, ComputeQualityCap(), gradient))
        {
            if (delayCut)
                AdjustEncoderTarget(true);
            return;
        }

        // Stamping PendingBytes here is what lets the next feedback's recentLoss check treat the
        // last 3000 ms as lossy.
        if (viewer.GetMetrics().LossOverWindow() >= 0.02 || viewer.GetMetrics().HoldGeneration() != holdBefore)
            Interlocked.Exchange(ref viewer.PendingBytes, Environment.TickCount64);

        if (viewer.GetMetrics().HoldGeneration() != holdBefore)
        {
            diagnostics.Note($"viewer {viewer.GetSessionKey()}: sustained loss over 2s - estimate {estimateBefore} to {viewer.GetMetrics().EstimateKbps()}kbps, held until 5s clean (3.5.34 C2)");
        }

        var declined = viewer.GetMetrics().DeclinedCutCount();
        // The note is written only when the declined count changed in this call, and then only at
        // the first decline and every 50th after it (1, 50, 100 and so on).
        if (declined != declinedBefore && (declined == 1 || declined % 50 == 0))
        {
            diagnostics.Note(
                $"viewer {viewer.GetSessionKey()}: report loss {FormatHelper.Format(viewer.GetMetrics().ReportLoss() * 100d, "F1")}% " +
                $"but {FormatHelper.Format(viewer.GetMetrics().LossOverWindow() * 100d, "F1")}% over the last 2s - no cut " +
                $"(3.8.5); {declined} so far");
        }

        // Budget holds the tick of the last reported loss; UpdateIsolationLanes passes it to
        // KeyframeTrouble.ShouldExclude.
        if (viewer.GetMetrics().ReportLoss() > 0d)
            Interlocked.Exchange(ref viewer.Budget, Environment.TickCount64);

        if (viewer.GetMetrics().PreLossBackoff())
        {
            debugLogger.LogInformation(
                "Pre-loss backoff: viewer {ViewerId} delay gradient {GradUs} us sustained with no loss — capping the estimate at the measured {RealKbps} kbps and marking the link measured (B4)",
                viewerId, gradient.GetMeanGradientMicros(), gradient.GetRealThroughputKbps());
            diagnostics.Note(
                $"pre-loss gradient backoff: grad {gradient.GetMeanGradientMicros()}us, " +
                $"estimate capped to {viewer.GetMetrics().EstimateKbps()}kbps (real {gradient.GetRealThroughputKbps()}kbps)");
        }

        if (viewer.GetMetrics().MeasuredFloorKbps() > 0)
        {
            diagnostics.Note(
                $"estimate floored to measured {viewer.GetMetrics().MeasuredFloorKbps()}kbps " +
                $"(loss said {FormatHelper.Format(viewer.GetMetrics().ReportLoss(), 1)} over {report.Reports.Count} reports{(unmatched > 0 ? $" + {unmatched} unreported" : "")}, " +
                $"{gradient.GetMatchedPackets()}/{gradient.GetReceivedPackets()} matched)");
        }

        diagnostics.RecordFeedback(viewerId, report.ReceivedCount, report.Reports.Count,
            viewer.GetMetrics().ReportLoss(), viewer.GetMetrics().SmoothedLoss(), viewer.GetMetrics().EstimateKbps(),
            unmatched, viewer.GetMetrics().Phase(), loopCost, gradient.GetRealThroughputKbps(),
            gradient.GetMeanGradientMicros(), gradient.GetMaxGradientMicros(), gradient.GetMatchedPackets(),
            gradient.GetReceivedPackets(), viewer.GetMetrics().PreLossBackoff());
        // After evidence has been applied, the encoder is always retargeted, whether or not any of
        // the notes above fired.
        AdjustEncoderTarget(true);
    }

    /// <summary>
    /// Limits the delay-cut note to one line per 2000 ms, using LastFrameTicks as the tick of the
    /// last line written and Retries as the number of cuts held back since then. For example, cuts
    /// at ticks 10000, 10500, 11500 and 12100 write lines at 10000 and at 12100, and the second
    /// line reports "2 more since the last line".
    /// </summary>
    private void LogDelayCut(WebRtcSession viewer, long now)
    {
        if (viewer.LastFrameTicks != 0 && now - viewer.LastFrameTicks < 2000)
        {
            viewer.Retries++;
            return;
        }

        var rates = viewer.GetCounters();
        var sinceLast = viewer.Retries > 0 ? $", {viewer.Retries} more since the last line" : "";
        // The host-sent part is added only when HostSentKbps is zero or greater, which means the
        // host has a sent rate to report.
        var hostSent = rates.HostSentKbps() >= 0
            ? string.Concat($"; host sent {rates.HostSentKbps()}kbps", rates.IsQuiet() ? " - quiet, cut from the rate (3.9.10)" : " (3.9.10)")
            : "";
        diagnostics.Note(
            $"viewer {viewer.GetSessionKey()}: delay rate {rates.PreviousKbps()} → {rates.RateKbps()}kbps " +
            $"(queue rising: trend {FormatHelper.Format(rates.Trend(), "F1")} over threshold {FormatHelper.Format(rates.Threshold(), "F1")}, " +
            $"received {rates.ReceivedKbps()}kbps, cut #{rates.CutCount()}{sinceLast}) (3.8.0 B172){hostSent}");
        viewer.LastFrameTicks = now;
        viewer.Retries = 0;
    }

    /// <summary>
    /// Returns the highest rate resolved against the clamped quality cap among viewers that are not
    /// in the isolation lane, or 0 if there are none.
    /// </summary>
    private int GetMaxRequestedRate(WebRtcSession[] sessions)
    {
        var cap = ClampQuantizer(ComputeQualityCap());
        var max = 0;
        foreach (var viewer in sessions)
        {
            if (viewer.IsCancelled) continue;
            var rate = viewer.ResolveRate(cap);
            if (rate > max) max = rate;
        }
        return max;
    }

    /// <summary>
    /// Returns the lowest positive estimate among viewers outside the isolation lane; zero
    /// estimates are skipped. For example, estimates 0, 800 and 600 give 600, and 0 is returned if
    /// no viewer has a positive estimate.
    /// </summary>
    private int GetMinEstimate()
    {
        var min = 0;
        foreach (var viewer in viewers.Values)
        {
            if (viewer.IsCancelled) continue;
            var estimate = viewer.GetMetrics().EstimateKbps();
            if (estimate > 0 && (min == 0 || estimate < min)) min = estimate;
        }
        return min;
    }

    /// <summary>
    /// Works like GetMinEstimate but also skips viewers whose metrics are not clean.
    /// </summary>
    private int GetMinCleanEstimate()
    {
        var min = 0;
        foreach (var viewer in viewers.Values)
        {
            if (viewer.IsCancelled || !viewer.GetMetrics().IsClean()) continue;
            var estimate = viewer.GetMetrics().EstimateKbps();
            if (estimate > 0 && (min == 0 || estimate < min)) min = estimate;
        }
        return min;
    }

    /// <summary>
    /// Unlike the minimum helpers, this counts every viewer, including those in the isolation lane.
    /// </summary>
    private (bool AnyClean, int Requests, int Count) CountViewers()
    {
        var anyClean = false;
        var requests = 0;
        var count = 0;
        foreach (var viewer in viewers.Values)
        {
            count++;
            if (viewer.GetMetrics().IsClean()) anyClean = true;
            requests += viewer.GetMetrics().RequestCount();
        }
        return (anyClean, requests, count);
    }

    /// <summary>
    /// Returns true if any viewer moved into or out of the isolation lane during this pass. The
    /// first loop builds the counts that every per-viewer decision in the second loop depends on.
    /// </summary>
    private bool UpdateIsolationLanes(long now)
    {
        var connected = 0;
        var clean = 0;
        var sharedConnected = 0;
        var sharedClean = 0;
        foreach (var viewer in viewers.Values)
        {
            // Only connected viewers are counted. A viewer is clean when it is not locked out and
            // its TimeoutTicks stamp does not mark keyframe trouble. The shared counts leave out
            // viewers that are already in the lane.
            if (viewer.PeerConnection?.connectionState != RTCPeerConnectionState.connected) continue;
            connected++;
            var isClean = !viewer.IsLocked && !KeyframeTrouble.IsTroubled(Interlocked.Read(ref viewer.TimeoutTicks), now);
            if (isClean) clean++;
            if (!viewer.IsCancelled)
            {
                sharedConnected++;
                if (isClean) sharedClean++;
            }
        }

        // When LossCutNeedsPooledLoss is on, the shared-trouble checks use the population on the
        // shared stream; otherwise they use every connected viewer.
        var population = TuningDefaults.LossCutNeedsPooledLoss ? sharedConnected : connected;
        var populationClean = TuningDefaults.LossCutNeedsPooledLoss ? sharedClean : clean;
        var changed = false;
        // Entry on rate needs all three flags. When it is off, sharedKbps and qualityCap stay 0
        // and the rate block below is skipped.
        var rateEntry = TuningDefaults.LaneOnRate && TuningDefaults.DelayBasedRate && TuningDefaults.IsolationLane;
        var sharedKbps = rateEntry ? ceiling.TargetBitrateKbps : 0;
        var qualityCap = rateEntry ? ComputeQualityCap() : 0;
        var budget = rateEntry && TuningDefaults.LaneBudgetInPlace ? ClampQuantizer(qualityCap) : qualityCap;
        var checkLimit = rateEntry && TuningDefaults.LaneOnSentRate;
        // A sentKbps of -1 means the sent rate was not measured.
        var sentKbps = checkLimit ? frameQueue.ComputeRate(now) : -1;
        // calmFor is 0 while calmSinceTick is unset.
        var calmFor = calmSinceTick == 0 ? 0L : now - calmSinceTick;

        foreach (var (viewerId, viewer) in viewers)
        {
            var troubled = KeyframeTrouble.IsTroubled(Interlocked.Read(ref viewer.TimeoutTicks), now);
            var isConnected = viewer.PeerConnection?.connectionState == RTCPeerConnectionState.connected;
            // Only connected viewers can be excluded from the keyframe budget. The decision uses
            // the lock state, the trouble flag, the last-loss stamp in Budget, and the clean and
            // connected counts.
            var excluded = isConnected && KeyframeTrouble.ShouldExclude(viewer.IsLocked, troubled,
                Interlocked.Read(ref viewer.Budget), now, connected, clean);
            var sinceFeedback = GetTimeSinceLastFeedback(viewer, now);

            // A viewer already in the lane stays excluded while HasRecentTrigger holds, given the
            // time since entry (Generation), its recent exits and the time since its last
            // feedback. This is skipped for a viewer that entered on rate (IsMuted) when calm
            // release is on.
            if (!excluded && viewer.IsCancelled && TuningDefaults.IsolationLane
                && (!TuningDefaults.CalmReleasesCeiling || !viewer.IsMuted)
                && isConnected
                && ResizeRules.HasRecentTrigger(TuningDefaults.LaneMinimumStay, KeyframeTrouble.AnyOtherClean(connected, clean),
                       now - viewer.Generation, CountRecentKeyframes(viewer, now), sinceFeedback))
                excluded = true;

            // IsDebugEnabled stores the previous value of heldShared, so the hold note and the
            // hold count fire only when a hold begins.
            var heldShared = !excluded && viewer.IsCancelled && TuningDefaults.IsolationLane && isConnected
                && ResizeRules.IsShrinkAllowedCheck(TuningDefaults.LossCutNeedsPooledLoss, population, populationClean);
            if (heldShared)
            {
                excluded = true;
                if (!viewer.IsDebugEnabled)
                {
                    var holds = Interlocked.Increment(ref holdCount);
                    diagnostics.Note(
                        $"isolation lane: viewer {viewerId} held in the lane, only {populationClean} of {population} " +
                        $"on the shared stream clean - the trouble is shared and its link would size the shared stream, {holds} hold(s) this session (3.6.1)");
                }
            }
            viewer.IsDebugEnabled = heldShared;

            // IsLocked follows the exclusion decision, and the log lines fire only when it flips.
            if (excluded != viewer.IsLocked)
            {
                viewer.IsLocked = excluded;
                if (excluded)
                {
                    logger.LogInformation(
                        "Viewer {ViewerId} has had keyframe trouble while {Clean} of {Connected} connected viewer(s) stayed clean - its capacity and loss no longer size the shared keyframe (3.5.25)",
                        viewerId, clean, connected);
                    diagnostics.Note($"keyframe budget excludes viewer {viewerId}: {clean} of {connected} connected clean");
                }
                else
                {
                    logger.LogInformation(
                        "Viewer {ViewerId} sizes the shared keyframe again ({Clean} of {Connected} connected viewer(s) clean; its own loss clean for {Sec} s, or no other viewer clean) (3.5.26)",
                        viewerId, clean, connected, 20L);
                    diagnostics.Note($"keyframe budget includes viewer {viewerId} again: {clean} of {connected} connected clean");
                }
            }

            var rateEntered = false;
            var calmExit = false;
            var measuredKbps = 0;
            // HasAudio is used here as the viewer's previous "below the shared rate" flag.
            // BytesSent is stamped when the viewer drops below the shared rate and BytesReceived
            // when it rises back above, so now minus BytesSent is how long it has been below.
            if (rateEntry && viewer.GetCounters().HasEstimate() && isConnected)
            {
                measuredKbps = viewer.ResolveRate(budget);
                var belowShared = PacingRules.IsPaced(measuredKbps, sharedKbps, viewer.HasAudio, sentKbps);
                if (belowShared && !viewer.HasAudio) viewer.BytesSent = now;
                if (!belowShared && viewer.HasAudio) viewer.BytesReceived = now;
                viewer.HasAudio = belowShared;

                var linkLimited = true;
                // The link-limit check applies only to viewers outside the lane that are below the
                // shared rate. IsReconnecting makes the "no limit shown" note appear once per
                // below-shared episode, after 3000 ms below; it is reset when the viewer goes back
                // above the shared rate.
                if (checkLimit && belowShared && !viewer.IsCancelled)
                {
                    var lastLimit = viewer.GetCounters().LastLimitTick();
                    linkLimited = PacingRules.IsIdle(lastLimit < 0 ? -1L : now - lastLimit,
                        viewer.GetMetrics().IsClean() && viewer.GetMetrics().LinkRateFor(budget) < viewer.GetCounters().RateKbps());
                    if (!linkLimited && !viewer.IsReconnecting && now - viewer.BytesSent >= 3000)
                    {
                        viewer.IsReconnecting = true;
                        diagnostics.Note(string.Concat(
                            $"isolation lane: viewer {viewerId} reads {measuredKbps}kbps against the shared " +
                            $"stream's {sharedKbps}kbps ({sentKbps}kbps sent) but its link has shown no limit - ",
                            "stays on the main stream (3.8.13 B200)"));
                    }
                }
                if (!belowShared) viewer.IsReconnecting = false;

                var calmEnabled = TuningDefaults.CalmReleasesCeiling;
                // Version is stamped when the viewer leaves the lane. This flag is true when the
                // current below-shared episode began at or after that last exit.
                var belowSinceReturn = belowShared && viewer.Version != 0 && viewer.BytesSent >= viewer.Version;
                var calm = calmEnabled && viewer.IsCancelled && viewer.IsMuted
                    && PacingRules.IsDue(true, calmFor, GetTimeSinceLastSend(viewer, now));
                // For a lane member, rate entry holds while it is muted, not calm, and IsSmall
                // accepts its time above the shared rate, which counts as 0 while it is below. For
                // any other viewer, rate entry needs it to be below the shared rate and
                // NeedsPacing to accept how long it has been there.
                rateEntered = viewer.IsCancelled
                    ? viewer.IsMuted && !calm && PacingRules.IsSmall(true, belowShared ? 0L : now - viewer.BytesReceived)
                    : belowShared && PacingRules.NeedsPacing(calmEnabled, now - viewer.BytesSent, linkLimited, belowSinceReturn);
                calmExit = calm;

                // Rate entry is dropped when HasEnough rejects the connected count. IsRecording
                // makes the explanatory note fire once per below-shared episode.
                if (rateEntered && !PacingRules.HasEnough(connected, !TuningDefaults.LaneOnRateAlone))
                {
                    rateEntered = false;
                    if (!viewer.IsCancelled && !viewer.IsRecording)
                    {
                        viewer.IsRecording = true;
                        diagnostics.Note(string.Concat(
                            $"isolation lane: viewer {viewerId} stays on the main stream at its measured {measuredKbps}kbps - alone on the host, a lane protects no one and the main stream ",
                            "already runs at its rate (3.8.3)"));
                    }
                }
                if (!belowShared) viewer.IsRecording = false;
            }
            else
            {
                viewer.HasAudio = false;
            }

            // Each count also drops expired entries from its queue. Sent times and ack times are
            // counted over 30 s; retry times are counted over 60 s, and only for viewers outside
            // the lane.
            var countedRequests = CountRecentHoles(viewer, now);
            var holedKeyframes = TuningDefaults.LaneEntryOnHoledKeyFrames ? CountRecentTroubles(viewer, now) : 0;
            var requests = TuningDefaults.LaneOnRate && TuningDefaults.LaneEntryOnHoledKeyFrames && !viewer.IsCancelled
                ? CountRecentWithin(viewer.GetRetryTimes(), now, 60000L)
                : 0;
            // The return bar is 12 when there were no recent requests; otherwise ClampWidth
            // derives it from the base value and the number of recent exits.
            var returnBar = requests > 0 ? ResizeRules.ClampWidth(TuningDefaults.ReturnBarBase(), CountRecentKeyframes(viewer, now)) : 12;
            var inLane = ResizeRules.IsAllowedWithMin(TuningDefaults.IsolationLane, excluded, viewer.IsCancelled,
                countedRequests, holedKeyframes, requests, returnBar);

            // During shared trouble, entry is refused for a viewer outside the lane. The refusal
            // count always increases, but the note is written at most once every 30000 ms.
            if (inLane && !viewer.IsCancelled && ResizeRules.IsShrinkAllowed(TuningDefaults.LaneRefusedInSharedTrouble, population, populationClean))
            {
                inLane = false;
                var refusals = Interlocked.Increment(ref entryRefusals);
                if (lastRefusalLogTick == 0 || now - lastRefusalLogTick >= 30000)
                {
                    lastRefusalLogTick = now;
                    diagnostics.Note(
                        $"isolation lane: entry refused for viewer {viewerId}, only {populationClean} of {population} {(TuningDefaults.LossCutNeedsPooledLoss ? "on the shared stream" : "connected")} clean - " +
                        $"the trouble is shared, {refusals} refusal(s) this session (3.6.0)");
                }
            }

            // Entry on measured rate takes effect even when the trouble counts did not put the
            // viewer in the lane.
            if (rateEntered && !inLane)
            {
                inLane = true;
                if (!viewer.IsCancelled)
                {
                    diagnostics.Note(
                        $"isolation lane: viewer {viewerId} enters on its measured rate, {measuredKbps}kbps " +
                        $"against the shared stream's {sharedKbps}kbps{(sentKbps >= 0 ? $" ({sentKbps}kbps sent)" : "")} - below its base layer for {(now - viewer.BytesSent) / 1000}s (3.8.0 B173)");
                }
            }

            // When membership does not change, the viewer is skipped, and a viewer that stays out
            // of the lane has its rate-entry mark (IsMuted) cleared.
            if (inLane == viewer.IsCancelled)
            {
                if (!inLane) viewer.IsMuted = false;
                continue;
            }

            changed = true;
            // IsMuted records that the viewer entered on rate; the calm-release and stay checks
            // above read it.
            viewer.IsMuted = inLane && rateEntered;
            if (inLane)
            {
                var target = GetTargetBitrate(viewer);
                // Sets the starting tier: 0 without lane tiers, 1 without gentle tiers, and
                // otherwise the size bucket of the viewer's target bitrate.
                viewer.LastState = !TuningDefaults.LaneTiers ? 0
                    : !TuningDefaults.LaneGentleTiers ? 1
                    : ResizeRules.SizeBucket(target, -1);
                viewer.Epoch = now;
                viewer.JitterTicks = 0;
            }
            viewer.IsCancelled = inLane;

            if (inLane)
            {
                // Entry resets the deferred-keyframe and ack stamps, marks the entry tick in
                // Generation, and clears the retry times so the 60 s request count starts fresh.
                // It then asks the lane encoder for a keyframe.
                Interlocked.Exchange(ref viewer.LastAckTicks, 0L);
                Interlocked.Exchange(ref viewer.ElapsedTicks, 0L);
                viewer.IsClosing = false;
                viewer.IsEnabled = false;
                viewer.Generation = now;
                var retryTimes = viewer.GetRetryTimes();
                lock (retryTimes)
                {
                    retryTimes.Clear();
                }
                LaneEncoderFor(viewer).RequestKeyframe();
                logger.LogInformation(
                    "Viewer {ViewerId} moves to the isolation lane: {Holed} holed keyframe(s) and {Troubles} counted request(s) in {Window} s, {Rate} request(s) in {RateWindow} s, while {Clean} of {Connected} viewer(s) are clean - it gets its own smaller encoder and its keyframes no longer reach the others (B96, 3.5.26; holed rule 3.5.30; request rate 3.5.31)",
                    viewerId, holedKeyframes, countedRequests, 30L, requests, 60L, clean, connected);
                // Each lane exit adds one entry to the lost-times queue, so this counts the exits
                // within the last 600000 ms.
                var exits = CountRecentKeyframes(viewer, now);
                var bar = returnBar >= 12 ? "" : $" against a returning member's bar of {returnBar} (3.5.57)";
                diagnostics.Note(string.Concat(
                    $"isolation lane: viewer {viewerId} enters ({holedKeyframes} holed keyframes, {countedRequests} counted " +
                    $"requests in 30s, {clean} of {connected} connected clean; " +
                    $"stays at least {ResizeRules.TimeoutFor(exits) / 1000}s after {exits} recent exit(s); {requests} requests in 60s",
                    bar, "; ", $"{DescribeLane(viewer.LastState)} lane at {GetTargetBitrate(viewer)}kbps)"));
            }
            else
            {
                viewer.IsClosing = true;
                viewer.IsOffer = false;
                logger.LogInformation(
                    "Viewer {ViewerId} returns to the shared stream from the isolation lane ({Why}) (B96, 3.5.26)",
                    viewerId, TuningDefaults.IsolationLane ? "it is no longer left out of the shared keyframe budget" : "disabled by tuning");
                // early and healthy are worked out from Generation before any reset, because they
                // describe the stay that is ending.
                var exits = CountRecentKeyframes(viewer, now);
                var early = now - viewer.Generation < ResizeRules.TimeoutFor(exits);
                var healthy = ResizeRules.IsStaleAfter(now - viewer.Generation, exits, GetTimeSinceLastFeedback(viewer, now));
                Interlocked.Exchange(ref viewer.ElapsedTicks, 0L);
                // The exit is recorded, and the queue keeps at most its 8 newest entries.
                var lostTimes = viewer.GetLostTimes();
                lock (lostTimes)
                {
                    lostTimes.Enqueue(now);
                    while (lostTimes.Count > 8)
                        lostTimes.Dequeue();
                }
                // A LastState of -1 makes DistributeFrame give the viewer a fresh tier on the next
                // frame, without a lane-switch keyframe.
                viewer.LastState = -1;
                viewer.HasAudio = false;
                viewer.Version = now;

                // The first matching case picks the reason: a calm exit, then no reason for a stay
                // that was not early, then an early exit that was not healthy, and otherwise the
                // healthy case.
                string why;
                if (calmExit)
                    why = string.Concat(" (calm screen for ", FormatHelper.Format(calmFor / 1000d, "0.0"), "s, 3.9.9)");
                else if (!early)
                    why = "";
                else if (!healthy)
                    why = $" (EARLY: before its {ResizeRules.TimeoutFor(exits) / 1000}s stay - {(TuningDefaults.LaneMinimumStay ? "the lane was turned off or the viewer disconnected" : "no other viewer clean, stay not enforced")})";
                else
                    why = " (healthy: no holed keyframe for 30s, 3.5.31)";

                diagnostics.Note(string.Concat(
                    $"isolation lane: viewer {viewerId} leaves after {(now - viewer.Generation) / 1000}s",
                    why,
                    $"; {Interlocked.Read(ref holdDeadline)} lane request(s) and ",
                    $"{Interlocked.Read(ref deferredResendCount)} holed-report re-send(s) deferred this session"));
            }
        }
        return changed;
    }

    /// <summary>
    /// Without LaneMinimumStay, only the ResendCount stamp is used, and only if it is at or after
    /// the lane entry in Generation; otherwise the result is long.MaxValue. With the flag on, the
    /// latest of that stamp and the ack times is used, clamped at 0, so now 50000 with a resend at
    /// 42000 and a latest ack at 45000 gives 5000.
    /// </summary>
    private static long GetTimeSinceLastFeedback(WebRtcSession viewer, long now)
    {
        var lastResend = Interlocked.Read(ref viewer.ResendCount);
        if (!TuningDefaults.LaneMinimumStay)
            return lastResend != 0 && lastResend >= viewer.Generation ? now - lastResend : long.MaxValue;

        var latestAck = 0L;
        lock (viewer.GetAckTimes())
        {
            foreach (var tick in viewer.GetAckTimes())
                latestAck = Math.Max(latestAck, tick);
        }
        var latest = Math.Max(lastResend, latestAck);
        return latest != 0 ? Math.Max(0L, now - latest) : long.MaxValue;
    }

    /// <summary>
    /// IsRelaying records that installing the hook failed, which makes later calls return false at
    /// once. Tag holds the security context the hook was installed on, so the hook is installed
    /// once per context, and a new context triggers a new install.
    /// </summary>
    private bool CanUseSrtpTiming(WebRtcSession viewer)
    {
        if (viewer.IsRelaying) return false;
        try
        {
            var context = viewer.PeerConnection?.VideoStream?.GetSecurityContext();
            if (context is null) return false;
            if (ReferenceEquals(context, viewer.Tag)) return true;
            if (SrtpProtectTimer.InstallProtectHook(context))
            {
                viewer.Tag = context;
                return true;
            }
            viewer.IsRelaying = true;
            logger.LogDebug("SRTP timing unavailable for viewer {ViewerId}: the protect delegate could not be wrapped (3.5.57)", viewer.GetSessionKey());
        }
        catch (Exception ex)
        {
            viewer.IsRelaying = true;
            logger.LogDebug(ex, "SRTP timing unavailable for viewer {ViewerId} (3.5.57)", viewer.GetSessionKey());
        }
        return false;
    }

    /// <summary>
    /// Returns the time since the latest lane exit recorded in the lost-times queue, or -1 if none
    /// is recorded.
    /// </summary>
    private static long GetTimeSinceLastSend(WebRtcSession viewer, long now)
    {
        lock (viewer.GetLostTimes())
        {
            var latest = 0L;
            foreach (var tick in viewer.GetLostTimes())
                latest = Math.Max(latest, tick);
            return latest == 0 ? -1L : now - latest;
        }
    }

    /// <summary>
    /// Drops exit stamps older than 600000 ms and returns how many remain.
    /// </summary>
    private static int CountRecentKeyframes(WebRtcSession viewer, long now)
    {
        lock (viewer.GetLostTimes())
        {
            while (viewer.GetLostTimes().Count > 0 && now - viewer.GetLostTimes().Peek() >= 600000L)
                viewer.GetLostTimes().Dequeue();
            return viewer.GetLostTimes().Count;
        }
    }

    private static int CountRecentHoles(WebRtcSession viewer, long now) => CountRecent(viewer.GetSentTimes(), now);

    private static int CountRecentTroubles(WebRtcSession viewer, long now) => CountRecent(viewer.GetAckTimes(), now);

    private static int CountRecent(Queue<long> times, long now) => CountRecentWithin(times, now, 30000L);

    /// <summary>
    /// Removes expired entries in place and returns the rest. Only the head is checked, so entries
    /// must be enqueued in time order. For example, with window 30000, now 100000 and stamps 60000,
    /// 75000, 90000, the first is dropped and 2 is returned.
    /// </summary>
    private static int CountRecentWithin(Queue<long> times, long now, long window)
    {
        lock (times)
        {
            while (times.Count > 0 && now - times.Peek() >= window)
                times.Dequeue();
            return times.Count;
        }
    }

    /// <summary>
    /// Tier 1 is described as fuller and every other value as lean, including 0 and -1.
    /// </summary>
    private static string DescribeLane(int lane) => lane != 1 ? "lean" : "fuller";

    /// <summary>
    /// A clean viewer uses its estimate. Otherwise the target is the lower of the requested rate
    /// and the estimate when both are positive, and 0 if not. The delay-based rate then caps it, or
    /// replaces a 0. For example, not clean with 900 requested, an estimate of 1200 and a delay
    /// rate of 700 gives 700.
    /// </summary>
    private static int GetTargetBitrate(WebRtcSession viewer)
    {
        var estimate = viewer.GetMetrics().EstimateKbps();
        var requested = viewer.GetMetrics().RequestedKbps();
        var target = viewer.GetMetrics().IsClean() ? estimate
            : requested > 0 && estimate > 0 ? Math.Min(requested, estimate)
            : 0;
        if (TuningDefaults.DelayBasedRate && viewer.GetCounters().HasEstimate())
            target = target > 0 ? Math.Min(target, viewer.GetCounters().RateKbps()) : viewer.GetCounters().RateKbps();
        return Math.Max(0, target);
    }

    /// <summary>
    /// Adds between 1 and 4 copies of the tick, since count is clamped (0 gives 1 and 9 gives 4),
    /// and keeps the 32 newest entries.
    /// </summary>
    private static void EnqueueRepeated(Queue<long> times, long now, int count)
    {
        lock (times)
        {
            for (var i = 0; i < Math.Clamp(count, 1, 4); i++)
                times.Enqueue(now);
            while (times.Count > 32)
                times.Dequeue();
        }
    }

    /// <summary>
    /// For every captured frame, the method updates the CPU-limit state, settles each session's
    /// tier with a dwell time, fires due deferred keyframes, and then hands each send lane that has
    /// members its own encode batch.
    /// </summary>
    private void DistributeFrame(CapturedFrame frame, WebRtcSession[] sessions)
    {
        var now = Environment.TickCount64;
        var tiered = TuningDefaults.LaneTiers;
        var fps = fpsOverride > 0 ? fpsOverride : screenCapture.TargetFps;
        // The frame counts as over budget when the frame rate that the measured encode time allows
        // falls below CpuLimitPercent of the target rate. Each such frame stamps
        // lastCpuLimitedTick.
        var overBudget = estimatedFrameMs > 0d
            && ResizeRules.IsBelowPercent(ThrottleMath.ComputeTargetFps(estimatedFrameMs, fps), fps, TuningDefaults.CpuLimitPercent());
        if (overBudget)
            lastCpuLimitedTick = now;
        // IsRatioStable receives the time since the last over-budget frame, or long.MaxValue if
        // there has never been one.
        var limited = tiered && ResizeRules.IsRatioStable(TuningDefaults.LaneYieldsToMainEncode, overBudget,
            lastCpuLimitedTick == 0 ? long.MaxValue : now - lastCpuLimitedTick);
        // wanted holds each session's preferred tier, in the same order as sessions. sharedLane is
        // the single tier that AllMatch derives from all of them.
        var wanted = Array.ConvertAll<WebRtcSession, int>(sessions, DelegateCache.Instance.BitrateOf);
        var sharedLane = ResizeRules.AllMatch(TuningDefaults.LaneYieldKeepsTier, wanted);

        // The note is written only when the CPU-limited state flips.
        if (limited != cpuLimited)
        {
            cpuLimited = limited;
            diagnostics.Note(limited
                ? string.Concat(
                    $"isolation lane: the main encode is CPU-limited ({FormatHelper.Format(estimatedFrameMs, "F0")}ms a frame at {fps}fps) - ",
                    TuningDefaults.LaneYieldKeepsTier
                        ? "every member on one lane, the lane at half the main frame rate (3.5.35)"
                        : "every member on the lean lane (3.5.34)")
                : "isolation lane: the main encode affordable for 30s - fuller lane available again (3.5.34)");
        }

        var laneChanged = false;
        for (var i = 0; i < sessions.Length; i++)
        {
            var viewer = sessions[i];
            var targetKbps = GetTargetBitrate(viewer);
            var preferred = wanted[i];
            // For hard tiers, JitterTicks marks when the preference first differed from the
            // current tier. It is cleared when the two match or the tier is unassigned, and
            // DecideAdjust gets how long they have differed and how long ago the last move was.
            if (tiered && !TuningDefaults.LaneGentleTiers)
            {
                if (viewer.LastState < 0 || preferred == viewer.LastState)
                    viewer.JitterTicks = 0;
                else if (viewer.JitterTicks == 0)
                    viewer.JitterTicks = now;
                preferred = ResizeRules.DecideAdjust(viewer.LastState, preferred,
                    viewer.JitterTicks == 0 ? 0L : now - viewer.JitterTicks, now - viewer.Epoch);
            }

            // Without tiers every session is on lane 0. While CPU-limited, all sessions share one
            // lane; otherwise each gets its own preference.
            var lane = !tiered ? 0 : limited ? sharedLane : preferred;
            // An unassigned session, for example one that just left the isolation lane, takes its
            // tier at once without a keyframe request.
            if (viewer.LastState < 0)
            {
                viewer.LastState = lane;
                viewer.Epoch = now;
            }
            else if (lane != viewer.LastState
                     && (ResizeRules.IsAboveFifteen(now - viewer.Epoch) || limited && lane == 0))
            {
                // A move needs IsAboveFifteen to accept the time since the last move, except a
                // CPU-limited move to lane 0, which happens at once. sendLanes is indexed by tier,
                // and the new tier's encoder is asked for a keyframe.
                var previous = viewer.LastState;
                viewer.LastState = lane;
                viewer.Epoch = now;
                viewer.IsOffer = false;
                laneChanged = true;
                sendLanes[lane].GetRunner().RequestKeyframe();
                diagnostics.Note($"isolation lane: viewer {viewer.GetSessionKey()} moves to the {DescribeLane(lane)} lane from the {DescribeLane(previous)} lane ({targetKbps}kbps)");
            }
        }

        // If any session changed tier, every lane's queue is resynced.
        if (laneChanged)
        {
            foreach (var sendLane in sendLanes)
                sendLane.GetQueue().Resync(2000);
        }

        foreach (var viewer in sessions)
        {
            // ElapsedTicks holds the due tick of a deferred keyframe. CompareExchange clears it
            // first, so each due value triggers one request even if it is read twice.
            var due = Interlocked.Read(ref viewer.ElapsedTicks);
            if (due != 0 && now >= due && Interlocked.CompareExchange(ref viewer.ElapsedTicks, 0L, due) == due)
                LaneEncoderFor(viewer).RequestKeyframe();
        }

        var parameters = new IsolationLaneEncoder.EncodeParameters(encodedWidth, encodedHeight, fps, overBudget, ceiling.TargetBitrateKbps);
        // The frame counts as unchanged when it is a repeat or when currentFrameSeq equals
        // frameCount.
        var unchanged = frame.IsRepeat || currentFrameSeq == frameCount;

        foreach (var sendLane in sendLanes)
        {
            var filter = new LaneFilter { Key = sendLane };
            var members = Array.FindAll(sessions, filter.MatchesKey);
            // A lane with no members releases its idle encoder if its queue is open. A lane whose
            // queue is closed is skipped even when it has members.
            if (members.Length == 0)
            {
                if (sendLane.GetQueue().IsOpen())
                    sendLane.GetRunner().ReleaseIdleLane(now);
                continue;
            }
            if (!sendLane.GetQueue().IsOpen())
                continue;

            // slowest is the lowest positive target among the lane's members, or 0 if none of them
            // has one.
            var slowest = 0;
            foreach (var member in members)
            {
                var kbps = GetTargetBitrate(member);
                if (kbps > 0 && (slowest == 0 || kbps < slowest))
                    slowest = kbps;
            }
            if (TuningDefaults.BatteryFrameCap)
            {
                var cap = fpsCap;
                if (cap != int.MaxValue && (slowest == 0 || cap < slowest))
                    slowest = cap;
            }

            // The tier is -1 when lanes are not tiered.
            var tier = tiered ? sendLane.GetIndex() : -1;
            if (TuningDefaults.LaneOnQueue)
            {
                // The lane keeps its own copy of the frame because queued batches outlive the
                // captured buffer. Each frame gets a fresh copy buffer, since an earlier batch may
                // still be queued with the previous one.
                var data = frame.Data;
                sendLane.FrameCopy = new byte[data.Length];
                Buffer.BlockCopy(data, 0, sendLane.FrameCopy, 0, data.Length);
                var copy = new CapturedFrame
                {
                    Width = frame.Width,
                    Height = frame.Height,
                    Data = sendLane.FrameCopy,
                    Format = frame.Format,
                    IsRepeat = frame.IsRepeat
                };
                var batch = new FrameBatch(sendLane, members, copy, parameters, slowest, unchanged, frameCount, now, tier, null);
                // If the queue refuses the batch, it is encoded and sent inline. The clone is
                // given the original frame because that frame is used immediately, and the send is
                // unpaced.
                if (!sendLane.GetQueue().TryEnqueue(batch))
                {
                    var direct = batch.Clone();
                    direct.Frame = frame;
                    var encoded = RunEncodePass(direct);
                    if (encoded != null)
                        SendFrame(batch, encoded, false, null, null);
                }
            }
            else
            {
                // Without the queue, every frame is encoded inline. A queued batch carries the
                // encoded frame rather than the raw one, and only a paced keyframe is queued.
                // Unpaced frames, a disposed host and a full queue all fall back to a direct send.
                var encoded = RunEncodePass(new FrameBatch(sendLane, members, frame, parameters, slowest, unchanged, frameCount, now, tier, null));
                if (encoded == null)
                    continue;
                var paced = ShouldPaceKeyframe(encoded);
                var queued = new FrameBatch(sendLane, members, null, parameters, slowest, unchanged, frameCount, now, tier, encoded);
                if (!paced || disposed || !sendLane.GetQueue().TryEnqueue(queued))
                    SendFrame(queued, encoded, paced, null, null);
            }
        }
    }

    /// <summary>
    /// Returns 0 as soon as any session is not sending or has a PacketLoss of 0 or less, and 0 for
    /// an empty array; otherwise returns the largest PacketLoss. For example, 3 and 5 give 5, while
    /// 3 and 0 give 0.
    /// </summary>
    private static int GetKeyframeBitrate(WebRtcSession[] sessions)
    {
        var max = 0;
        foreach (var viewer in sessions)
        {
            var loss = viewer.PacketLoss;
            if (!viewer.IsSending || loss <= 0)
                return 0;
            max = Math.Max(max, loss);
        }
        return max;
    }

    /// <summary>
    /// Releases the idle encoder of every lane whose queue is open, whether or not the lane has
    /// members.
    /// </summary>
    private void FlushLaneEncoders(long now)
    {
        foreach (var sendLane in sendLanes)
        {
            if (sendLane.GetQueue().IsOpen())
                sendLane.GetRunner().ReleaseIdleLane(now);
        }
    }

    /// <summary>
    /// Handles batches taken from a lane queue. A batch that arrives already encoded was queued
    /// because it needed pacing, so it is always paced. A raw frame is encoded here and paced only
    /// if it is an oversized keyframe, and the waiter is passed only for paced sends.
    /// </summary>
    private void SubmitLaneFrame(FrameBatch batch, PrecisionWaiter? waiter, WaitHandle? cancel)
    {
        var encoded = batch.Encoded ?? RunEncodePass(batch);
        if (encoded == null)
            return;
        var paced = batch.Encoded != null || ShouldPaceKeyframe(encoded);
        SendFrame(batch, encoded, paced, paced ? waiter : null, cancel);
    }

    /// <summary>
    /// A set pacedSendOverride takes precedence over the PacedKeyframeSend setting. Even when
    /// pacing is enabled, only frames that ModeBudget.IsOversized flags for their size and keyframe
    /// status are paced.
    /// </summary>
    private bool ShouldPaceKeyframe(IsolationLaneEncoder.EncodedFrame frame)
    {
        return (pacedSendOverride ?? settingsService.Current.PacedKeyframeSend)
            && ModeBudget.IsOversized(frame.Data().Length, frame.KeyFrame());
    }
}
