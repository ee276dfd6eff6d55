namespace VeldeVia.Engine.Services;

/// <summary>
/// Viewer side: round trips measured with latency probes over the control channel. One probe is
/// out at a time, at most one a second, and none while the channel has a send backlog. A probe
/// unanswered for <see cref="ProbeTimeoutMs"/> counts as unanswered and makes room for the next.
/// The smoothed value and its deviation follow TCP's estimator (1/8 and 1/4).
/// </summary>
internal sealed class RoundTripTracker
{
    public const double ProbeIntervalMs = 1000;
    public const double ProbeTimeoutMs = 5000;
    /// <summary>A measurement older than this no longer describes the path.</summary>
    public const double StaleAfterMs = 30000;
    /// <summary>Every this many replies one is reported to the diagnostic log (the first always).</summary>
    public const int ReportEvery = 30;

    private readonly object sync = new();
    private int nextId;
    private int outstandingId = -1;
    private double outstandingSentAt;
    private double lastProbeAt = double.NegativeInfinity;
    private double lastSampleAt = double.NegativeInfinity;
    private double lastRtt;
    private double smoothed;
    private double deviation;
    private double minRtt;
    private double maxRtt;
    private int replies;
    private int unanswered;
    private int reported;

    public bool TryBeginProbe(double nowMs, long queuedSends, out int probeId)
    {
        lock (sync)
        {
            probeId = 0;
            if (queuedSends > 0 || nowMs - lastProbeAt < ProbeIntervalMs)
                return false;
            if (outstandingId >= 0)
            {
                if (nowMs - outstandingSentAt < ProbeTimeoutMs)
                    return false;
                unanswered++;
            }
            probeId = outstandingId = nextId++ & int.MaxValue;
            outstandingSentAt = lastProbeAt = nowMs;
            return true;
        }
    }

    public bool TryCompleteProbe(int probeId, double nowMs)
    {
        lock (sync)
        {
            if (probeId != outstandingId)
                return false;
            outstandingId = -1;
            double rtt = Math.Max(0, nowMs - outstandingSentAt);
            if (replies == 0)
            {
                smoothed = minRtt = maxRtt = rtt;
                deviation = rtt / 2;
            }
            else
            {
                deviation += (Math.Abs(rtt - smoothed) - deviation) / 4;
                smoothed += (rtt - smoothed) / 8;
                minRtt = Math.Min(minRtt, rtt);
                maxRtt = Math.Max(maxRtt, rtt);
            }
            replies++;
            lastRtt = rtt;
            lastSampleAt = nowMs;
            return true;
        }
    }

    /// <summary>True for the reply that should go to the diagnostic log, with its round trip.</summary>
    public bool ShouldReport(out double ms)
    {
        lock (sync)
        {
            ms = lastRtt;
            if (replies == 0 || replies == reported || (reported != 0 && replies - reported < ReportEvery))
                return false;
            reported = replies;
            return true;
        }
    }

    /// <summary>The smoothed round trip, 0 when none was measured or the last one is stale.</summary>
    public double GetSmoothedRtt(double nowMs)
    {
        lock (sync)
            return IsFresh(nowMs) ? smoothed : 0;
    }

    /// <summary>The least a repair may be held for: one round trip (0 when unknown).</summary>
    public double JitterLimit(double nowMs) => GetSmoothedRtt(nowMs);

    /// <summary>The most a repair may be held for: a round trip plus four deviations (0 when unknown).</summary>
    public double BitrateCap(double nowMs)
    {
        lock (sync)
            return IsFresh(nowMs) ? smoothed + 4 * deviation : 0;
    }

    public string Describe(double nowMs)
    {
        lock (sync)
        {
            if (replies == 0)
                return unanswered == 0 ? "round trip not measured yet" : $"round trip not measured ({unanswered} probe(s) unanswered)";
            return $"round trip {smoothed:F1} ms +/- {deviation:F1} (best {minRtt:F1}, worst {maxRtt:F1}, {replies} sample(s), {unanswered} unanswered{(IsFresh(nowMs) ? "" : ", stale")})";
        }
    }

    public double GetMinRtt() { lock (sync) return minRtt; }
    public double GetMaxRtt() { lock (sync) return maxRtt; }
    public int GetReplyCount() { lock (sync) return replies; }
    public int GetUnansweredCount() { lock (sync) return unanswered; }

    /// <summary>Starts over for a new peer.</summary>
    public void Reset()
    {
        lock (sync)
        {
            outstandingId = -1;
            lastProbeAt = lastSampleAt = double.NegativeInfinity;
            lastRtt = smoothed = deviation = minRtt = maxRtt = 0;
            replies = unanswered = reported = 0;
        }
    }

    private bool IsFresh(double nowMs) => replies > 0 && nowMs - lastSampleAt < StaleAfterMs;
}
