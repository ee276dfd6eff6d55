using System.Diagnostics;
using VeldeVia.Shared.Helpers;

namespace Streaming.Host;

/// <summary>
/// A small bounded queue with its own background thread that hands each item to a handler,
/// together with the thread's precision waiter and the queue's stop handle for paced work.
/// Handler exceptions go to the error callback and the thread carries on.
/// </summary>
internal sealed partial class WorkerQueue<T> : IDisposable
{
    private const int Capacity = 2;

    private readonly Action<T, PrecisionWaiter, WaitHandle> handler;
    private readonly Action<Exception> onError;
    private readonly Queue<(T Item, long QueuedAt)> items = new();
    private readonly object gate = new();
    private readonly ManualResetEvent stop = new(false);
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread thread;
    private bool busy;
    private bool closed;

    public WorkerQueue(string name, Action<T, PrecisionWaiter, WaitHandle> handler, Action<Exception> onError)
    {
        this.handler = handler;
        this.onError = onError;
        thread = new Thread(Run) { Name = name, IsBackground = true };
        thread.Start();
    }

    public bool IsOpen()
    {
        lock (gate) return !closed;
    }

    /// <summary>Queues an item; false when the queue is full or closed.</summary>
    public bool TryEnqueue(T item)
    {
        lock (gate)
        {
            if (closed || items.Count >= Capacity)
                return false;
            items.Enqueue((item, Environment.TickCount64));
        }
        wake.Set();
        return true;
    }

    /// <summary>Drops queued items that have waited longer than <paramref name="maxAgeMs"/>, so a stalled lane starts again from fresh frames.</summary>
    public void Resync(int maxAgeMs)
    {
        long now = Environment.TickCount64;
        lock (gate)
        {
            while (items.Count > 0 && now - items.Peek().QueuedAt > maxAgeMs)
                items.Dequeue();
        }
    }

    /// <summary>Waits until nothing is queued or running, at most <paramref name="timeoutMs"/>; returns the milliseconds waited.</summary>
    public double WaitUntilIdle(int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        lock (gate)
        {
            while ((busy || items.Count > 0) && !closed)
            {
                int left = timeoutMs - (int)watch.ElapsedMilliseconds;
                if (left <= 0 || !Monitor.Wait(gate, left))
                    break;
            }
        }
        return watch.Elapsed.TotalMilliseconds;
    }

    private void Run()
    {
        using var waiter = new PrecisionWaiter();
        while (true)
        {
            T item;
            lock (gate)
            {
                busy = false;
                Monitor.PulseAll(gate);
                if (closed) return;
                if (items.Count > 0)
                {
                    item = items.Dequeue().Item;
                    busy = true;
                }
                else
                {
                    item = default!;
                }
            }

            if (!busy)
            {
                if (WaitHandle.WaitAny(new WaitHandle[] { stop, wake }) == 0)
                    return;
                continue;
            }

            try
            {
                handler(item, waiter, stop);
            }
            catch (Exception ex)
            {
                try { onError(ex); } catch { }
            }
        }
    }

    /// <summary>Stops the thread after the running item; queued items are dropped.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (closed) return;
            closed = true;
            items.Clear();
            Monitor.PulseAll(gate);
        }
        stop.Set();
        if (Thread.CurrentThread != thread)
            thread.Join(2000);
    }
}
