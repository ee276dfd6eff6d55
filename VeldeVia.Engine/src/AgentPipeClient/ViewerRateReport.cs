namespace AgentPipeClient;

/// <summary>
/// The delay-based rate of one viewer. Each matched send/arrival pair gives a one-way delay; its
/// excess over the lowest delay seen is the queue. When the queue rises faster than the threshold
/// between feedback rounds the rate is cut below what arrived; while it doesn't, the rate grows.
/// </summary>
internal sealed class ViewerRateReport
{
    public const double ThresholdMs = 12.5;
    public const double CutFactor = 0.85;
    public const double GrowthFactor = 1.05;
    public const long BaselineWindowMs = 10000;

    private readonly List<(long SentMs, long ArrivalMs, int Size)> pending = new();
    private readonly Queue<(long ArrivalMs, long DelayMs)> delays = new();
    private double queueMs = double.NaN;
    private double trend;
    private int rateKbps;
    private int previousKbps;
    private int receivedKbps;
    private int hostSentKbps = -1;
    private int cutCount;
    private long lastLimitTick = -1;
    private bool measured;
    private bool fed;

    /// <summary>One packet: sent at sentMs on the host clock, arrived at arrivalMicros on the viewer's.</summary>
    public void RecordArrival(long sentMs, long arrivalMicros, int size)
    {
        pending.Add((sentMs, arrivalMicros / 1000, size));
        fed = true;
    }

    /// <summary>
    /// Folds the arrivals since the last round into the rate; true when the queue rose and the
    /// rate was cut. Recent loss leaves the cut to the loss controller. The pacer is the send
    /// record the arrivals were matched against.
    /// </summary>
    public bool ApplyFeedback(long now, int capKbps, PacketHistory? pacer, bool recentLoss)
    {
        if (pending.Count < 2)
            return false;
        long bytes = 0;
        double queueSum = 0;
        foreach (var (sent, arrival, size) in pending)
        {
            long delay = arrival - sent;
            delays.Enqueue((arrival, delay));
            while (arrival - delays.Peek().ArrivalMs > BaselineWindowMs) delays.Dequeue();
            queueSum += delay - delays.Min(d => d.DelayMs);
            bytes += size;
        }
        long arrivalSpan = pending[^1].ArrivalMs - pending[0].ArrivalMs;
        long sentSpan = pending[^1].SentMs - pending[0].SentMs;
        receivedKbps = arrivalSpan > 0 ? (int)(bytes * 8 / arrivalSpan) : receivedKbps;
        hostSentKbps = sentSpan > 0 ? (int)(bytes * 8 / sentSpan) : -1;
        double queue = queueSum / pending.Count;
        trend = double.IsNaN(queueMs) ? 0 : queue - queueMs;
        queueMs = queue;
        pending.Clear();

        if (trend > ThresholdMs && !recentLoss)
        {
            previousKbps = rateKbps;
            int basis = IsQuiet() || receivedKbps <= 0 ? rateKbps : receivedKbps;
            rateKbps = Math.Max(1, (int)(basis * CutFactor));
            cutCount++;
            lastLimitTick = now;
            measured = true;
            return true;
        }
        if (trend <= 0)
        {
            int grown = rateKbps <= 0 ? receivedKbps : (int)(rateKbps * GrowthFactor) + 1;
            rateKbps = capKbps > 0 ? Math.Min(grown, Math.Max(capKbps, rateKbps)) : grown;
        }
        return false;
    }

    public int RateKbps() => rateKbps;

    public int DelayEstimateKbps() => rateKbps;

    public int PreviousKbps() => previousKbps;

    public int ReceivedKbps() => receivedKbps;

    /// <summary>What the host sent over the last round; -1 when unknown.</summary>
    public int HostSentKbps() => hostSentKbps;

    /// <summary>The host sent under half the rate, so what arrived says little about the link.</summary>
    public bool IsQuiet() => hostSentKbps >= 0 && hostSentKbps < rateKbps / 2;

    public double Trend() => trend;

    public double Threshold() => ThresholdMs;

    public int CutCount() => cutCount;

    /// <summary>The tick of the last cut; -1 when there was none.</summary>
    public long LastLimitTick() => lastLimitTick;

    public bool IsMeasured() => measured;

    public bool HasEstimate() => rateKbps > 0;

    public bool HasDelayEstimate() => measured && rateKbps > 0;

    public bool HasReceivedFeedback() => fed;
}
