using System.Text;
using Diagnostics;

namespace AgentPipeClient;

/// <summary>
///     Holds arriving sequence-numbered items and releases them in sequence order. Wraps at 65536.
///     This type is not thread-safe; the caller serializes access.
/// </summary>
/// <typeparam name="T">The payload type.</typeparam>
internal sealed class ReorderBuffer<T> {
    public const int DefaultBatchLimit = 200;
    private const int HoldStepMs = 20;
    private const int StaleListOffsetThreshold = 3000;

    private int holdFloor;

    private readonly Dictionary<ushort, HeldRun> runs = new();
    private ushort highestSeq;
    private HeldRun? currentRun;
    private bool currentRunAtHead;

    private bool headReported;
    private int headRunMax;
    private long headHeldFor;

    private readonly Dictionary<ushort, T> held = new();
    private bool started;
    private ushort nextSeq;
    private bool waiting;
    private long waitStart;
    private bool gapPending;

    /// <summary>Current wait bound for a missing item, in milliseconds.</summary>
    public int Window { get; private set; }

    /// <summary>The wait bound the buffer was created with, in milliseconds.</summary>
    public int MaxHoldMs { get; }

    /// <summary>The most items the buffer may hold before it must give up on a missing item.</summary>
    public int Capacity { get; }

    /// <summary>A run of missing sequence numbers was waited on past its hold: the first number and the run length.</summary>
    public event Action<ushort, int>? LossDetected;

    /// <summary>The buffer gave up on missing sequence numbers and moved past them: the count skipped.</summary>
    public event Action<int>? Advanced;

    /// <summary>The stream jumped too far and the buffer started over: the distance jumped. Raised only when resync is enabled.</summary>
    public event Action<int>? GapReset;

    /// <summary>Whether a jump that starts the buffer over marks the next release as preceded by a gap and raises <see cref="GapReset" />.</summary>
    public bool ResyncEnabled { get; set; }

    /// <summary>Times the stream jumped too far and the buffer started over.</summary>
    public long ResetCount { get; private set; }

    /// <summary>
    ///     Adapt the wait bound to a measurement, never below the configured or learned floor and never above the tuned
    ///     ceiling. Returns true when the bound changed.
    /// </summary>
    public bool TryAdjustWindow(double measuredMs) {
        int floor = Math.Max(MaxHoldMs, holdFloor);
        int target = ThresholdMath.ComputeRetryCount(measuredMs, floor, TuningDefaults.MaxReorderHoldMs);
        if (!ThresholdMath.IsSignificantChange(Window, target))
            return false;

        Window = target;
        return true;
    }

    /// <summary>A late arrival: raise the learned floor one step and lift the wait bound to it.</summary>
    private void RaiseFloor() {
        holdFloor = Math.Min(TuningDefaults.MaxReorderHoldMs, Math.Max(holdFloor, MaxHoldMs) + HoldStepMs);

        if (Window >= TuningDefaults.MaxReorderHoldMs)
            return;

        Window = Math.Max(Window, holdFloor);
    }

    /// <summary>Raise the wait bound to <paramref name="windowMs" />, never above the tuned ceiling.</summary>
    public void ExtendWindow(int windowMs) {
        if (windowMs > Window)
            Window = Math.Min(windowMs, TuningDefaults.MaxReorderHoldMs);
    }

    /// <summary>How long the missing run being reported has been held, in milliseconds; -1 when there is none.</summary>
    public long CurrentHeldFor {
        get {
            if (currentRun == null)
                return headReported ? headHeldFor : -1;

            return currentRun.HeldFor;
        }
    }

    /// <summary>Length, in datagrams, of the current missing run.</summary>
    public void RecordRunMax(int length) {
        if (currentRun != null) {
            if (length > currentRun.MaxSeen) currentRun.MaxSeen = length;

            if (!currentRunAtHead) return;
        }

        if (headReported && length > headRunMax) headRunMax = length;
    }

    /// <summary>The wait bound, widened to the largest missing run recorded for the gap.</summary>
    public int EffectiveWindow => currentRun == null || currentRunAtHead ? Math.Max(Window, headRunMax) : Math.Max(Window, currentRun.MaxSeen);

    /// <summary>Missing runs reported after waiting out their hold.</summary>
    public long TimeoutCount { get; private set; }

    /// <summary>Longest hold, in milliseconds, a missing run may be given; raises the tuned cap.</summary>
    public int HoldCeiling { get; set; }

    /// <summary>Items dropped because they arrived after their place was released.</summary>
    public long LateCount { get; private set; }

    /// <summary>Sequence numbers skipped because the wait bound expired or the buffer filled.</summary>
    public long ReleasedCount { get; private set; }

    /// <summary>Items that arrived out of order.</summary>
    public long OutOfOrderCount { get; private set; }

    /// <param name="maxHoldMs">The longest, in milliseconds, a missing item may be waited on</param>
    /// <param name="capacity">The most items the buffer may hold before it must give up on a missing item</param>
    public ReorderBuffer(int maxHoldMs, int capacity = 512) {
        if (maxHoldMs < 0) throw new ArgumentOutOfRangeException(nameof(maxHoldMs));

        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));

        Window = maxHoldMs;
        MaxHoldMs = maxHoldMs;
        Capacity = capacity;
    }

    /// <summary>Offer an item that arrived at <paramref name="nowMs" />, releasing whatever is ready.</summary>
    /// <param name="seq">The item's sequence number</param>
    /// <param name="item">The item</param>
    /// <param name="nowMs">When it arrived</param>
    /// <param name="output">Where to put the items that are ready. Appended to it.</param>
    public void Insert(ushort seq, T item, long nowMs, List<ReleasedItem> output) {
        if (!started) {
            started = true;
            nextSeq = seq;
            highestSeq = seq;
            runs.Clear();
        }
        else {
            // Distance forward from the next expected number, taken mod 65536: with nextSeq 65530
            // and seq 4 it is 10.
            int distance = (ushort) (seq - nextSeq);
            if (distance != 0) {
                // A distance within 3000 of wrapping all the way round means the number is behind
                // nextSeq: that place was already released, so the item is dropped and counted
                // late.
                if (distance > 65536 - StaleListOffsetThreshold) {
                    LateCount++;
                    // Each late arrival raises the learned floor, so the wait bound grows for
                    // later gaps.
                    RaiseFloor();
                    return;
                }

                // A jump of 3000 or more ahead is taken as a restart of the stream: everything
                // held is put out and tracking starts again from seq.
                if (distance >= StaleListOffsetThreshold) {
                    Flush(output);
                    held.Clear();
                    nextSeq = seq;
                    waiting = false;
                    headRunMax = 0;
                    highestSeq = seq;
                    runs.Clear();
                    ResetCount++;
                    if (ResyncEnabled) {
                        gapPending = true;
                        GapReset?.Invoke(distance);
                    }
                }
            }
        }

        // A duplicate of a number still held is ignored, but a release is still tried because time
        // may have moved on.
        if (!held.ContainsKey(seq)) {
            if (seq != nextSeq)
                OutOfOrderCount++;

            held[seq] = item;
            TrackArrival(seq, nowMs);
        }

        Release(nowMs, output);
    }

    /// <summary>Note the runs an arrival opens or fills.</summary>
    private void TrackArrival(ushort seq, long nowMs) {
        // Numbers between the highest seen and this one are now missing; one HeldRun object is
        // shared by the whole run so its state is kept once.
        int ahead = (ushort) (seq - highestSeq);
        if (ahead > 0 && ahead < StaleListOffsetThreshold) {
            int missingCount = ahead - 1;
            // A run longer than Capacity is not tracked, because the buffer will give up on it
            // through the capacity rule anyway.
            if (missingCount > 0 && missingCount <= Capacity && TuningDefaults.NackEveryHole) {
                var run = new HeldRun { ArrivedAt = nowMs };
                for (int i = 1; i <= missingCount; i++) {
                    var missingSeq = (ushort) (highestSeq + i);
                    if (!held.ContainsKey(missingSeq))
                        runs[missingSeq] = run;
                }
            }

            highestSeq = seq;
            return;
        }

        // A filled number in the middle of a run splits it: the numbers after it get a copy of the
        // state, so that each half can be reported on its own later.
        if (!runs.Remove(seq, out HeldRun? filled))
            return;

        var next = (ushort) (seq + 1);
        if (!runs.TryGetValue(next, out HeldRun? shared) || !ReferenceEquals(shared, filled))
            return;

        var split = new HeldRun {
            ArrivedAt = filled.ArrivedAt,
            Released = filled.Released,
            HeldFor = filled.HeldFor,
            MaxSeen = filled.MaxSeen
        };

        // Only the consecutive numbers that still share the filled run are moved to the copy;
        // numbers before the filled one keep the original object.
        for (; runs.TryGetValue(next, out shared) && ReferenceEquals(shared, filled); next++)
            runs[next] = split;
    }

    /// <summary>Report every missing run behind the head gap whose hold has run out.</summary>
    private void ScanHoles(long nowMs, int holdCap) {
        ushort first = NextHeld();
        // Span from the first held item to the highest seen; with 0 or 1 there is no hole between
        // held items to scan.
        int span = (ushort) (highestSeq - first);
        if (span <= 1 || span >= StaleListOffsetThreshold)
            return;

        int runLength = 0;
        ushort runStart = 0;
        for (int i = 1; i <= span; i++) {
            var candidate = (ushort) (first + i);
            if (!held.ContainsKey(candidate)) {
                // runStart is set only at the first missing number of each run.
                if (runLength++ == 0)
                    runStart = candidate;
            }
            else {
                // A run is reported only when a held item closes it, and there is always one
                // because the scan ends at highestSeq, which is held.
                if (runLength > 0)
                    ReportRun(runStart, runLength, nowMs, holdCap);

                runLength = 0;
            }
        }
    }

    /// <summary>Report a missing run once its hold has run out.</summary>
    private void ReportRun(ushort start, int length, long nowMs, int holdCap) {
        if (!runs.TryGetValue(start, out HeldRun? run) || run.Released) return;

        // A hold cap of zero or less, or one at or above the wait bound, reports at once;
        // otherwise the run must have been missing for holdCap ms.
        if (!(holdCap <= 0 || holdCap >= Window || nowMs - run.ArrivedAt >= holdCap))
            return;

        run.Released = true;
        run.MaxSeen = 0;
        run.HeldFor = nowMs - run.ArrivedAt;
        TimeoutCount++;
        // currentRun is set only while the handler runs, so CurrentHeldFor and RecordRunMax called
        // from inside LossDetected refer to this run.
        currentRun = run;
        currentRunAtHead = false;

        try {
            LossDetected?.Invoke(start, length);
        } finally {
            currentRun = null;
        }
    }

    /// <summary>How long a missing run is held before it is reported, in milliseconds.</summary>
    private int CurrentHoldCap() {
        int cap = TuningDefaults.NackReorderGraceMs;
        // HoldCeiling can only raise a positive tuned cap; a cap of zero or less keeps reporting
        // immediate.
        if (cap > 0 && HoldCeiling > cap)
            cap = HoldCeiling;

        return cap;
    }

    /// <summary>Release anything that has waited out its bound without waiting for another item.</summary>
    /// <param name="nowMs">The current time</param>
    /// <param name="output">Where to put the items that are ready. Appended to it.</param>
    public void Drain(long nowMs, List<ReleasedItem> output) {
        Release(nowMs, output);
    }

    /// <summary>Give up on everything held and start again.</summary>
    /// <param name="output">Where to put whatever was still held, in order. Appended to it.</param>
    public void Reset(List<ReleasedItem> output) {
        Flush(output);
        held.Clear();
        started = false;
        waiting = false;
        headReported = false;
        headRunMax = 0;
        runs.Clear();
        gapPending = false;
    }

    /// <summary>Put out what is ready, giving up on the head gap once its wait bound expires or the buffer is full.</summary>
    private void Release(long nowMs, List<ReleasedItem> output) {
        // The gap flag from a resync or a skip is carried to the first item released and then
        // cleared.
        bool precededByGap = gapPending;
        while (true) {
            if (held.TryGetValue(nextSeq, out T? item)) {
                held.Remove(nextSeq);
                output.Add(new ReleasedItem(nextSeq, item!, precededByGap));
                precededByGap = false;
                gapPending = false;
                nextSeq++;
                waiting = false;
                headReported = false;
                headRunMax = 0;
                continue;
            }

            // Nothing is held, so the head gap is not waited on; the next arrival starts the wait.
            if (held.Count == 0) return;

            bool tracking = TuningDefaults.NackEveryHole;
            HeldRun? run = null;
            if (tracking) {
                runs.TryGetValue(nextSeq, out run);
            }

            if (!waiting) {
                waiting = true;
                waitStart = nowMs;

                if (run != null) {
                    // When the head gap was tracked as a run, its wait counts from when it first
                    // went missing, not from when it reached the head.
                    waitStart = Math.Min(nowMs, run.ArrivedAt);
                    headReported = run.Released;
                    headRunMax = run.MaxSeen;
                    headHeldFor = run.HeldFor;
                }
            }

            int holdCap = CurrentHoldCap();
            bool due = holdCap <= 0 || holdCap >= Window || nowMs - waitStart >= holdCap;
            // Non-short-circuit & is used, but both sides are plain bools, so the result is the
            // same as &&.
            if (!headReported & due) {
                headReported = true;
                headRunMax = 0;
                headHeldFor = nowMs - waitStart;

                if (run != null) {
                    run.Released = true;
                    run.MaxSeen = 0;
                    run.HeldFor = headHeldFor;
                }

                // The head run reaches up to the nearest held number: with nextSeq 10 and 13 held,
                // three numbers, 10 to 12, are reported.
                int missing = (ushort) (NextHeld() - nextSeq);
                if (missing > 0) {
                    currentRun = run;
                    currentRunAtHead = true;
                    try {
                        LossDetected?.Invoke(nextSeq, missing);
                    } finally {
                        currentRun = null;
                    }
                }
            }

            // Holes behind the head are checked on every pass so that later runs are reported
            // before the head reaches them.
            if (tracking && runs.Count > 0)
                ScanHoles(nowMs, holdCap);

            // The buffer keeps waiting until the widened bound expires, unless it is full.
            if (nowMs - waitStart < EffectiveWindow && held.Count < Capacity) return;

            ushort resume = NextHeld();
            int skipped = (ushort) (resume - nextSeq);
            ReleasedCount += skipped;

            // Tracking for the skipped numbers is dropped so that stale runs are not reported
            // later.
            for (int i = 0; i < skipped && runs.Count > 0; i++)
                runs.Remove((ushort) (nextSeq + i));

            if (skipped > 0)
                Advanced?.Invoke(skipped);

            nextSeq = resume;
            waiting = false;
            headReported = false;
            headRunMax = 0;
            // The loop then goes on to release the held item that now sits at the head.
            precededByGap = true;
        }
    }

    /// <summary>Put whatever is waiting in the buffer out, in order.</summary>
    private void Flush(List<ReleasedItem> output) {
        if (held.Count == 0) return;

        var keys = new List<ushort>(held.Keys);
        // Sorting is by signed distance from nextSeq, so numbers after a wrap, such as 2 following
        // 65534, stay in stream order.
        keys.Sort(CompareSeq);
        bool precededByGap = false;
        ushort expected = nextSeq;

        foreach (ushort key in keys) {
            // The flag is set for every item released after a missing number, including the first
            // one when it is not nextSeq.
            if (key != expected) precededByGap = true;

            output.Add(new ReleasedItem(key, held[key], precededByGap));
            precededByGap = false;
            expected = (ushort) (key + 1);
        }

        // nextSeq ends one past the last item put out.
        nextSeq = expected;
    }

    /// <summary>The held sequence number reached first going forward from the next expected one.</summary>
    private ushort NextHeld() {
        ushort nearest = 0;
        int nearestDistance = int.MaxValue;

        foreach (ushort key in held.Keys) {
            // Distance is taken mod 65536, so the nearest number forward is found even across a
            // wrap.
            int distance = (ushort) (key - nextSeq);

            if (distance < nearestDistance) {
                nearestDistance = distance;
                nearest = key;
            }
        }

        return nearest;
    }

    /// <summary>Orders two sequence numbers by their signed 16-bit distance from the next expected one.</summary>
    private int CompareSeq(ushort lhs, ushort rhs) {
        return ((short) (lhs - nextSeq)).CompareTo((short) (rhs - nextSeq));
    }

    /// <summary>An item put out by the buffer.</summary>
    public readonly struct ReleasedItem : IEquatable<ReleasedItem> {
        private readonly ushort seq;
        private readonly T payload;
        private readonly bool precededByGap;

        /// <param name="seq">The item's sequence number.</param>
        /// <param name="payload">The item.</param>
        /// <param name="precededByGap">True if sequence numbers before this one were given up on.</param>
        public ReleasedItem(ushort seq, T payload, bool precededByGap) {
            this.seq = seq;
            this.payload = payload;
            this.precededByGap = precededByGap;
        }

        /// <summary>The item's sequence number.</summary>
        public ushort Seq {
            get => seq;
            init => seq = value;
        }

        /// <summary>The item.</summary>
        public T Payload {
            get => payload;
            init => payload = value;
        }

        /// <summary>
        ///     True if one or more sequence numbers before this one were still missing when it was
        ///     released - because the buffer gave up on them. False if it was released in order.
        /// </summary>
        public bool PrecededByGap {
            get => precededByGap;
            init => precededByGap = value;
        }

        public override string ToString() {
            var builder = new StringBuilder();
            builder.Append("Released");
            builder.Append(" { ");
            if (PrintMembers(builder)) builder.Append(' ');

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder) {
            builder.Append("Seq = ");
            builder.Append(Seq.ToString());
            builder.Append(", Payload = ");
            builder.Append((object?) Payload);
            builder.Append(", PrecededByGap = ");
            builder.Append(PrecededByGap.ToString());
            return true;
        }

        public static bool operator !=(ReleasedItem left, ReleasedItem right) => !left.Equals(right);

        public static bool operator ==(ReleasedItem left, ReleasedItem right) => left.Equals(right);

        public override int GetHashCode() {
            // Combines the fields with a fixed multiplier, so equal items always give equal
            // hashes.
            var hash = EqualityComparer<ushort>.Default.GetHashCode(seq) * -1521134295 + EqualityComparer<T>.Default.GetHashCode(payload!);
            return hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(precededByGap);
        }

        public override bool Equals(object? obj) => obj is ReleasedItem other && Equals(other);

        public bool Equals(ReleasedItem other) => EqualityComparer<ushort>.Default.Equals(seq, other.seq)
                                                  && EqualityComparer<T>.Default.Equals(payload, other.payload)
                                                  && EqualityComparer<bool>.Default.Equals(precededByGap, other.precededByGap);

        public void Deconstruct(out ushort sequenceNumber, out T data, out bool gap) {
            sequenceNumber = Seq;
            data = Payload;
            gap = PrecededByGap;
        }
    }

    /// <summary>State of a run of missing sequence numbers, shared by every number in the run.</summary>
    private sealed class HeldRun {
        public long ArrivedAt; // when the run was first seen missing
        public bool Released; // the run has been reported
        public long HeldFor; // how long it had been waited on when reported
        public int MaxSeen; // longest run length recorded since it was reported
    }
}
