/*
 * Sets the host's upload rate from what viewers report, splits it among the viewers on that
 * upload, remembers it per network, and posts encoder stats and rate limits to viewers' control
 * channels. UpdateHostUpload counts viewers and losses, passes them to rateCalculator under that
 * object's lock, then writes uploadKbps, shareViewerCount, pressureCounter and fpsCap, which
 * PostEncoderRate later reads. ResetHostUpload, RestartHostUpload and SwitchNetwork reseed
 * rateCalculator under the same lock, keeping currentNetworkKey and startUploadKbps in step with
 * it. SaveNetworkUpload stores the proven rate for the current network key. UpdateUploadCap and
 * UpdateTemporalShed limit sending separately, through uplinkMeter and through per-viewer
 * base-layer shedding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using AgentPipeClient;
using Codec;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    /// <summary>
    /// Returns each viewer's share of the upload in kbps and sets changed when Evaluate returns
    /// anything but StreamReason.Value0. Only viewers with a non-direct path count. Cancelled ones
    /// add their lane encoder's rate and count as lane viewers. The rest count as upload viewers at
    /// the shared encoder target. Example: target 2000kbps, 3 upload viewers and one lane at
    /// 500kbps give sentKbps = 2000*3 + 500 = 6500.
    /// </summary>
    private int UpdateHostUpload(int requestedKbps, out bool changed)
    {
        // A monotonic millisecond clock; every window below (3000, 5000, 30000, 120000) is
        // measured against this one reading.
        long now = Environment.TickCount64;
        int uploadViewers = 0;
        int laneViewers = 0;
        int measured = 0;
        int losing = 0;
        int lateRepairs = 0;
        int laneKbps = 0;
        int receivedSum = 0;
        bool countLate = TuningDefaults.UploadLateIsCongestion;
        // Keyed by normalized remote address with ordinal comparison. Viewers behind one address
        // share an entry, so their bit flags OR together: 1 measured, 2 recent loss, 4 recent late
        // repair.
        var links = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (WebRtcSession viewer in viewers.Values)
        {
            if (!HasNonDirectPath(viewer))
            {
                continue;
            }

            if (viewer.IsCancelled)
            {
                // Math.Max keeps a negative lane rate from lowering the sum.
                laneKbps += Math.Max(0, LaneEncoderFor(viewer).LaneKbps());
                laneViewers++;
            }
            else
            {
                uploadViewers++;
            }

            if (viewer.GetMetrics().IsMeasured())
            {
                measured++;
                // When no address normalizes, the session key is used instead, so that viewer
                // counts as a link of its own.
                string link = SendScheduler.NormalizeRemoteAddress(viewer.Codec) ?? "viewer:" + viewer.GetSessionKey();
                links.TryGetValue(link, out int flags);
                flags |= 1;
                // PendingBytes is read atomically as a tick; a nonzero value within 3000ms of now
                // counts the viewer as losing, and 0 counts as never.
                long lossTick = Interlocked.Read(ref viewer.PendingBytes);
                if (lossTick != 0 && now - lossTick <= 3000)
                {
                    losing++;
                    flags |= 2;
                }
                else if (countLate)
                {
                    long lateTick = Interlocked.Read(ref viewer.FirstSeenTicks);
                    if (lateTick != 0 && now - lateTick <= 3000)
                    {
                        lateRepairs++;
                        flags |= 4;
                    }
                }
                links[link] = flags;
                // Only reports under 5s old add to receivedSum; a viewer with an older report
                // still counts as measured.
                if (now - viewer.GetMetrics().LastReportTick() <= 5000)
                {
                    receivedSum += viewer.GetMetrics().ReceivedKbps();
                }
            }
        }

        // uploadActiveTick marks the last evaluation with any viewer on the upload. A gap of
        // 120000ms or more restarts the upload before this evaluation. After a reset the tick is
        // 0, so the first viewer never triggers a restart.
        if (uploadViewers + laneViewers > 0)
        {
            long previousTick = uploadActiveTick;
            uploadActiveTick = now;
            if (TuningDefaults.UploadRestartsAfterIdle && previousTick != 0 && now - previousTick >= 120000)
            {
                RestartHostUpload(now - previousTick);
            }
        }

        // The per-viewer counts are kept here because the per-link branch below replaces measured,
        // losing and lateRepairs.
        int viewerCount = measured;
        int viewerLosses = losing + lateRepairs;
        // Counting per link only applies when some viewers share an address. Example: 4 measured
        // viewers with two behind one address give 3 links, so perLink is true.
        bool perLink = TuningDefaults.UploadLossCountsLinks && links.Count < measured;
        if (perLink)
        {
            measured = links.Count;
            losing = links.Values.Count(flags => (flags & 2) != 0);
            // (flags & 6) == 4 picks links with a late repair and no loss, so a link with both
            // counts once, as losing. Flags 7 count as losing; flags 5 count as a late repair.
            lateRepairs = links.Values.Count(flags => (flags & 6) == 4);
            // The note is written only when the viewer counts look like shared loss but the link
            // counts do not, and at most once per 30s.
            if (RateCalculator.IsSharedLoss(viewerCount, viewerLosses) && !RateCalculator.IsSharedLoss(measured, losing + lateRepairs))
            {
                if (linkLossNoteTick == 0 || now - linkLossNoteTick >= 30000)
                {
                    linkLossNoteTick = now;
                    diagnostics.Note($"loss on one link, not the upload: {viewerLosses} of {viewerCount} upload viewers " +
                        $"lost packets, on {losing + lateRepairs} of {measured} links - viewers behind one address lose " +
                        "together on their own link, so the host upload is not cut (3.6.3)");
                }
            }
        }

        int targetKbps;
        // The encoder target is read under encoderLock because ceiling is shared with the encoder
        // path.
        lock (encoderLock)
        {
            targetKbps = ceiling.TargetBitrateKbps;
        }

        int sentKbps = targetKbps * uploadViewers + laneKbps;
        double blockedShare = sendPolicy.GetPeakRate(now);
        int blockedSentKbps = sendPolicy.GetBitrate(now);
        // Blocked sends need at least half of the measured time spent in the socket and at least
        // two viewers on the upload; one viewer alone never counts.
        bool sendBlocked = blockedShare >= 0.5 && uploadViewers + laneViewers >= 2;
        if (sendBlocked)
        {
            if (sendsBlockedNoteTick == 0 || now - sendsBlockedNoteTick >= 30000)
            {
                sendsBlockedNoteTick = now;
                diagnostics.Note($"sends blocked: {blockedShare * 100d:0}% of the last 4s spent in " +
                    $"the socket with {uploadViewers + laneViewers} viewers on the upload, {sentKbps}kbps sent" +
                    $", the send path carried {blockedSentKbps}kbps while busy (3.5.56){(TuningDefaults.SendBlockedIsCongestion ? "" : ", counted as nothing (SendBlockedIsCongestion off)")} (3.5.53)");
            }
        }

        // A non-null description tells Evaluate that the host collapsed and is also quoted in the
        // cut message.
        string? collapse = TuningDefaults.HostCollapseCutsUpload ? changeGate.Describe(now) : null;

        int before;
        int after;
        int bestReceivedKbps;
        int ceilingKbps;
        int receivedKbps;
        int breakKbps;
        int breakHoldKbps;
        int blockedCarriedKbps;
        int growthHolds;
        bool useMedian;
        bool fromReceived;
        bool collapsed;
        bool halved;
        bool cutHeld;
        bool growthHeld;
        bool heldUnderBreak;
        bool blocked;
        bool breakMoved;
        long breakTick;
        StreamReason reason;
        StreamState source;
        // The tuning setters run on every call so a changed default takes effect at the next
        // evaluation. All results are read inside the same lock, so they describe one evaluation
        // and not a mix with a concurrent reseed from SwitchNetwork or RestartHostUpload.
        lock (rateCalculator)
        {
            before = rateCalculator.CurrentKbps();
            long previousBreak = rateCalculator.LastBreakTick();
            // belowRequest uses the rate before Evaluate, so it reflects whether the share was
            // already short of what viewers asked for.
            bool belowRequest = RateCalculator.ShareKbps(before, laneKbps, uploadViewers, laneViewers) < requestedKbps;
            useMedian = TuningDefaults.UploadSteadyEvidence;
            rateCalculator.SetUseReceivedMedian(useMedian);
            fromReceived = TuningDefaults.CeilingFollowsSlowest;
            rateCalculator.SetCeilingFromReceived(fromReceived);
            rateCalculator.SetHalfStepCut(TuningDefaults.UploadCutHalvesAtMost);
            rateCalculator.SetCutNeedsUse(TuningDefaults.UploadFurtherCutNeedsUse);
            rateCalculator.SetHoldGrowthWhenBusy(TuningDefaults.UploadGrowNeedsSendHeadroom);
            rateCalculator.SetRememberBreak(TuningDefaults.RememberUnderBreak);
            rateCalculator.SetCountBlockedSends(TuningDefaults.SendBlockedToCapacity);
            rateCalculator.SetCollapseCut(TuningDefaults.HostCollapseCutsUpload);
            rateCalculator.SetPerLinkCut(TuningDefaults.UploadLossCountsLinks);
            rateCalculator.SetFastRecovery(TuningDefaults.UploadGrowOnProof);
            // Blocked sends reach Evaluate as congestion only when SendBlockedIsCongestion is on;
            // otherwise only the blocked share and carried kbps go in.
            reason = rateCalculator.Evaluate(now, measured, losing, lateRepairs, sentKbps, receivedSum, belowRequest,
                sendBlocked && TuningDefaults.SendBlockedIsCongestion, blockedSentKbps, blockedShare, collapse != null);
            collapsed = rateCalculator.HostCollapsed();
            halved = rateCalculator.HeldAtHalf();
            cutHeld = rateCalculator.CutHeldUnused();
            blockedCarriedKbps = rateCalculator.BlockedCarriedKbps();
            growthHeld = rateCalculator.GrowthHeldBusy();
            growthHolds = rateCalculator.GrowthHoldCount();
            after = rateCalculator.CurrentKbps();
            source = rateCalculator.RateSource();
            bestReceivedKbps = rateCalculator.BestReceivedKbps();
            ceilingKbps = rateCalculator.CeilingKbps();
            // The reported received rate is the calculator's median when useMedian is on,
            // otherwise the sum of fresh reports gathered above.
            receivedKbps = useMedian ? rateCalculator.MedianReceivedKbps() : receivedSum;
            breakKbps = rateCalculator.BreakKbps();
            breakHoldKbps = rateCalculator.BreakHoldKbps(now);
            heldUnderBreak = rateCalculator.HeldUnderBreak();
            blocked = rateCalculator.SendBlocked();
            // Comparing the break tick before and after Evaluate shows whether this evaluation
            // recorded a new break.
            breakMoved = rateCalculator.LastBreakTick() != previousBreak;
            breakTick = rateCalculator.LastBreakTick();
        }

        changed = reason != StreamReason.Value0;
        // The three held-state notes below are only written when the rate did not change, each at
        // most once per 30s through its own tick field.
        if (!changed && cutHeld)
        {
            if (cutHeldNoteTick == 0 || now - cutHeldNoteTick >= 30000)
            {
                cutHeldNoteTick = now;
                // The allowed figure is 75% of the current rate, truncated: 4000kbps allows
                // 3000kbps.
                diagnostics.Note($"host upload cut held at {after}kbps: {losing + lateRepairs} of {measured} upload {(perLink ? "links" : "viewers")} still losing, but only {sentKbps}kbps is sent of the {(int)(after * 0.75)}kbps it allows - a further cut in this " +
                    "break needs the last one in use (3.6.3)");
            }
        }

        if (!changed && growthHeld)
        {
            if (growthHeldNoteTick == 0 || now - growthHeldNoteTick >= 30000)
            {
                growthHeldNoteTick = now;
                diagnostics.Note("host upload growth held at " + $"{after}kbps: the send path was 35%+ busy within the last 10s " +
                    $"(now {blockedShare * 100d:0}%), {growthHolds} step(s) held this session (3.5.57)");
            }
        }

        if (!changed && heldUnderBreak)
        {
            if (breakHoldNoteTick == 0 || now - breakHoldNoteTick >= 30000)
            {
                breakHoldNoteTick = now;
                diagnostics.Note($"host upload held at {after}kbps under the break at {breakHoldKbps}kbps " +
                    $"({breakKbps}kbps broke {(now - breakTick) / 1000}s ago, {receivedKbps}kbps received) (3.5.53)");
            }
        }

        // ShareKbps may return int.MaxValue, which the message below reports as no split.
        int shareKbps = RateCalculator.ShareKbps(after, laneKbps, uploadViewers, laneViewers);
        bool crowded = RateCalculator.IsCrowded(after, laneKbps, uploadViewers, laneViewers);
        int fairLaneKbps = RateCalculator.FairLaneKbps(after, uploadViewers + laneViewers);
        shareViewerCount = uploadViewers + laneViewers;
        uploadKbps = after;
        uploadBasisNote = DescribeRateSource(source);
        // int.MaxValue means no limit. pressureCounter carries the share only when it falls short
        // of the request, and fpsCap carries the fair lane rate only while lanes exist.
        pressureCounter = shareKbps < requestedKbps ? shareKbps : int.MaxValue;
        fpsCap = laneViewers > 0 ? fairLaneKbps : int.MaxValue;

        if (changed)
        {
            string why;
            switch (reason)
            {
                // The first match explains a Value1 change: blocked sends with carried kbps,
                // blocked sends, host collapse, loss only, then loss with late repairs.
                case StreamReason.Value1:
                    if (blocked && blockedCarriedKbps > 0)
                    {
                        why = $"sends blocked in the socket {blockedShare * 100d:0}% of the last 4s, " +
                            $"the send path carried {blockedCarriedKbps}kbps while busy and {receivedKbps}kbps was received (3.5.56)";
                    }
                    else if (blocked)
                    {
                        why = $"sends blocked in the socket {blockedShare * 100d:0}% of the last 4s " +
                            $"while {sentKbps}kbps was sent (3.5.53)";
                    }
                    else if (collapsed)
                    {
                        why = $"host collapse, {collapse}, with {losing + lateRepairs} of {measured} upload viewers reporting loss, " +
                            $"while {sentKbps}kbps was sent (3.6.0)";
                    }
                    else if (lateRepairs <= 0)
                    {
                        why = $"{losing} of {measured} upload viewers lost packets at once while {sentKbps}kbps was sent";
                    }
                    else
                    {
                        why = $"{losing + lateRepairs} of {measured} upload viewers lost packets or had repairs come back late " +
                            $"({lateRepairs} late, 3.5.49) at once while {sentKbps}kbps was sent";
                    }
                    break;
                // Value2 changes are explained by what the viewers received, median or sum as
                // chosen above.
                case StreamReason.Value2:
                    why = $"the viewers received {receivedKbps}kbps{(useMedian ? " (median of 10s)" : "")} " +
                        $"with {losing + lateRepairs} of {measured} losing packets";
                    break;
                default:
                    string growth = $"no viewer losing packets for 10s with {receivedKbps}kbps received{(useMedian ? $" (median of 10s, {sentKbps}kbps sent)" : "")}, " +
                        $"send path {blockedShare * 100d:0}% busy, ";
                    // The growth text states how the ceiling was formed: from the best received
                    // rate when CeilingFollowsSlowest is off, from the received rate when it is
                    // on.
                    string basis = !fromReceived
                        ? $"ceiling {ceilingKbps}kbps = {1.25:0.00}x the best received {bestReceivedKbps}kbps / {0.75:0.00} (3.5.51)"
                        : $"ceiling {ceilingKbps}kbps = {1.1:0.00}x the received / {0.75:0.00} (3.5.51)";
                    why = growth + basis;
                    break;
            }

            if (reason == StreamReason.Value1 && halved)
            {
                why += $", held at half of {before}kbps in one step (3.6.1)";
            }

            if (AllowsBoost(reason == StreamReason.Value1, perLink, blocked, collapsed))
            {
                why += $", counted per link: {viewerLosses} of {viewerCount} viewers on {measured} links (3.6.3)";
            }

            // A newly recorded break is reported on a Value1 change; otherwise a hold under an
            // earlier break is reported on any other change.
            if (reason == StreamReason.Value1 && breakMoved && breakKbps > 0)
            {
                why += $", break remembered at {breakKbps}kbps, raises held under {breakHoldKbps}kbps (3.5.53)";
            }
            else if (heldUnderBreak && reason != StreamReason.Value1)
            {
                why += $", held under the break at {breakHoldKbps}kbps ({breakKbps}kbps broke, 3.5.53)";
            }

            string share = shareKbps != int.MaxValue ? $"share {shareKbps}kbps each" : "no split";
            string lanes = laneViewers <= 0 ? "" : $" + {laneViewers} on lanes (fair {fairLaneKbps}kbps each)";
            // Received-rate changes within 60s of the last logged one go to Debug, so frequent
            // small changes stay out of the information log; rateChangeLogTick only moves when one is logged at
            // Information.
            bool repeated = reason == StreamReason.Value2 && rateChangeLogTick != 0 && now - rateChangeLogTick < 60000;
            if (reason == StreamReason.Value2 && !repeated)
            {
                rateChangeLogTick = now;
            }

            diagnostics.Note($"host upload {before} -> {after}kbps ({why}); {uploadViewers} viewers on it{lanes}, {share} (3.5.48)");
            logger.Log(repeated ? LogLevel.Debug : LogLevel.Information,
                "Host upload now {After} kbps (was {Before}): {Why}; {Viewers} viewer(s) on it{Lanes}, {Share} (3.5.48)",
                after, before, why, uploadViewers, lanes, share);
            // Saved without immediate, so SaveNetworkUpload writes at most once per 30s and only
            // when the proven rate has moved.
            SaveNetworkUpload(now, false);
        }

        // Crowding is logged only when it flips, not on every evaluation.
        if (crowded != uploadCrowded)
        {
            uploadCrowded = crowded;
            int perViewerKbps = RateCalculator.ShareKbps(after, laneKbps, uploadViewers, laneViewers);
            diagnostics.Note(crowded
                ? $"host upload crowded: {uploadViewers} viewers share {after}kbps, {perViewerKbps}kbps each (3.5.47)"
                : $"host upload no longer crowded: {uploadViewers} viewers share {after}kbps (3.5.47)");
            logger.LogInformation(crowded
                ? "Host upload crowded: {Viewers} viewer(s) share about {Upload} kbps, {Share} kbps each - the picture is reduced (3.5.47)"
                : "Host upload no longer crowded: {Viewers} viewer(s) share about {Upload} kbps ({Share} kbps each) (3.5.47)",
                uploadViewers, after, perViewerKbps);
        }

        // The user-facing share note is shown while crowded and cleared with null otherwise.
        SetUploadShareNote(crowded ? DescribeUploadShare(uploadViewers + laneViewers, after, shareKbps) : null);
        return shareKbps;
    }

    /// <summary>
    /// Builds the user-facing sentence about the shared upload, with both rates formatted by
    /// FormatMbps.
    /// </summary>
    internal static string DescribeUploadShare(int viewerCount, int uploadKbps, int shareKbps)
    {
        return $"{viewerCount} viewers share this computer's upload (about {FormatMbps(uploadKbps)}) - each gets about {FormatMbps(shareKbps)}, so the picture is reduced";
    }

    /// <summary>
    /// Below 10000kbps one decimal is shown (8500 gives "8.5 Mbps"); from there integer division
    /// truncates (12900 gives "12 Mbps").
    /// </summary>
    private static string FormatMbps(int kbps)
    {
        if (kbps < 10000)
        {
            return $"{kbps / 1000d:0.0} Mbps";
        }
        return $"{kbps / 1000} Mbps";
    }

    /// <summary>
    /// Sets both caps back to int.MaxValue, meaning no limit, and clears the crowded state and its
    /// note.
    /// </summary>
    private void ClearUploadShare()
    {
        pressureCounter = int.MaxValue;
        fpsCap = int.MaxValue;
        uploadCrowded = false;
        SetUploadShareNote(null);
    }

    /// <summary>
    /// Zeros the calculator's start rate and forgets the network key, so the next SwitchNetwork
    /// treats any key as new. It also clears send and collapse history, refusal counters and some
    /// note throttles. uploadKbps goes back to 8000 with the Value0 basis, which PostEncoderRate
    /// reports as assumed. A probe is then started to identify the network.
    /// </summary>
    private void ResetHostUpload()
    {
        lock (rateCalculator)
        {
            rateCalculator.SetStartKbps(0);
            currentNetworkKey = null;
            startUploadKbps = 0;
        }
        sendPolicy.Reset();
        changeGate.Reset();
        Interlocked.Exchange(ref entryRefusals, 0);
        Interlocked.Exchange(ref holdCount, 0);
        lastRefusalLogTick = 0;
        sendsBlockedNoteTick = 0;
        breakHoldNoteTick = 0;
        uploadActiveTick = 0;
        uploadKbps = 8000;
        uploadBasisNote = DescribeRateSource(StreamState.Value0);
        StartUploadProbe();
    }

    /// <summary>
    /// Like ResetHostUpload for the calculator, network key and send history, but counters, note
    /// ticks and uploadKbps are kept. The rate the last viewers left is logged before the probe
    /// reseeds the start.
    /// </summary>
    private void RestartHostUpload(long idleMs)
    {
        int previousKbps;
        lock (rateCalculator)
        {
            previousKbps = rateCalculator.CurrentKbps();
            rateCalculator.SetStartKbps(0);
            currentNetworkKey = null;
            startUploadKbps = 0;
        }
        sendPolicy.Reset();
        changeGate.Reset();
        diagnostics.Note($"host upload restarts: no viewer on the upload for {idleMs / 1000}s, so this one starts " +
            $"from what is remembered for this network, not the {previousKbps}kbps the last viewers left (3.6.3)");
        logger.LogInformation("Host upload restarts after {Seconds}s with no viewer on it (was {Kbps} kbps) (3.6.3)", idleMs / 1000, previousKbps);
        StartUploadProbe();
    }

    /// <summary>
    /// The probe runs only when network uploads are remembered and a network probe exists;
    /// LogUploadStart runs on the thread pool and is not awaited.
    /// </summary>
    private void StartUploadProbe()
    {
        var probe = new UploadStartProbe { Host = this };
        if (!TuningDefaults.RememberNetworkUpload())
        {
            return;
        }
        probe.Network = networkProbe;
        if (probe.Network == null)
        {
            return;
        }
        Task.Run(probe.LogUploadStart);
    }

    /// <summary>
    /// Rechecks the network only while capturing and when rekeying and remembering are both on.
    /// Each change takes a new generation number atomically, so every recheck task receives its own
    /// value.
    /// </summary>
    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        var recheck = new NetworkRecheck { Host = this };
        if (!TuningDefaults.UploadRekeyOnNetworkChange || !TuningDefaults.RememberNetworkUpload() || networkProbe == null)
        {
            return;
        }
        if (!screenCapture.IsCapturing)
        {
            return;
        }
        recheck.Generation = Interlocked.Increment(ref networkRecheckGeneration);
        Task.Run(recheck.StartRecheck);
    }

    /// <summary>
    /// Moves the upload to a new network key. The key comparison and the read of the proven rate
    /// happen under the calculator lock, while saving and lookup on the probe run outside it. The
    /// calculator is then seeded with the remembered figure. A null key equal to a null current key
    /// returns early like any other match.
    /// </summary>
    private void SwitchNetwork(string networkKey)
    {
        NetworkProbe probe = networkProbe;
        if (probe == null)
        {
            return;
        }

        string previousKey;
        int previousKbps;
        lock (rateCalculator)
        {
            if (string.Equals(networkKey, currentNetworkKey, StringComparison.Ordinal))
            {
                return;
            }
            previousKey = currentNetworkKey;
            previousKbps = rateCalculator.ProvenKbps();
        }

        // The old network's figure is saved only when that network was identified and a rate was
        // proven there.
        if (previousKey != null && previousKbps > 0)
        {
            probe.Save(previousKey, previousKbps, DateTime.UtcNow);
        }

        int rememberedKbps = probe.Lookup(networkKey);
        int startKbps;
        StreamState source;
        lock (rateCalculator)
        {
            rateCalculator.SetStartKbps(rememberedKbps);
            currentNetworkKey = networkKey;
            // Setting startUploadKbps to the seeded rate lets SaveNetworkUpload skip writing the
            // same figure back; a zero tick lets the next save go through without waiting 30s.
            startUploadKbps = rememberedKbps > 0 ? rateCalculator.CurrentKbps() : 0;
            networkUploadSavedTick = 0;
            startKbps = rateCalculator.CurrentKbps();
            source = rateCalculator.RateSource();
        }

        uploadKbps = startKbps;
        uploadBasisNote = DescribeRateSource(source);
        string previous;
        if (previousKey != null)
        {
            previous = previousKbps <= 0 ? "nothing proven on the previous network" : $"{previousKbps}kbps saved for the previous network";
        }
        else
        {
            previous = "no network was identified before";
        }

        diagnostics.Note($"host network changed: upload starts again at {startKbps}kbps " +
            $"({(rememberedKbps > 0 ? "remembered for this network" : networkKey == null ? "no network identified" : "assumed, nothing remembered for this network")}); {previous} (3.5.51)");
        logger.LogInformation("Host network changed mid-session: upload starts again at {Kbps} kbps ({Basis}); previous network's figure {Saved} kbps (3.5.51)",
            startKbps, DescribeRateSource(source), previousKbps);
    }

    /// <summary>
    /// Skips the save when there is no probe, no network key, no proven rate, a rate equal to
    /// startUploadKbps, or (unless immediate) a save under 30s ago. startUploadKbps and the tick
    /// are updated under the lock before writing, so a second call sees the save as done. Immediate
    /// saves run on the calling thread; the others go to check.IsWithinWindow on the thread pool.
    /// </summary>
    private void SaveNetworkUpload(long now, bool immediate)
    {
        var check = new NetworkWindowCheck { Network = networkProbe };
        if (check.Network == null)
        {
            return;
        }

        lock (rateCalculator)
        {
            if (currentNetworkKey == null)
            {
                return;
            }
            int provenKbps = rateCalculator.ProvenKbps();
            if (provenKbps <= 0)
            {
                return;
            }
            if (provenKbps == startUploadKbps)
            {
                return;
            }
            if (!immediate && networkUploadSavedTick != 0 && now - networkUploadSavedTick < 30000)
            {
                return;
            }
            check.NetworkKey = currentNetworkKey;
            // check.TimeoutMs carries the proven kbps to the save below.
            check.TimeoutMs = provenKbps;
            startUploadKbps = check.TimeoutMs;
            networkUploadSavedTick = now;
        }

        if (immediate)
        {
            check.Network.Save(check.NetworkKey, check.TimeoutMs, DateTime.UtcNow);
            return;
        }
        Task.Run<bool>(check.IsWithinWindow);
    }

    /// <summary>
    /// Returns the aggregate cap in kbps read from uplinkMeter.IntervalMs, with 0 meaning no cap.
    /// With AggregateUplinkCap off the meter is reset and 0 returned. Every viewer counts toward
    /// total, measured viewers have a measurement, and losing ones lost within 3000ms. Example:
    /// target 1500kbps, 4 viewers and a 1000kbps budget give sentKbps = 7000.
    /// </summary>
    private int UpdateUploadCap(int viewerCount, int requestedKbps, out bool changed)
    {
        changed = false;
        if (!TuningDefaults.AggregateUplinkCap)
        {
            lock (uplinkMeter)
            {
                uplinkMeter.Reset();
            }
            return 0;
        }

        long now = Environment.TickCount64;
        int measured = 0;
        int losing = 0;
        int total = 0;
        foreach (WebRtcSession viewer in viewers.Values)
        {
            total++;
            if (viewer.GetMetrics().HasMeasurement())
            {
                measured++;
                long lossTick = Interlocked.Read(ref viewer.PendingBytes);
                if (lossTick != 0 && now - lossTick <= 3000)
                {
                    losing++;
                }
            }
        }

        int budgetKbps = TotalViewerBudgetKbps();
        int targetKbps;
        lock (encoderLock)
        {
            targetKbps = ceiling.TargetBitrateKbps;
        }

        int sentKbps = targetKbps * viewerCount + budgetKbps;
        int askedKbps = requestedKbps * viewerCount + budgetKbps;
        int before;
        int after;
        lock (uplinkMeter)
        {
            before = uplinkMeter.IntervalMs;
            changed = uplinkMeter.TryAdjust(now, measured, losing, sentKbps, total, askedKbps);
            after = uplinkMeter.IntervalMs;
        }

        if (changed)
        {
            string note;
            // An after of 0 means the cap was released; otherwise a rise from a nonzero cap is
            // reported as raised and anything else as set or lowered.
            if (after != 0)
            {
                if (after >= before && before != 0)
                {
                    note = $"host upload cap raised {before} to {after}kbps - no shared loss for 10s (3.5.34 C1)";
                }
                else
                {
                    note = $"host upload cap {(before == 0 ? "set" : "lowered")} to {after}kbps - all {measured} measured viewers lost packets at once while {sentKbps}kbps was sent (3.5.34 C1)";
                }
            }
            else
            {
                note = $"host upload cap released - {before}kbps would no longer limit what {total} viewer(s) ask for ({askedKbps}kbps) (3.5.34 C1)";
            }
            diagnostics.Note(note);
        }
        return after;
    }

    private static bool TemporalShedActive =>
        BandwidthRules.ShouldHold(TuningDefaults.CeilingCountsShed, TuningDefaults.TemporalLayers, TuningDefaults.LaneGentleTiers);

    /// <summary>
    /// named and linkKbps are parallel, indexed together. The slowest positive link rate sets
    /// whether layering applies, and links at 0 are ignored. Each viewer's shed state then flips
    /// only after the dwell or settle time since its last flip.
    /// </summary>
    private void UpdateTemporalShed(KeyValuePair<string, WebRtcSession>[] named, int[] linkKbps, int streamKbps)
    {
        int slowestKbps = 0;
        foreach (int kbps in linkKbps)
        {
            if (kbps > 0)
            {
                if (slowestKbps == 0 || kbps < slowestKbps)
                {
                    slowestKbps = kbps;
                }
            }
        }

        // Layering needs encoder speed of at least 2, at least two temporal layers, and a known
        // slowest link below the stream rate.
        bool layered = ceiling.Speed >= 2 && TuningDefaults.TemporalLayers >= 2 && slowestKbps > 0 && streamKbps > slowestKbps;
        for (int i = 0; i < named.Length; i++)
        {
            string viewerId = named[i].Key;
            WebRtcSession viewer = named[i].Value;
            bool shed = BandwidthRules.IsBelowTarget(viewer.IsEnabled, linkKbps[i], streamKbps, layered);
            // IsEnabled holds the viewer's current shed state; nothing is done when the rule gives
            // the same answer.
            if (shed == viewer.IsEnabled)
            {
                continue;
            }

            long now = Environment.TickCount64;
            // A Cursor of 0 means the state never flipped, so the viewer counts as settled.
            long sinceChange = viewer.Cursor == 0 ? long.MaxValue : now - viewer.Cursor;
            // With both options on, a flip needs 1000ms since the last one; otherwise
            // BandwidthRules.IsSettled decides from layering and elapsed time.
            bool tooSoon = TuningDefaults.CeilingCountsShed && TuningDefaults.MotionExitDwell
                ? sinceChange < 1000
                : !BandwidthRules.IsSettled(layered, sinceChange);
            if (tooSoon)
            {
                continue;
            }

            // Cursor is stamped on every flip, so the next flip waits from now.
            viewer.Cursor = now;
            viewer.IsEnabled = shed;
            logger.LogInformation(shed
                ? "Viewer {ViewerId} is sent the base temporal layer only: its link carries {Cap} kbps and the stream runs at {Target} kbps for the others (B61, 3.5.26)"
                : "Viewer {ViewerId} gets the full stream again ({Cap} kbps against {Target} kbps) (B61, 3.5.26)",
                viewerId, linkKbps[i], streamKbps);
            diagnostics.Note(shed
                ? $"speed shed: viewer {viewerId} base layer only ({linkKbps[i]}kbps link, stream {streamKbps}kbps)"
                : $"speed shed ended: viewer {viewerId} ({linkKbps[i]}kbps link, stream {streamKbps}kbps)");
        }
    }

    /// <summary>
    /// Nothing is posted without a stats snapshot or with no viewers. One DTO is built and posted
    /// to every viewer that is not cancelled. InkChroma is -1 and InkPct 0 when the ceiling has no
    /// preferred range.
    /// </summary>
    private void PostEncoderQuality(long now, int keyFrameBudgetBytes, int targetKbps)
    {
        if (!feedbackTracker.TryGetSnapshot(now, out var snapshot))
        {
            return;
        }
        if (viewers.IsEmpty)
        {
            return;
        }

        (double, double)? ink = ceiling.PreferredRange;
        (int, int)? cpu = cpuSampler.Read(now);
        var quality = new EncoderQualityDto
        {
            WindowMs = snapshot.WindowMs,
            Frames = snapshot.Frames,
            KeyFrames = snapshot.KeyFrames,
            InterFrameBytes = snapshot.InterFrameBytes,
            KeyFrameBytes = snapshot.KeyFrameBytes,
            QMean = snapshot.QMean,
            QMin = snapshot.QMin,
            QMax = snapshot.QMax,
            AtCeiling = snapshot.AtCeiling,
            QCeiling = Vp8Encoder.QuantizerRange.Item2,
            EncodeWidth = encodedWidth,
            EncodeHeight = encodedHeight,
            KeyFrameBudgetBytes = keyFrameBudgetBytes,
            TargetKbps = targetKbps,
            InkChroma = ink.HasValue ? ink.Value.Item1 : -1d,
            InkPct = ink.HasValue ? ink.Value.Item2 : 0d,
            HostThrottleFlags = hostThrottleFlags,
            HostThrottleFpsCap = hostThrottleFpsCap,
            HostMaxFps = hostMaxFps,
            HostCpuPercent = cpu?.Item1,
            HostAppCpuPercent = cpu?.Item2,
        };

        foreach (KeyValuePair<string, WebRtcSession> entry in viewers)
        {
            if (entry.Value.IsCancelled)
            {
                continue;
            }
            entry.Value.ControlChannel?.Post(ControlMessageKind.EncoderQuality, quality);
        }
    }

    /// <summary>
    /// Posts a lane's own stats, size, budget and rate to the members the caller passes. InkChroma
    /// -1 and InkPct 0 mark no value for lanes. A failing post is logged at Trace level and the
    /// loop moves on to the next member.
    /// </summary>
    private void PostLaneQuality(IsolationLaneEncoder lane, long now, WebRtcSession[] members)
    {
        if (!lane.SendStats().TryGetSnapshot(now, out var snapshot))
        {
            return;
        }

        (int, int)? cpu = cpuSampler.Read(now);
        var quality = new EncoderQualityDto
        {
            WindowMs = snapshot.WindowMs,
            Frames = snapshot.Frames,
            KeyFrames = snapshot.KeyFrames,
            InterFrameBytes = snapshot.InterFrameBytes,
            KeyFrameBytes = snapshot.KeyFrameBytes,
            QMean = snapshot.QMean,
            QMin = snapshot.QMin,
            QMax = snapshot.QMax,
            AtCeiling = snapshot.AtCeiling,
            QCeiling = lane.QualityTarget(),
            EncodeWidth = lane.LaneWidth(),
            EncodeHeight = lane.LaneHeight(),
            KeyFrameBudgetBytes = lane.AppliedBudgetBytes(),
            TargetKbps = lane.LaneKbps(),
            InkChroma = -1d,
            InkPct = 0d,
            HostThrottleFlags = hostThrottleFlags,
            HostThrottleFpsCap = hostThrottleFpsCap,
            HostMaxFps = hostMaxFps,
            HostCpuPercent = cpu?.Item1,
            HostAppCpuPercent = cpu?.Item2,
        };

        foreach (WebRtcSession member in members)
        {
            ControlChannel channel = member.ControlChannel;
            if (channel == null)
            {
                continue;
            }
            try
            {
                channel.Post(ControlMessageKind.EncoderQuality, quality);
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "Lane quality stats post failed");
            }
        }
    }

    /// <summary>
    /// Limited means the effective rate is below the request. Assumed means the basis note still
    /// equals the Value0 description set by ResetHostUpload. Viewer count, busy flag and upload
    /// rate are filled in only for a limit caused by the shared upload.
    /// </summary>
    private void PostEncoderRate(int requestedKbps, int effectiveKbps, bool shared = false)
    {
        bool limited = effectiveKbps < requestedKbps;
        bool assumed = uploadBasisNote == DescribeRateSource(StreamState.Value0);
        bool sharedLimit = limited && shared;
        var rate = new EncoderRateDto
        {
            RequestedKbps = requestedKbps,
            EffectiveKbps = effectiveKbps,
            Limited = limited,
            SharedUploadViewers = sharedLimit ? shareViewerCount : 0,
            HostBusy = sharedLimit && uploadCrowded && !assumed,
            UploadKbps = sharedLimit ? uploadKbps : 0,
            UploadAssumed = sharedLimit && assumed,
        };

        foreach (KeyValuePair<string, WebRtcSession> entry in viewers)
        {
            WebRtcSession viewer = entry.Value;
            if (viewer.IsCancelled)
            {
                continue;
            }
            ControlChannel channel = viewer.ControlChannel;
            if (channel == null)
            {
                continue;
            }
            // IsOffer holds the last limited state sent. A limited rate is posted on every call,
            // but an unlimited one only once, when a viewer leaves the limited state.
            if (viewer.IsOffer != limited || limited)
            {
                viewer.IsOffer = limited;
                channel.Post(ControlMessageKind.EncoderRate, rate);
            }
        }
    }
}
