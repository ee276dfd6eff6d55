using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using VeldeVia.Shared.Helpers;

namespace Codec;

/// <summary>
/// Single background thread that drains all registered <see cref="PacedSendQueue"/>s,
/// sending repair packets and frame chunks as their pacing allows.
/// </summary>
internal sealed class SendPump : IDisposable
{
    /// <summary>
    /// Upper bound on one pacing sleep, so new work and stop requests are noticed within this many
    /// milliseconds.
    /// </summary>
    public const int MaxWaitMs = 20;

    private readonly SendCallback _send;
    private readonly Action<PacedSendQueue, EncodedFrame> _onAbandoned;
    private readonly Action<Exception> _onError;
    private readonly object _lock = new object();
    private readonly List<PacedSendQueue> _queues = new List<PacedSendQueue>();
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);
    private readonly ManualResetEvent _stop = new ManualResetEvent(false);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Thread? _thread;
    private double _peakDelayMs;
    private int _deferredCount;

    public SendPump(SendCallback send, Action<PacedSendQueue, EncodedFrame> onAbandoned, Action<Exception> onError)
    {
        _send = send;
        _onAbandoned = onAbandoned;
        _onError = onError;
    }

    public double ElapsedMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Defaults to always allowing sends. Its result is sampled once per pump pass and fed into the
    /// probe decision.
    /// </summary>
    public Func<bool> CanSend { get; set; } = static () => true;

    /// <summary>
    /// Repair packets are sent only through this hook. When it is unset, every repair counts as
    /// failed.
    /// </summary>
    public Func<PacedSendQueue, PacedSendQueue.RepairPacket, bool>? Filter { get; set; }

    public double TakePeakDelay()
    {
        return Interlocked.Exchange(ref _peakDelayMs, 0d);
    }

    public int TakeDeferredCount()
    {
        return Interlocked.Exchange(ref _deferredCount, 0);
    }

    public bool Schedule(PacedSendQueue queue)
    {
        // Once stopped, no queue is accepted and no thread is started again.
        if (_stop.WaitOne(0))
            return false;

        lock (_lock)
        {
            if (!_queues.Contains(queue))
                _queues.Add(queue);

            if (_thread == null)
            {
                try
                {
                    _thread = new Thread(Run)
                    {
                        IsBackground = true,
                        Name = "VeldeVia viewer send",
                        Priority = ThreadPriority.AboveNormal,
                    };
                    _thread.Start();
                }
                catch
                {
                    // If the thread cannot start, the reference is cleared so a later Schedule
                    // call can try again. The queue stays registered.
                    _thread = null;
                    return false;
                }
            }
        }

        // Wakes the pump even when it is idle-blocked, so new work is seen immediately.
        _wake.Set();
        return true;
    }

    private void Run()
    {
        using PrecisionWaiter waiter = new PrecisionWaiter();
        List<PacedSendQueue> snapshot = new List<PacedSendQueue>();
        HashSet<PacedSendQueue> deferred = new HashSet<PacedSendQueue>();

        while (!_stop.WaitOne(0))
        {
            snapshot.Clear();
            lock (_lock)
            {
                // Disposed queues are pruned under the lock. Iteration then works on a copy, so
                // Schedule never blocks on sends.
                _queues.RemoveAll(q => q.IsDisposed());
                snapshot.AddRange(_queues);
            }

            double wakeAtMs = double.MaxValue;
            bool busy = false;
            try
            {
                long nowTicks = Environment.TickCount64;
                long lowWaterTotal = 0L;
                long inFlightWindow = 0L;
                int inFlightCount = 0;
                // Totals are gathered before sending: the sum of low waters and the windows of
                // queues whose front keyframe is already in flight. They feed the probe admission
                // check.
                foreach (PacedSendQueue queue in snapshot)
                {
                    lowWaterTotal += Math.Max(0, queue.LowWater);
                    if (queue.IsFrontCompleted())
                    {
                        inFlightCount++;
                        inFlightWindow += queue.WindowSize;
                    }
                }

                bool canSend = CanSend();
                foreach (PacedSendQueue queue in snapshot)
                {
                    // At most 64 steps per queue per pass, so one busy viewer cannot starve the
                    // others.
                    for (int i = 0; i < 64; i++)
                    {
                        double nowMs = ElapsedMs;
                        PacedSendQueue.PeekResult state = queue.Peek(nowMs, nowTicks, out double readyAtMs);
                        if (state == PacedSendQueue.PeekResult.None)
                            break;

                        busy = true;
                        if (state == PacedSendQueue.PeekResult.Delayed)
                        {
                            wakeAtMs = Math.Min(wakeAtMs, readyAtMs);
                            break;
                        }

                        if (state == PacedSendQueue.PeekResult.RepairPending)
                        {
                            if (queue.TryDequeueRepair(nowMs, out PacedSendQueue.RepairPacket repair))
                            {
                                bool sentRepair = false;
                                try
                                {
                                    // A throwing filter is reported, and the packet still counts
                                    // as failed.
                                    sentRepair = Filter?.Invoke(queue, repair) ?? false;
                                }
                                catch (Exception ex)
                                {
                                    ReportError(ex);
                                }
                                queue.RecordOutcome(sentRepair);
                            }
                            continue;
                        }

                        if (state == PacedSendQueue.PeekResult.Ready)
                        {
                            long waitedMs = queue.GetPendingAgeMs(nowTicks);
                            int window = queue.WindowSize;
                            // When admission is refused, the queue is counted as deferred once per
                            // streak and rechecked after about 2 ms.
                            if (!Diagnostics.ProbeRules.ShouldProbe(canSend, inFlightCount, inFlightWindow, window, lowWaterTotal, waitedMs))
                            {
                                if (deferred.Add(queue))
                                    Interlocked.Increment(ref _deferredCount);
                                wakeAtMs = Math.Min(wakeAtMs, nowMs + 2d);
                                break;
                            }

                            deferred.Remove(queue);
                            if (waitedMs > 0L && waitedMs > Volatile.Read(ref _peakDelayMs))
                                Interlocked.Exchange(ref _peakDelayMs, waitedMs);
                            // An admitted keyframe adds its window to the in-flight totals, so
                            // later queues in the same pass see it.
                            queue.MarkFrontSent(nowTicks);
                            inFlightCount++;
                            inFlightWindow += window;
                        }

                        if (!queue.TakeNextChunk(nowMs, nowTicks, out EncodedFrame? frame, out int index, out bool completed))
                            break;

                        long started = Stopwatch.GetTimestamp();
                        bool sent;
                        try
                        {
                            sent = _send(queue, frame, index);
                        }
                        catch (Exception ex)
                        {
                            sent = false;
                            ReportError(ex);
                        }

                        frame.bitrate += Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                        if (sent)
                            frame.queuedTicks += frame.Packets[index].Item1.Length;

                        // A failed send abandons the frame and forces a keyframe reset. The
                        // abandon callback fires only when a reset was actually requested.
                        if (!sent)
                        {
                            if (completed)
                                frame.Release();
                            if (queue.AbandonFrame(frame, nowTicks, true))
                                _onAbandoned(queue, frame);
                            break;
                        }

                        // Completed frames have left the queue, so the queue's reference is
                        // released here.
                        if (completed)
                            frame.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }

            if (!busy)
            {
                // With nothing pending, the pump blocks until a Schedule call or Stop.
                if (WaitHandle.WaitAny(new WaitHandle[] { _stop, _wake }) == 0)
                    return;
                continue;
            }

            // When busy with no pacing deadline, it loops immediately. Sub-millisecond gaps only
            // yield.
            double remainingMs = wakeAtMs == double.MaxValue ? 0d : wakeAtMs - ElapsedMs;
            if (remainingMs >= 1d)
            {
                int waitMs = (int)Math.Min(MaxWaitMs, Math.Floor(remainingMs));
                if (waiter.WaitOrWake(waitMs, _stop, _wake) == PrecisionWaiter.WakeReason.Stopped)
                    return;
                continue;
            }

            if (remainingMs > 0d)
                Thread.Yield();
        }
    }

    /// <summary>
    /// Error callback failures are swallowed so they cannot kill the pump thread.
    /// </summary>
    private void ReportError(Exception ex)
    {
        try
        {
            _onError(ex);
        }
        catch
        {
        }
    }

    public void Stop()
    {
        try
        {
            _stop.Set();
        }
        catch
        {
        }

        Thread? thread;
        lock (_lock)
        {
            thread = _thread;
        }

        try
        {
            // Waits at most one second for the thread. A send that hangs longer is left running in
            // the background.
            thread?.Join(1000);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Stop();
    }

    public delegate bool SendCallback(PacedSendQueue queue, EncodedFrame frame, int packetIndex);
}
