using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AgentPipeClient;

namespace Codec
{
    /// <summary>
    /// Watches (timestamp, verdict) per encoded frame over a ~3 s window and decides when the
    /// encoder flips presets: video that stays blocky enters, scrolling or the end of the
    /// motion exits.
    /// </summary>
    internal sealed class MotionClassifier
    {
        /// <summary>smoothed level at which the hold timer starts</summary>
        public const double TargetFps = 30d;
        /// <summary>window length, milliseconds</summary>
        public const long WindowMs = 3000L;
        /// <summary>how long the blocky state must last before entering, milliseconds</summary>
        public const long BlockyWindowMs = 3000L;
        /// <summary>minimum frames in the window before a decision can be made</summary>
        public const int MinSamples = 4;
        /// <summary>enter: new-picture ratio must reach this</summary>
        public const double BlockyRatio = 0.6;
        /// <summary>exit: shift ratio must reach this</summary>
        public const double ScrollRatio = 0.5;
        /// <summary>scale applied to a frame wider than <see cref="MaxWidth"/></summary>
        public const double ScaleFactor = 0.72;
        /// <summary>frame width above which the frame is scaled down</summary>
        public const int MaxWidth = 1280;
        public const int HoldSeconds = 3;
        /// <summary>EWMA smoothing factor</summary>
        public const double SmoothingFactor = 0.2;

        /// <summary>
        /// Zero means the hold timer is not running; a real start time is a nonzero millisecond
        /// stamp.
        /// </summary>
        private long _blockySinceMs;

        /// <summary>EWMA-smoothed value; &lt; 0 until the first measurement</summary>
        public double SmoothedFps { get; private set; } = -1d;

        /// <summary>whether the classifier is currently in the entered state</summary>
        public bool IsScrolling { get; private set; }

        /// <summary>(shift count, new-picture count) in the current window.</summary>
        public (int Shifts, int NewPictures) Counts
        {
            get
            {
                int shifts = 0, newPictures = 0;
                // Verdicts other than Value1 and Value2 are counted in neither total, so they
                // never weigh on either ratio.
                foreach (var (_, kind) in _window)
                {
                    if (kind == TaskPriority.Value1) shifts++;
                    else if (kind == TaskPriority.Value2) newPictures++;
                }
                return (shifts, newPictures);
            }
        }

        /// <summary>EWMA a fresh measurement into <see cref="SmoothedFps"/>.</summary>
        public void UpdateSmoothing(int value)
        {
            // The first measurement seeds the average directly; later ones move 20% of the way,
            // e.g. 20 then 40 gives 20 + 0.2*(40-20) = 24.
            SmoothedFps = SmoothedFps < 0 ? value : SmoothedFps + SmoothingFactor * (value - SmoothedFps);
        }

        /// <summary>Add an encoded frame's timestamp + verdict into the window; evict frames older than WindowMs.</summary>
        public void RecordFrame(long ms, TaskPriority kind)
        {
            // Value0 frames never enter the window, so they do not count toward MinSamples.
            if (kind == TaskPriority.Value0) return;       // not encoded, outside the window
            _window.Enqueue((ms, kind));
            EvictOld(ms);
        }

        /// <summary>
        /// Decide an edge at wall-clock <paramref name="nowMs"/>. Returns +1 on the enter edge,
        /// -1 on the exit edge, 0 otherwise; <paramref name="reason"/> is the rendered reason.
        /// </summary>
        public int Evaluate(long nowMs, bool moving, out string? reason)
        {
            reason = null;
            if (!moving)
            {
                // Losing motion resets the window and hold timer so a later motion episode starts
                // from scratch.
                _window.Clear();
                _blockySinceMs = 0;
                if (!IsScrolling) return 0;
                IsScrolling = false;
                reason = "the motion ended or fewer than 2 viewers are watching";
                return -1; // edge
            }

            // Eviction runs against the wall clock too, so a window with no new frames still ages
            // out.
            EvictOld(nowMs);
            // Written as a negated comparison so the initial -1 and any NaN both stop the hold
            // timer.
            if (!(SmoothedFps >= TargetFps))
                _blockySinceMs = 0;
            else if (_blockySinceMs == 0)
                _blockySinceMs = nowMs;

            var (shifts, newPictures) = Counts;
            int n = shifts + newPictures;

            if (!IsScrolling)
            {
                // Entering needs all four: at least 4 frames, at least 60% new pictures, a running
                // hold timer, and 3000 ms since it started, e.g. 5 of 8 frames at q31 held for 3.2
                // s.
                if (n >= MinSamples
                    && newPictures >= BlockyRatio * n
                    && _blockySinceMs != 0
                    && nowMs - _blockySinceMs >= BlockyWindowMs)
                {
                    IsScrolling = true;
                    reason = $"video ({newPictures} of {n} checked frames were new picture) and blocky " +
                             $"(q{SmoothedFps:0} for {(nowMs - _blockySinceMs) / 1000d:0.0}s)";
                    return 1; // edge
                }
            }
            else if (n >= MinSamples && shifts >= ScrollRatio * n)
            {
                IsScrolling = false;
                reason = $"it turned into scrolling ({shifts} of {n} checked frames were a shift)";
                return -1; // edge
            }
            return 0;
        }

        /// <summary>
        /// The width clamped down to <see cref="MaxWidth"/> (or 0.72 of it if larger), the height
        /// scaled in proportion, then both rounded down to even values.
        /// </summary>
        public static (int W, int H) ScaleDown(int w, int h)
        {
            // Frames at or under the limit, and non-positive heights, pass through unchanged,
            // including odd sizes.
            if (w <= MaxWidth || h <= 0)
            {
                return (w, h);
            }
            // Width scales to 0.72 but never below 1280, e.g. 1600 gives 1152, raised to 1280,
            // while 3840 gives 2765.
            int nw = Math.Max(MaxWidth, (int)Math.Round(w * ScaleFactor));
            // Height follows the final width ratio, e.g. 1600x900 at width 1280 gives 720.
            int nh = (int)Math.Round(h * (double)nw / w);
            // Both sides are rounded down to even values, with height at least 2, e.g. 2765
            // becomes 2764.
            return (nw & ~1, Math.Max(2, nh & ~1));
        }

        /// <summary>Evict frames older than <see cref="WindowMs"/> before <paramref name="nowMs"/>.</summary>
        private void EvictOld(long nowMs)
        {
            // Frames exactly WindowMs old stay; eviction assumes timestamps arrive in order, since
            // it only inspects the head.
            while (_window.Count > 0 && (nowMs - _window.Peek().ms) > WindowMs)
            {
                _window.Dequeue();
            }
        }

        private readonly Queue<(long ms, TaskPriority kind)> _window = new();
    }
}

namespace VeldeVia.Engine.Services
{
    /// <summary>
    /// The input permission one viewer holds: Keyboard and Mouse can be switched
    /// independently — either one off, the other untouched.
    /// </summary>
    public readonly record struct ViewerInputGrant(bool Keyboard, bool Mouse)
    {
        /// <summary>Full input — both permissions granted (the state a viewer holds until the host changes it).</summary>
        public static readonly ViewerInputGrant Full = new(Keyboard: true, Mouse: true);

        /// <summary>True when this grant holds no special state — keyboard AND mouse both on —
        /// so a per-viewer entry can be dropped instead of stored.</summary>
        public bool IsFull => Keyboard && Mouse;
    }

    /// <summary>
    /// Thread-safe table of host-granted viewer input permissions, keyed by viewer AppId.
    /// </summary>
    public sealed class ViewerInputGrants
    {
        private readonly ConcurrentDictionary<string, ViewerInputGrant> _grants = new();

        /// <summary>True when at least one viewer is restricted.</summary>
        public bool Any => !_grants.IsEmpty;

        /// <summary>
        /// Set what the viewer <paramref name="appId"/> may send ("keyboard" | "mouse").
        /// Returns false for an unknown directive or missing id; a restore back to full clears
        /// the entry (the read-side reads full).
        /// </summary>
        public bool TrySet(string? appId, string which, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(appId)) return false;
            // Matching is case-insensitive and ignores surrounding spaces; a null directive falls
            // to the default branch.
            switch ((which ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "keyboard":
                    Update(appId, g => g with { Keyboard = enabled });
                    return true;
                case "mouse":
                    Update(appId, g => g with { Mouse = enabled });
                    return true;
                default:
                    return false;
            }
        }

        private void Update(string appId, Func<ViewerInputGrant, ViewerInputGrant> change)
        {
            // A viewer without an entry starts from Full, so turning one permission off keeps the
            // other on.
            var current = _grants.TryGetValue(appId, out var g) ? g : ViewerInputGrant.Full;
            var next = change(current);
            // Removing full entries keeps the table a deny-set, so Any is true only while someone
            // is restricted.
            if (next.IsFull) _grants.TryRemove(appId, out _); // back to the untouched state
            else _grants[appId] = next;
        }

        /// <summary>
        /// The grant applying to input from the viewer <paramref name="appId"/>. <b>The key set
        /// is a DENY-SET: a viewer with no entry is Full</b> (unrestricted). A null or empty
        /// <paramref name="appId"/> is answered with the intersection (a boolean AND) over the
        /// restricted entries.
        /// </summary>
        public ViewerInputGrant Resolve(string? appId)
        {
            // With no restrictions every viewer resolves to Full, including a missing sender.
            if (_grants.IsEmpty) return ViewerInputGrant.Full;
            if (!string.IsNullOrEmpty(appId))
                return _grants.TryGetValue(appId, out var g) ? g : ViewerInputGrant.Full;
            // No sender: intersect over the RESTRICTED entries only, and full stays neutral.
            bool kb = true, ms = true;
            // Any restricted viewer with keyboard off turns keyboard off for sender-less input,
            // e.g. entries (false,true) and (true,false) give (false,false).
            foreach (var g in _grants.Values) { kb &= g.Keyboard; ms &= g.Mouse; }
            return new ViewerInputGrant(kb, ms);
        }

        /// <summary>
        /// The stored grant of the viewer — full unless the host toggled something off.
        /// </summary>
        public ViewerInputGrant ForDisplay(string? appId)
        {
            if (!string.IsNullOrEmpty(appId) && _grants.TryGetValue(appId, out var g)) return g;
            return ViewerInputGrant.Full;
        }

        public void Clear() => _grants.Clear();
    }
}

namespace VeldeVia.Engine.Services
{
    /// <summary>
    /// One pointer update. Construction:
    /// <c>new ViewerPointerUpdate(viewerId, normX, normY, visible, monitorDevice)</c> — the four
    /// extension fields (Label/ColorIndex/IsHost/State) default to "no label / 0 /
    /// not host / default state".
    /// </summary>
    public readonly record struct ViewerPointerUpdate(
        string ViewerId,
        double NormX,
        double NormY,
        bool Visible,
        string? MonitorDevice)
    {
        /// <summary>Pointer label; null when none was given.</summary>
        public string? Label { get; init; }

        /// <summary>Index of the pointer's color.</summary>
        public int ColorIndex { get; init; }

        /// <summary>True when the pointer belongs to the host.</summary>
        public bool IsHost { get; init; }

        /// <summary>The pointer state.</summary>
        public VeldeVia.Shared.Models.PointerState State { get; init; }
    }
}
