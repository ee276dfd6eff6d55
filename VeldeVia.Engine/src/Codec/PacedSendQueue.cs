using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Codec;

/// <summary>
/// Per-viewer queue of encoded frames and repair packets, paced against the
/// current window size. Frames are dropped and a keyframe reset is requested
/// when the projected delay grows too large.
/// </summary>
internal sealed class PacedSendQueue
{
    /// <summary>
    /// Pacing and lag limits used below. Delays are compared in milliseconds against queued bits
    /// divided by the window size.
    /// </summary>
    public const double OverheadFactor = 1.25;
    public const double PacingMarginMs = 5d;
    public const double ThrottleLagMs = 70d;
    public const double CriticalLagMs = 500d;
    public const long CheckIntervalMs = 1000L;
    public const int MinWindow = 200;
    public const int ZeroBudget = 0;
    public const int MaxRepairQueue = 256;

    private readonly object _lock = new object();
    private readonly LinkedList<QueuedItem> _items = new LinkedList<QueuedItem>();
    private readonly Queue<RepairPacket> _repairs = new Queue<RepairPacket>();
    /// <summary>
    /// Optional owner kept only so callers can read it back; this class never calls into it.
    /// </summary>
    private readonly WebRtcSession? _source;

    private long _queuedBytes;
    private double _nextSendMs;
    private int _currentSession;
    /// <summary>
    /// Starts true, so the first frame accepted must be a keyframe.
    /// </summary>
    private bool _needsReset = true;
    /// <summary>
    /// Far in the past so the very first reset request passes the CheckIntervalMs rate limit.
    /// Dividing by 4 keeps the subtraction in TryRequestReset from overflowing.
    /// </summary>
    private long _lastResetTicks = long.MinValue / 4;
    private bool _disposed;
    private int _windowSize = MinWindow;
    private int _epoch = -1;

    private int _completedFrames;
    private int _throttledFrames;
    private int _skippedFrames;
    private int _overloads;
    private int _abandonedFrames;
    private int _repairsSent;
    private int _repairsFailed;
    private int _windowReductions;
    private double _peakDelayMs;
    private double _peakFrontWaitMs;
    private long _sentBytes;

    public PacedSendQueue(WebRtcSession? source = null)
    {
        _source = source;
    }

    public WebRtcSession? Source => _source;

    public int WindowSize
    {
        get
        {
            lock (_lock)
            {
                return _windowSize;
            }
        }
        set
        {
            lock (_lock)
            {
                // The window is clamped to at least MinWindow, so pacing divisions never see zero
                // or a tiny window.
                _windowSize = Math.Max(MinWindow, value);
            }
        }
    }

    public int LowWater { get; set; }

    public int HighWater { get; set; }

    public int Epoch
    {
        get => Volatile.Read(ref _epoch);
        set => Volatile.Write(ref _epoch, value);
    }

    public bool IsIdle()
    {
        lock (_lock)
        {
            return _items.Count == 0 && _repairs.Count == 0;
        }
    }

    public bool IsDisposed()
    {
        lock (_lock)
        {
            return _disposed;
        }
    }

    public bool NeedsReset()
    {
        lock (_lock)
        {
            return _needsReset;
        }
    }

    public int CurrentSession
    {
        get
        {
            lock (_lock)
            {
                return _currentSession;
            }
        }
    }

    public double ProjectedDelay(double nowMs)
    {
        lock (_lock)
        {
            return ProjectedDelayLocked(nowMs);
        }
    }

    /// <summary>
    /// Queued bits drained at the window rate, plus any pacing debt still ahead. Example: 10,000
    /// queued bytes with a window of 800 gives 100, plus 20 if the next send is 20 ms away, for 120
    /// in total.
    /// </summary>
    private double ProjectedDelayLocked(double nowMs)
    {
        return _queuedBytes * 8d / Math.Max(1, _windowSize) + Math.Max(0d, _nextSendMs - nowMs);
    }

    /// <summary>
    /// Pacing falls back to the low-water window only when both watermarks are set, low water is
    /// below the current window, and the projected delay is above high water. Each fallback is
    /// counted for TakeRebuildCount.
    /// </summary>
    private int EffectiveWindow(double nowMs)
    {
        int highWater = HighWater;
        int lowWater = LowWater;
        if (highWater <= 0 || lowWater <= 0 || lowWater >= _windowSize || ProjectedDelayLocked(nowMs) <= highWater)
            return _windowSize;

        _windowReductions++;
        return Math.Max(MinWindow, lowWater);
    }

    public EnqueueResult TryEnqueue(EncodedFrame frame, double nowMs, long nowTicks, bool active, out bool requestReset)
    {
        requestReset = false;
        lock (_lock)
        {
            if (_disposed)
                return EnqueueResult.Closed;

            // An inactive viewer drops everything not yet started and must restart from a keyframe
            // once it is active again.
            if (!active)
            {
                DropPending(false);
                _needsReset = true;
                return EnqueueResult.Idle;
            }

            // A new session id, or a pending reset, can only be entered on a keyframe. Delta
            // frames are skipped until one arrives, because they cannot be decoded without it.
            if (frame.Flags != _currentSession || _needsReset)
            {
                if (!frame.IsKeyFrame)
                {
                    _skippedFrames++;
                    requestReset = TryRequestReset(nowTicks);
                    // Deferred means a reset is outstanding. Waiting means only the session
                    // changed and a keyframe is expected.
                    return _needsReset ? EnqueueResult.Deferred : EnqueueResult.Waiting;
                }

                DropPending(false);
                _currentSession = frame.Flags;
                _needsReset = false;
                Append(frame, nowMs);
                return EnqueueResult.Queued;
            }

            double delay = ProjectedDelayLocked(nowMs);
            if (delay > _peakDelayMs)
                _peakDelayMs = delay;

            // A keyframe supersedes every unstarted frame, so those frames are dropped instead of
            // being sent late.
            if (frame.IsKeyFrame)
            {
                DropPending(false);
                Append(frame, nowMs);
                return EnqueueResult.Queued;
            }

            // Scans from the front through frames already in progress. A keyframe found there
            // means recovery is under way, so the overload path below is not triggered.
            bool keyFrameInFlight = false;
            foreach (QueuedItem item in _items)
            {
                if (item.Frame.IsKeyFrame)
                {
                    keyFrameInFlight = true;
                    break;
                }
                if (!item.isDone)
                    break;
            }

            // Past the critical lag the backlog is discarded and a keyframe reset is forced. Reset
            // requests are rate-limited to one per CheckIntervalMs.
            if (delay > CriticalLagMs && !keyFrameInFlight)
            {
                DropPending(false);
                _needsReset = true;
                _overloads++;
                _skippedFrames++;
                requestReset = TryRequestReset(nowTicks);
                return EnqueueResult.Overloaded;
            }

            // Past the throttle lag, unstarted end frames are shed first. An incoming end frame is
            // itself dropped, while other frames are still queued.
            if (delay > ThrottleLagMs && (frame.IsEnd || HasPendingEnd()))
            {
                DropPending(true);
                if (frame.IsEnd)
                {
                    _throttledFrames++;
                    return EnqueueResult.Throttled;
                }
            }

            Append(frame, nowMs);
            return EnqueueResult.Queued;
        }
    }

    private void Append(EncodedFrame frame, double nowMs)
    {
        _items.AddLast(new QueuedItem { Frame = frame });
        _queuedBytes += frame.TotalBytes;
        // The queue holds a reference for as long as the frame is listed. DropPending,
        // TakeNextChunk callers and Shutdown release it.
        frame.AddRef();
    }

    private bool HasPendingEnd()
    {
        foreach (QueuedItem item in _items)
        {
            if (!item.isDone && item.Frame.IsEnd)
                return true;
        }
        return false;
    }

    private void DropPending(bool endOnly)
    {
        LinkedListNode<QueuedItem>? node = _items.First;
        while (node != null)
        {
            LinkedListNode<QueuedItem>? next = node.Next;
            QueuedItem item = node.Value;
            // Frames already in progress are kept so a partially sent frame is never cut off
            // mid-stream.
            if (!item.isDone && (!endOnly || item.Frame.IsEnd))
            {
                _items.Remove(node);
                _queuedBytes -= item.Frame.TotalBytes;
                if (endOnly)
                    _throttledFrames++;
                else
                    _skippedFrames++;
                item.Frame.Release();
            }
            node = next;
        }
    }

    public int EnqueueRepairs(IReadOnlyList<RepairPacket> packets)
    {
        lock (_lock)
        {
            if (_disposed)
                return 0;

            int added = 0;
            foreach (RepairPacket packet in packets)
            {
                // Repairs beyond MaxRepairQueue are silently not added. The return value tells the
                // caller how many were accepted.
                if (_repairs.Count >= MaxRepairQueue)
                    break;
                _repairs.Enqueue(packet);
                _queuedBytes += packet.Payload.Length;
                added++;
            }
            return added;
        }
    }

    public bool TryDequeueRepair(double nowMs, out RepairPacket packet)
    {
        lock (_lock)
        {
            if (!_repairs.TryDequeue(out packet))
                return false;

            int length = packet.Payload.Length;
            int window = EffectiveWindow(nowMs);
            _queuedBytes -= length;
            _sentBytes += length;
            // Never paces from further back than the pacing margin, so idle time cannot bank up a
            // burst. Example: a 1,000-byte packet on a 400 window pushes the next send 20 ms
            // later.
            _nextSendMs = Math.Max(_nextSendMs, nowMs - PacingMarginMs) + length * 8d / Math.Max(1, window);
            return true;
        }
    }

    public void RecordOutcome(bool success)
    {
        lock (_lock)
        {
            if (success)
            {
                _repairsSent++;
                return;
            }
            _repairsFailed++;
        }
    }

    public (int Sent, int Failed) TakeAckCounts()
    {
        lock (_lock)
        {
            (int, int) counts = (_repairsSent, _repairsFailed);
            _repairsSent = _repairsFailed = 0;
            return counts;
        }
    }

    public int TakeRebuildCount()
    {
        lock (_lock)
        {
            int count = _windowReductions;
            _windowReductions = 0;
            return count;
        }
    }

    private bool TryRequestReset(long nowTicks)
    {
        // At most one reset request per CheckIntervalMs of ticks. Requests made inside that
        // interval return false.
        if (nowTicks - _lastResetTicks < CheckIntervalMs)
            return false;
        _lastResetTicks = nowTicks;
        return true;
    }

    public PeekResult Peek(double nowMs, long nowTicks, out double readyAtMs)
    {
        lock (_lock)
        {
            readyAtMs = 0d;
            // Repairs always take precedence over frames but still obey pacing.
            if (_repairs.Count > 0)
            {
                if (nowMs + PacingMarginMs < _nextSendMs)
                {
                    readyAtMs = _nextSendMs - PacingMarginMs;
                    return PeekResult.Delayed;
                }
                return PeekResult.RepairPending;
            }

            LinkedListNode<QueuedItem>? first = _items.First;
            if (first == null)
                return PeekResult.None;

            QueuedItem item = first.Value;
            // An unstarted keyframe at the front is reported Ready without pacing, so the pump can
            // decide whether to admit it. Its first attempt time is stamped once, for age
            // tracking.
            if (!item.isDone && item.Frame.IsKeyFrame)
            {
                if (item.firstAttemptTicks == 0L)
                    item.firstAttemptTicks = nowTicks;
                return PeekResult.Ready;
            }

            if (nowMs + PacingMarginMs < _nextSendMs)
            {
                readyAtMs = _nextSendMs - PacingMarginMs;
                return PeekResult.Delayed;
            }
            // Blocked means the front frame can send a chunk now.
            return PeekResult.Blocked;
        }
    }

    public long GetPendingAgeMs(long nowTicks)
    {
        lock (_lock)
        {
            QueuedItem? item = _items.First?.Value;
            // Age is nonzero only for an unstarted keyframe at the front that has already been
            // peeked.
            return item == null || item.isDone || !item.Frame.IsKeyFrame || item.firstAttemptTicks == 0L
                ? 0L
                : nowTicks - item.firstAttemptTicks;
        }
    }

    public bool IsFrontCompleted()
    {
        lock (_lock)
        {
            QueuedItem? item = _items.First?.Value;
            return item != null && item.isDone && item.Frame.IsKeyFrame;
        }
    }

    public void MarkFrontSent(long nowTicks)
    {
        lock (_lock)
        {
            QueuedItem? item = _items.First?.Value;
            if (item == null || item.isDone)
                return;

            item.isDone = true;
            item.sentAtTicks = nowTicks;
            if (item.firstAttemptTicks != 0L)
            {
                double waited = nowTicks - item.firstAttemptTicks;
                if (waited > _peakFrontWaitMs)
                    _peakFrontWaitMs = waited;
            }
        }
    }

    public bool TakeNextChunk(double nowMs, long nowTicks, [MaybeNullWhen(false)] out EncodedFrame frame, out int index, out bool completed)
    {
        lock (_lock)
        {
            frame = null;
            index = -1;
            completed = false;

            QueuedItem? item = _items.First?.Value;
            if (item == null)
                return false;

            if (!item.isDone)
            {
                item.isDone = true;
                item.sentAtTicks = nowTicks;
            }

            frame = item.Frame;
            // Each call sends exactly one packet and advances the cursor. The frame leaves the
            // list after its last packet, with completed set to true.
            index = item.nextChunk++;
            int length = frame.Packets[index].Item1.Length;
            int window = EffectiveWindow(nowMs);
            _queuedBytes -= length;
            _sentBytes += length;
            _nextSendMs = Math.Max(_nextSendMs, nowMs - PacingMarginMs) + length * 8d / Math.Max(1, window);

            if (item.nextChunk >= frame.Packets.Count)
            {
                _items.RemoveFirst();
                _completedFrames++;
                completed = true;
            }
            return true;
        }
    }

    public bool AbandonFrame(EncodedFrame frame, long nowTicks, bool requestReset)
    {
        lock (_lock)
        {
            LinkedListNode<QueuedItem>? first = _items.First;
            // Only the front frame's unsent packets are still counted in the queued bytes, so only
            // those are subtracted.
            if (first != null && ReferenceEquals(first.Value.Frame, frame))
            {
                for (int i = first.Value.nextChunk; i < frame.Packets.Count; i++)
                    _queuedBytes -= frame.Packets[i].Item1.Length;
                _items.RemoveFirst();
                frame.Release();
            }

            _abandonedFrames++;
            DropPending(false);
            _needsReset = true;
            // The reset is requested only if the caller asks for it and the rate limit allows it.
            return requestReset && TryRequestReset(nowTicks);
        }
    }

    public void Shutdown()
    {
        lock (_lock)
        {
            // After shutdown, enqueue calls return Closed or 0, and the pump removes this queue.
            _disposed = true;
            foreach (QueuedItem item in _items)
                item.Frame.Release();
            _items.Clear();
            _repairs.Clear();
            _queuedBytes = 0L;
        }
    }

    public (int Completed, int Throttled, int Skipped, int Overloads, int Abandoned, double PeakDelayMs, double PeakFrontWaitMs) TakeStats()
    {
        lock (_lock)
        {
            (int, int, int, int, int, double, double) stats = (_completedFrames, _throttledFrames, _skippedFrames, _overloads, _abandonedFrames, _peakDelayMs, _peakFrontWaitMs);
            _completedFrames = _throttledFrames = _skippedFrames = _overloads = _abandonedFrames = 0;
            _peakDelayMs = _peakFrontWaitMs = 0d;
            return stats;
        }
    }

    public long TakeRepairBytes()
    {
        lock (_lock)
        {
            long bytes = _sentBytes;
            _sentBytes = 0L;
            return bytes;
        }
    }

    public readonly record struct RepairPacket(ushort Seq, byte[] Payload, uint Timestamp, int MarkerBit);

    private sealed class QueuedItem
    {
        public required EncodedFrame Frame;
        public int nextChunk;
        public bool isDone;
        public long sentAtTicks;
        public long firstAttemptTicks;
    }

    public enum EnqueueResult
    {
        Queued = 0,
        Throttled = 1,
        Deferred = 2,
        Waiting = 3,
        Overloaded = 4,
        Idle = 5,
        Closed = 6,
    }

    public enum PeekResult
    {
        None = 0,
        Delayed = 1,
        Ready = 2,
        Blocked = 3,
        RepairPending = 4,
    }
}
