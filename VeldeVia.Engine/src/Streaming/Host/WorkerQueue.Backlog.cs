using System.Threading;

namespace Streaming.Host;

/// <summary>
/// What the host's paced send reads of its queue: the backlog behind the item in progress, the
/// age of the oldest waiting item, and the stop handle its waits end on.
/// </summary>
internal sealed partial class WorkerQueue<T>
{
    /// <summary>Items waiting behind one still running (0 while nothing runs).</summary>
    public int LowWater
    {
        get { lock (gate) return busy ? items.Count : 0; }
    }

    /// <summary>The index of the newest waiting item (-1 when none waits).</summary>
    public int HighWater
    {
        get { lock (gate) return items.Count - 1; }
    }

    /// <summary>True while an item runs or waits.</summary>
    public bool WindowSize
    {
        get { lock (gate) return busy || items.Count > 0; }
    }

    /// <summary>How long the oldest waiting item has waited, at most <paramref name="capMs"/>; 0 when none waits.</summary>
    public double GetPendingAgeMs(int capMs)
    {
        lock (gate)
            return items.Count == 0 ? 0d : Math.Min(capMs, Environment.TickCount64 - items.Peek().QueuedAt);
    }

    public WaitHandle GetStopHandle() => stop;
}
