using IceCandidates;

namespace AgentPipeClient;

/// <summary>
/// The host's whole upload rate, shared by every viewer. Loss that several viewers see at once,
/// blocked sends or a host collapse cut it; a rate well above what the viewers received is cut to
/// that; ten seconds without loss let it grow toward a ceiling above the best received rate. A
/// cut remembers the rate that broke, and raises stay under it for a minute.
/// Sources: Value0 assumed, Value1 remembered for this network, Value2 learned this session.
/// </summary>
internal sealed class RateCalculator
{
    public const int MinKbps = 300;
    public const long CleanForGrowthMs = 10000;
    public const long BusyWindowMs = 10000;
    public const double BusyShare = 0.35;
    public const double UseShare = 0.75;
    public const long BreakMemoryMs = 60000;
    public const int MinShareKbps = 500;

    private readonly Queue<(long Tick, int Kbps)> received = new();
    private int currentKbps = TuningDefaults.ReconnectStartKbps;
    private int bestReceivedKbps;
    private int provenKbps;
    private int ceilingKbps;
    private int breakKbps;
    private long lastBreakTick;
    private long lastLossTick;
    private long lastBusyTick;
    private int growthHolds;
    private int blockedCarriedKbps;
    private bool collapsed, heldAtHalf, cutHeldUnused, growthHeldBusy, heldUnderBreak, sendBlocked;
    private bool useReceivedMedian, ceilingFromReceived, halfStepCut, cutNeedsUse, holdGrowthWhenBusy,
        rememberBreak, countBlockedSends, collapseCut, perLinkCut, fastRecovery;
    private StreamState source;

    public void SetUseReceivedMedian(bool value) => useReceivedMedian = value;
    public void SetCeilingFromReceived(bool value) => ceilingFromReceived = value;
    public void SetHalfStepCut(bool value) => halfStepCut = value;
    public void SetCutNeedsUse(bool value) => cutNeedsUse = value;
    public void SetHoldGrowthWhenBusy(bool value) => holdGrowthWhenBusy = value;
    public void SetRememberBreak(bool value) => rememberBreak = value;
    public void SetCountBlockedSends(bool value) => countBlockedSends = value;
    public void SetCollapseCut(bool value) => collapseCut = value;
    /// <summary>Loss counted per link cuts gently: to 0.9 of the rate rather than to what arrived.</summary>
    public void SetPerLinkCut(bool value) => perLinkCut = value;
    /// <summary>Below the proven rate, growth steps a quarter instead of a tenth.</summary>
    public void SetFastRecovery(bool value) => fastRecovery = value;

    /// <summary>A new start: the remembered rate for the network, or the assumed start rate.</summary>
    public void SetStartKbps(int kbps)
    {
        currentKbps = kbps > 0 ? kbps : TuningDefaults.ReconnectStartKbps;
        source = kbps > 0 ? StreamState.Value1 : StreamState.Value0;
        received.Clear();
        bestReceivedKbps = provenKbps = breakKbps = 0;
        lastBreakTick = lastLossTick = 0;
    }

    /// <summary>A remembered rate arriving after the start replaces the assumed one.</summary>
    public void SeedKbps(int kbps)
    {
        if (kbps <= 0) return;
        currentKbps = kbps;
        source = StreamState.Value1;
    }

    public StreamReason Evaluate(long now, int measured, int losing, int lateRepairs, int sentKbps, int receivedKbps,
        bool belowRequest, bool blocked, int blockedSentKbps, double blockedShare, bool collapse)
    {
        collapsed = heldAtHalf = cutHeldUnused = growthHeldBusy = heldUnderBreak = false;
        sendBlocked = blocked;
        blockedCarriedKbps = blocked && countBlockedSends ? blockedSentKbps : 0;
        if (blockedShare >= BusyShare) lastBusyTick = now;
        received.Enqueue((now, receivedKbps));
        while (now - received.Peek().Tick > CleanForGrowthMs) received.Dequeue();
        int basis = useReceivedMedian ? MedianReceivedKbps() : receivedKbps;
        int lossy = losing + lateRepairs;
        if (lossy > 0) lastLossTick = now;
        else if (basis > 0) provenKbps = Math.Max(provenKbps, Math.Min(basis, currentKbps));
        bestReceivedKbps = Math.Max(bestReceivedKbps, basis);
        ceilingKbps = ceilingFromReceived ? (int)(basis * 1.1 / UseShare) : (int)(bestReceivedKbps * 1.25 / UseShare);

        collapsed = collapse && collapseCut && lossy > 0;
        if (blocked || collapsed || IsSharedLoss(measured, lossy))
        {
            if (cutNeedsUse && !blocked && sentKbps < currentKbps * UseShare)
            {
                cutHeldUnused = true;
                return StreamReason.Value0;
            }
            int target = blockedCarriedKbps > 0 ? blockedCarriedKbps
                : perLinkCut || basis <= 0 ? (int)(currentKbps * 0.9) : (int)(basis * 0.9);
            if (halfStepCut && target < currentKbps / 2)
            {
                target = currentKbps / 2;
                heldAtHalf = true;
            }
            if (rememberBreak)
            {
                breakKbps = currentKbps;
                lastBreakTick = now;
            }
            return SetRate(Math.Min(target, currentKbps - 1), StreamReason.Value1);
        }
        if (lossy > 0 && basis > 0 && basis < currentKbps * UseShare)
            return SetRate(basis, StreamReason.Value2);
        if (lossy > 0 || now - lastLossTick < CleanForGrowthMs || !belowRequest || currentKbps >= ceilingKbps)
            return StreamReason.Value0;
        if (holdGrowthWhenBusy && lastBusyTick != 0 && now - lastBusyTick < BusyWindowMs)
        {
            growthHeldBusy = true;
            growthHolds++;
            return StreamReason.Value0;
        }
        double step = fastRecovery && currentKbps < provenKbps ? 1.25 : 1.1;
        int grown = Math.Min(ceilingKbps, (int)(currentKbps * step));
        int hold = BreakHoldKbps(now);
        if (hold > 0 && grown > hold)
        {
            heldUnderBreak = true;
            grown = Math.Max(currentKbps, hold);
        }
        return grown > currentKbps ? SetRate(grown, StreamReason.Value3) : StreamReason.Value0;
    }

    private StreamReason SetRate(int kbps, StreamReason reason)
    {
        int next = Math.Max(MinKbps, kbps);
        if (next == currentKbps) return StreamReason.Value0;
        currentKbps = next;
        source = StreamState.Value2;
        return reason;
    }

    public int CurrentKbps() => currentKbps;
    public StreamState RateSource() => source;
    public int ProvenKbps() => provenKbps;
    public int BestReceivedKbps() => bestReceivedKbps;
    public int CeilingKbps() => ceilingKbps;
    public int BreakKbps() => breakKbps;
    public long LastBreakTick() => lastBreakTick;
    public bool HostCollapsed() => collapsed;
    public bool HeldAtHalf() => heldAtHalf;
    public bool CutHeldUnused() => cutHeldUnused;
    public int BlockedCarriedKbps() => blockedCarriedKbps;
    public bool GrowthHeldBusy() => growthHeldBusy;
    public int GrowthHoldCount() => growthHolds;
    public bool HeldUnderBreak() => heldUnderBreak;
    public bool SendBlocked() => sendBlocked;

    /// <summary>Raises stay under 0.9 of the rate that broke, for a minute after the break.</summary>
    public int BreakHoldKbps(long now) => breakKbps > 0 && now - lastBreakTick < BreakMemoryMs ? (int)(breakKbps * 0.9) : 0;

    /// <summary>The median of the received rates over the last ten seconds.</summary>
    public int MedianReceivedKbps()
    {
        if (received.Count == 0) return 0;
        var sorted = received.Select(r => r.Kbps).OrderBy(k => k).ToArray();
        return sorted[sorted.Length / 2];
    }

    /// <summary>Loss on the host upload: at least half the measured viewers (or links) lose at once.</summary>
    public static bool IsSharedLoss(int measured, int losing) => measured > 0 && losing > 0 && losing * 2 >= measured;

    /// <summary>What each upload viewer gets once the lanes have their part.</summary>
    public static int ShareKbps(int rateKbps, int laneKbps, int uploadViewers, int laneViewers)
        => Math.Max(0, rateKbps - (laneViewers > 0 ? laneKbps : 0)) / Math.Max(1, uploadViewers);

    public static bool IsCrowded(int rateKbps, int laneKbps, int uploadViewers, int laneViewers)
        => uploadViewers + laneViewers > 1 && ShareKbps(rateKbps, laneKbps, uploadViewers, laneViewers) < MinShareKbps;

    public static int FairLaneKbps(int rateKbps, int viewers) => rateKbps / Math.Max(1, viewers);

    /// <summary>A viewer's target within its share of the upload.</summary>
    public static int Limit(int currentKbps, int viewerCount, int targetKbps)
        => currentKbps <= 0 ? targetKbps : Math.Min(targetKbps, currentKbps / Math.Max(1, viewerCount));
}
