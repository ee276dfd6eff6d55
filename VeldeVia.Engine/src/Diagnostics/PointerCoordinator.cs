/*
 * Arbitrates one shared pointer between the local host and any number of keyed remote viewers,
 * with every public member except ActiveTakeBack taking one lock. Viewer events go through
 * ProcessInput, which may hand ownership to that viewer after saving the host's position, and
 * answers Ignore, Block or Warp to a normalized point; each point it plans to warp to is logged in
 * a 16-entry ring. Host readings go through SubmitSample, which drops unchanged readings and
 * echoes of recent injections. Any other real move starts a hold-off and, while a viewer owns the
 * pointer, takes it back and returns the saved host position shifted by that move. Three far-off
 * readings in a row with agreeing offsets record a mismatch, which stops take-backs until Reset.
 */
using System;
using System.Collections.Generic;
using VeldeVia.Shared.Models;

namespace Diagnostics
{
    internal sealed class PointerCoordinator
    {
        public const int DefaultTimeoutMs = 1000;

        public const int HalfSecondMs = 500;

        public const int LongHoldMs = 10000;

        internal const string EmptyKey = "";

        private readonly object _sync = new object();

        /// <summary>
        /// Ordinal comparison, so viewer keys match exactly and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, ViewerState> _viewers = new Dictionary<string, ViewerState>((IEqualityComparer<string>)StringComparer.Ordinal);

        /// <summary>
        /// After each real host move, viewer input is ignored for this many ms.
        /// </summary>
        private readonly long _holdOffMs;

        /// <summary>
        /// A MouseDown cannot borrow from another viewer seen by MouseDown within this many ms.
        /// </summary>
        private readonly long _borrowCooldownMs;

        /// <summary>
        /// Zero makes the host pointer count as fresh forever; otherwise it stays visible only this
        /// long after the last real host move.
        /// </summary>
        private readonly long _coastWindowMs;

        private const int HistorySize = 16;

        /// <summary>
        /// Ring of recent injected points with their times, written at _historyIndex and counted by
        /// _historyCount; IsEcho scans entries up to HistoryWindowMs old.
        /// </summary>
        private readonly (NormPoint Position, long Time)[] _history = new (NormPoint, long)[16];

        private const long HistoryWindowMs = 1000L;

        private int _historyCount;

        private int _historyIndex;

        /// <summary>
        /// Most recent injected point; the reference for echo checks, for HasMovedFromInjected and
        /// for the take-back offset.
        /// </summary>
        private NormPoint? _lastInjected;

        /// <summary>
        /// Key of the owning viewer, or the empty string while the host owns the pointer.
        /// </summary>
        private string _ownerKey = "";

        private NormPoint _hostPosition;

        private bool _hostVisible;

        private bool _hasHostPosition;

        /// <summary>
        /// Host position and visibility captured when ownership first leaves the host; GetSnapshot
        /// shows them while a viewer owns the pointer, and take-back or release restores them.
        /// </summary>
        private NormPoint _savedHostPosition;

        private bool _savedHostVisible;

        private NormPoint? _lastReading;

        /// <summary>
        /// MinValue means no hold-off is active.
        /// </summary>
        private long _holdOffUntilMs = long.MinValue;

        private long _lastHostMoveMs = long.MinValue;

        internal const long ReclaimDelayMs = 200L;

        /// <summary>
        /// Point restored by the last take-back; until _reclaimUntilMs, other host readings are
        /// dropped while the host owns the pointer.
        /// </summary>
        private NormPoint? _reclaimPoint;

        private long _reclaimUntilMs;

        internal const int MismatchThreshold = 3;

        /// <summary>
        /// Per-axis nearness limits for IsNear, replaced by any positive tolerance passed to
        /// SubmitSample.
        /// </summary>
        private double _toleranceX = 0.0016;

        private double _toleranceY = 0.0028;

        private const double ToleranceFactor = 2.5;

        private const double RatioTolerance = 0.01;

        private TakeBack? _lastTakeBack;

        /// <summary>
        /// Count of consecutive far-off readings whose offsets agree, reset by a near reading or by
        /// Reset.
        /// </summary>
        private int _takeBackStreak;

        private Mismatch? _mismatch;

        internal readonly record struct NormPoint(double X, double Y);

        internal enum InputPlanKind
        {
            Ignore,
            Block,
            Warp
        }

        /// <summary>
        /// WarpTo is set only for Warp plans.
        /// </summary>
        internal readonly record struct InputPlan(InputPlanKind Kind, NormPoint? WarpTo = null);

        internal readonly record struct PointerView(string Key, NormPoint Position, bool Visible, PointerState State);

        internal readonly record struct PointerSnapshot(PointerView Host, IReadOnlyList<PointerView> Viewers, string? OwnerKey);

        internal readonly record struct ViewerCounters(int Borrows, int BlockedInputs, int TakenBack);

        /// <summary>
        /// Negative durations are raised to zero.
        /// </summary>
        public PointerCoordinator(long holdOffMs, long borrowCooldownMs, long coastWindowMs = 0L)
        {
            this._holdOffMs = Math.Max(0L, holdOffMs);
            this._borrowCooldownMs = Math.Max(0L, borrowCooldownMs);
            this._coastWindowMs = Math.Max(0L, coastWindowMs);
        }

        public bool IsBeforeHoldOff(long nowMs)
        {
            lock (this._sync)
            {
                return nowMs < this._holdOffUntilMs;
            }
        }

        /// <summary>
        /// Stores the viewer's clamped point on MouseDown and MouseMove before any gating, so
        /// positions update even for disallowed or held-off events; only MouseDown refreshes
        /// lastSeenMs.
        /// </summary>
        public InputPlan ProcessInput(string key, InputEventType type, double x, double y, bool allowed, long nowMs)
        {
            lock (this._sync)
            {
                ViewerState viewer = this.GetViewer(key);
                NormPoint point = new NormPoint(Clamp01(x), Clamp01(y));
                if (type == InputEventType.MouseDown)
                {
                    viewer.Point = point;
                    viewer.hasPosition = true;
                    viewer.lastSeenMs = nowMs;
                }
                else if (type == InputEventType.MouseMove)
                {
                    viewer.Point = point;
                    viewer.hasPosition = true;
                }

                // MouseUp is decided before the allowed check: an allowed one consumes a pending
                // move and warps only if this viewer owns the pointer, hold-off is over and the
                // point left the last injection; without a pending move it is ignored.
                if (type == InputEventType.MouseUp)
                {
                    if (viewer.pendingInputs > 0 && allowed)
                    {
                        viewer.pendingInputs--;
                        if (this._ownerKey == key && nowMs >= this._holdOffUntilMs && this.HasMovedFromInjected(point))
                        {
                            viewer.Point = point;
                            viewer.hasPosition = true;
                            this.RecordInjection(point, nowMs);
                            return new InputPlan(InputPlanKind.Warp, point);
                        }

                        return new InputPlan(InputPlanKind.Block);
                    }

                    return new InputPlan(InputPlanKind.Ignore);
                }

                if (!allowed)
                {
                    return new InputPlan(InputPlanKind.Ignore);
                }

                // During hold-off the viewer is marked blocked until hold-off ends (TakenBack in
                // snapshots) and non-MouseDown events count as misses.
                if (nowMs < this._holdOffUntilMs)
                {
                    viewer.blockedUntilMs = this._holdOffUntilMs;
                    if (type != InputEventType.MouseDown)
                    {
                        viewer.missCount++;
                    }

                    return new InputPlan(InputPlanKind.Ignore);
                }

                switch (type)
                {
                    // A non-owner must win a non-forced borrow; on success the point is logged as
                    // injected, so a later host reading there counts as an echo, and the plan is
                    // Block.
                    case InputEventType.MouseDown:
                        {
                            if (this._ownerKey != key && !this.TryBorrow(key, viewer, nowMs, false))
                            {
                                return new InputPlan(InputPlanKind.Ignore);
                            }

                            this.RecordInjection(viewer.Point, nowMs);
                            return new InputPlan(InputPlanKind.Block);
                        }
                    // Move and wheel force a borrow, which always succeeds, so isOwner only tells
                    // whether ownership just changed; a new owner warps to its stored point, and
                    // an old owner warps only on a move beyond tolerance. Example: last injection
                    // (0.5, 0.5), move to (0.501, 0.501) is within (0.0016, 0.0028), so Block,
                    // while pendingInputs still rises.
                    case InputEventType.MouseMove:
                    case InputEventType.MouseWheel:
                        {
                            bool isOwner = this._ownerKey == key;
                            if (!isOwner)
                            {
                                this.TryBorrow(key, viewer, nowMs, true);
                            }

                            if (type == InputEventType.MouseMove)
                            {
                                viewer.pendingInputs++;
                            }

                            if (viewer.hasPosition && (!isOwner || type == InputEventType.MouseMove && this.HasMovedFromInjected(viewer.Point)))
                            {
                                this.RecordInjection(viewer.Point, nowMs);
                                return new InputPlan(InputPlanKind.Warp, viewer.Point);
                            }

                            return new InputPlan(InputPlanKind.Block);
                        }
                    default:
                        return new InputPlan(InputPlanKind.Block);
                }
            }
        }

        /// <summary>
        /// Only SubmitSample sets this, on each take-back; Reset leaves it in place.
        /// </summary>
        public TakeBack? ActiveTakeBack { get; private set; }

        public Mismatch? ActiveMismatch
        {
            get
            {
                lock (this._sync)
                {
                    return this._mismatch;
                }
            }
        }

        /// <summary>
        /// Clears mismatch tracking, the reclaim point and the last reading, so the next sample
        /// counts as moved; ownership, viewers and injection history are kept.
        /// </summary>
        public void Reset()
        {
            lock (this._sync)
            {
                this._lastTakeBack = null;
                this._mismatch = null;
                this._takeBackStreak = 0;
                this._reclaimPoint = null;
                this._lastReading = null;
            }
        }

        public NormPoint? SubmitSample(double x, double y, double tolerance, long nowMs)
        {
            return this.SubmitSample(x, y, tolerance, tolerance, nowMs);
        }

        /// <summary>
        /// Returns a point to warp the host pointer to only on a take-back, otherwise null.
        /// Tolerances change only when positive, and the very first sample just seeds the host
        /// state.
        /// </summary>
        public NormPoint? SubmitSample(double x, double y, double toleranceX, double toleranceY, long nowMs)
        {
            lock (this._sync)
            {
                if (toleranceX > 0.0)
                {
                    this._toleranceX = toleranceX;
                }

                if (toleranceY > 0.0)
                {
                    this._toleranceY = toleranceY;
                }

                NormPoint point = new NormPoint(x, y);
                // Readings are not clamped; one outside 0..1 marks the host pointer hidden.
                bool inBounds = x >= 0.0 && x <= 1.0 && y >= 0.0 && y <= 1.0;
                if (!this._hasHostPosition)
                {
                    this._hasHostPosition = true;
                    this._hostPosition = point;
                    this._hostVisible = inBounds;
                    this._lastReading = point;
                    return null;
                }

                NormPoint? previous = this._lastReading;
                bool moved = !previous.HasValue || !this.IsNear(previous.GetValueOrDefault(), point);
                this._lastReading = point;
                if (!moved)
                {
                    return null;
                }

                // An echo of an injection is ignored, and one matching the reclaim point ends the
                // reclaim window early.
                if (this.IsEcho(point, nowMs))
                {
                    previous = this._reclaimPoint;
                    if (previous.HasValue && this.IsNear(previous.GetValueOrDefault(), point))
                    {
                        this._reclaimPoint = null;
                    }

                    return null;
                }

                // Within 200 ms of a take-back, non-echo readings are dropped; afterwards the
                // reclaim point is cleared.
                if (this._ownerKey == "" && this._reclaimPoint.HasValue)
                {
                    if (nowMs < this._reclaimUntilMs)
                    {
                        return null;
                    }

                    this._reclaimPoint = null;
                }

                // Once a mismatch is recorded, take-backs are suppressed while a viewer owns the
                // pointer.
                if (this._ownerKey != "" && this._mismatch.HasValue)
                {
                    return null;
                }

                if (this._ownerKey != "")
                {
                    previous = this._lastInjected;
                    if (previous.HasValue && this.DetectMismatch(new TakeBack(point, previous.GetValueOrDefault()), nowMs))
                    {
                        return null;
                    }
                }

                // Both host-owned moves and take-backs start the hold-off and refresh the coast
                // timer.
                this._holdOffUntilMs = nowMs + this._holdOffMs;
                this._lastHostMoveMs = nowMs;
                if (this._ownerKey == "")
                {
                    this._hostPosition = point;
                    this._hostVisible = inBounds;
                    return null;
                }

                ViewerState value;
                if (this._viewers.TryGetValue(this._ownerKey, out value))
                {
                    value.releaseCount++;
                }

                this._ownerKey = "";
                NormPoint anchor = this._lastInjected ?? point;
                this.ActiveTakeBack = new TakeBack(point, this._lastInjected);
                // Applies the host's move relative to the last injection to the saved position.
                // Example: saved (0.2, 0.3), injected (0.6, 0.6), reading (0.65, 0.58) gives a
                // delta of (0.05, -0.02) and restores (0.25, 0.28), clamped to 0..1.
                NormPoint restored = new NormPoint(Clamp01(this._savedHostPosition.X + (point.X - anchor.X)), Clamp01(this._savedHostPosition.Y + (point.Y - anchor.Y)));
                this._hostPosition = restored;
                this._hostVisible = this._savedHostVisible;
                // Logging the restored point as injected and as the last reading makes the warp's
                // own reading register as an echo or no move.
                this.RecordInjection(restored, nowMs);
                this._lastReading = restored;
                this._reclaimPoint = restored;
                this._reclaimUntilMs = nowMs + 200;
                return restored;
            }
        }

        /// <summary>
        /// Caller guarantees Injected has a value. A reading within 2.5 times tolerance of the
        /// injection resets the streak (X limit 0.004 at the default 0.0016); a far one extends the
        /// streak if its offset agrees with the previous one, else restarts it at 1.
        /// </summary>
        private bool DetectMismatch(TakeBack takeBack, long nowMs)
        {
            NormPoint injected = takeBack.Injected.Value;
            NormPoint reading = takeBack.Reading;
            double num = Math.Abs(reading.X - injected.X);
            reading = takeBack.Reading;
            double num2 = Math.Abs(reading.Y - injected.Y);
            if (num < this._toleranceX * 2.5 && num2 < this._toleranceY * 2.5)
            {
                this._lastTakeBack = null;
                this._takeBackStreak = 0;
                return false;
            }

            TakeBack? last = this._lastTakeBack;
            if (last.HasValue && this.MatchesPrevious(last.GetValueOrDefault(), takeBack))
            {
                this._takeBackStreak++;
            }
            else
            {
                this._takeBackStreak = 1;
            }

            this._lastTakeBack = takeBack;
            if (this._takeBackStreak < 3)
            {
                return false;
            }

            // On the third agreeing reading the mismatch is recorded, hold-off ends and every
            // viewer block is lifted.
            this._mismatch = new Mismatch(takeBack.Reading, injected, this._takeBackStreak);
            this._holdOffUntilMs = long.MinValue;
            foreach (ViewerState value in this._viewers.Values)
            {
                value.blockedUntilMs = 0L;
            }

            return true;
        }

        private bool MatchesPrevious(TakeBack first, TakeBack second)
        {
            NormPoint firstInjected = first.Injected.Value;
            NormPoint secondInjected = second.Injected.Value;
            if (!OffsetsAgree(first.Reading.X, firstInjected.X, second.Reading.X, secondInjected.X, this._toleranceX))
            {
                return false;
            }

            return OffsetsAgree(first.Reading.Y, firstInjected.Y, second.Reading.Y, secondInjected.Y, this._toleranceY);
        }

        /// <summary>
        /// Offsets agree if their difference is within twice the tolerance, or, when both injected
        /// values are at least 0.05, if the reading/injected ratios differ by at most 0.01.
        /// Example: readings 0.30 and 0.60 for injections 0.25 and 0.50 differ in offset by 0.05
        /// but both ratios are 1.2, so they agree.
        /// </summary>
        private static bool OffsetsAgree(double firstReading, double firstInjected, double secondReading, double secondInjected, double tolerance)
        {
            if (Math.Abs(firstReading - firstInjected - (secondReading - secondInjected)) <= 2.0 * tolerance)
            {
                return true;
            }

            if (firstInjected < 0.05 || secondInjected < 0.05)
            {
                return false;
            }

            return Math.Abs(firstReading / firstInjected - secondReading / secondInjected) <= 0.01;
        }

        /// <summary>
        /// Unknown keys yield zeroed counters. Releasing the owner hands the pointer back at the
        /// saved host position without logging an injection; counters map borrows, misses and
        /// take-backs suffered.
        /// </summary>
        public ViewerCounters ReleaseViewer(string key)
        {
            lock (this._sync)
            {
                ViewerState value;
                if (!this._viewers.Remove(key, out value))
                {
                    return default(ViewerCounters);
                }

                if (this._ownerKey == key)
                {
                    this._ownerKey = "";
                    this._hostPosition = this._savedHostPosition;
                    this._hostVisible = this._savedHostVisible;
                }

                return new ViewerCounters(value.borrowCount, value.missCount, value.releaseCount);
            }
        }

        /// <summary>
        /// The host view shows the live position when the host owns the pointer and the saved one
        /// otherwise; it is visible only after a first sample, with the matching visibility flag,
        /// and while fresh. Viewers without a position are omitted.
        /// </summary>
        public PointerSnapshot GetSnapshot(long nowMs)
        {
            lock (this._sync)
            {
                bool isLocal = this._ownerKey == "";
                PointerView host = new PointerView("", isLocal ? this._hostPosition : this._savedHostPosition, this._hasHostPosition && (isLocal ? this._hostVisible : this._savedHostVisible) && this.IsHostPointerFresh(nowMs), isLocal ? PointerState.Local : PointerState.Borrowed);
                List<PointerView> list = new List<PointerView>(this._viewers.Count);
                foreach (var (key, viewer) in this._viewers)
                {
                    if (viewer.hasPosition)
                    {
                        list.Add(new PointerView(key, viewer.Point, true, (nowMs < viewer.blockedUntilMs) ? PointerState.TakenBack : PointerState.Local));
                    }
                }

                return new PointerSnapshot(host, list, isLocal ? null : this._ownerKey);
            }
        }

        /// <summary>
        /// The first sample does not set _lastHostMoveMs, so with a coast window the host stays
        /// hidden until a real move.
        /// </summary>
        private bool IsHostPointerFresh(long nowMs)
        {
            if (this._coastWindowMs != 0L)
            {
                if (this._lastHostMoveMs != long.MinValue)
                {
                    return nowMs - this._lastHostMoveMs < this._coastWindowMs;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the host position only when borrowing from the host, so viewer-to-viewer handoffs
        /// keep the host's saved values. A non-forced borrow from another viewer fails while that
        /// owner has pending moves or is within cooldown; a forced one, or one whose owner has no
        /// state, always succeeds.
        /// </summary>
        private bool TryBorrow(string key, ViewerState viewer, long nowMs, bool force)
        {
            if (this._ownerKey == "")
            {
                this._savedHostPosition = this._hostPosition;
                this._savedHostVisible = this._hostVisible;
            }
            else if (this._viewers.TryGetValue(this._ownerKey, out var value) && !force)
            {
                if (value.pendingInputs > 0)
                {
                    return false;
                }

                if (nowMs - value.lastSeenMs < this._borrowCooldownMs)
                {
                    return false;
                }
            }

            this._ownerKey = key;
            viewer.borrowCount++;
            return true;
        }

        /// <summary>
        /// Creates state on first sight, so even disallowed events register a viewer.
        /// </summary>
        private ViewerState GetViewer(string key)
        {
            if (!this._viewers.TryGetValue(key, out var value))
            {
                value = new ViewerState();
                this._viewers[key] = value;
            }

            return value;
        }

        /// <summary>
        /// After 16 entries the oldest entry is overwritten.
        /// </summary>
        private void RecordInjection(NormPoint point, long nowMs)
        {
            this._history[this._historyIndex] = (point, nowMs);
            this._historyIndex = (this._historyIndex + 1) % 16;
            if (this._historyCount < 16)
            {
                this._historyCount++;
            }

            this._lastInjected = point;
        }

        /// <summary>
        /// The last injection matches at any age; ring entries match only if at most 1000 ms old.
        /// </summary>
        private bool IsEcho(NormPoint point, long nowMs)
        {
            NormPoint? last = this._lastInjected;
            if (last.HasValue && this.IsNear(last.GetValueOrDefault(), point))
            {
                return true;
            }

            for (int i = 0; i < this._historyCount; i++)
            {
                (NormPoint Position, long Time) tuple = this._history[i];
                NormPoint item = tuple.Position;
                long item2 = tuple.Time;
                if (nowMs - item2 <= 1000L && this.IsNear(item, point))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive per-axis comparison against the current tolerances.
        /// </summary>
        private bool IsNear(NormPoint first, NormPoint second)
        {
            return Math.Abs(first.X - second.X) <= this._toleranceX && Math.Abs(first.Y - second.Y) <= this._toleranceY;
        }

        /// <summary>
        /// With no injection yet, any point counts as moved.
        /// </summary>
        private bool HasMovedFromInjected(NormPoint point)
        {
            NormPoint? last = this._lastInjected;
            if (last.HasValue)
            {
                return !this.IsNear(last.GetValueOrDefault(), point);
            }

            return true;
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (!(value < 0.0))
            {
                if (!(value > 1.0))
                {
                    return value;
                }

                return 1.0;
            }

            return 0.0;
        }

        /// <summary>
        /// Mutable per-viewer state held by reference in _viewers. pendingInputs counts MouseMoves
        /// not yet consumed by an allowed MouseUp, and missCount counts events ignored during
        /// hold-off.
        /// </summary>
        private sealed class ViewerState
        {
            public NormPoint Point;

            public bool hasPosition;

            public long lastSeenMs;

            public int pendingInputs;

            public long blockedUntilMs;

            public int borrowCount;

            public int missCount;

            public int releaseCount;

            public ViewerState()
            {
            }
        }

        /// <summary>
        /// Injected is null in ActiveTakeBack when no injection had been logged.
        /// </summary>
        public readonly record struct TakeBack(NormPoint Reading, NormPoint? Injected);

        public readonly record struct Mismatch(NormPoint Reading, NormPoint Injected, int TakeBacks);
    }
}
