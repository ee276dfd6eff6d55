using System;
using System.Collections.Generic;

namespace IceCandidates;

/// <summary>
/// Stops the encode size oscillating. Every change of encode size costs a keyframe, so a
/// change inside the dwell is refused, and a size asked for repeatedly within the flap
/// window is pinned to the largest size seen in that window.
/// Pure logic so the refusal and the pin are unit-testable.
/// </summary>
internal sealed class SizeFlapGuard
{
    public const long DwellMs = 2_000;
    public const long FlapWindowMs = 30_000;
    public const int FlapRepeats = 2;
    public const long PinHoldMs = 60_000;
    // A longer pin when the size is still toggling under the pin.
    public const long PinRenewMs = 120_000;
    public const long ToggleGapMs = 500;

    /// <summary>
    /// A far-past sentinel so that now minus it is always at least DwellMs and the first change is
    /// never held by the dwell, without overflowing the subtraction.
    /// </summary>
    private const long NoChange = -2_305_843_009_213_693_952L;

    // Two sizes within this many pixels on both axes count as the same size.
    private const int SizeTolerance = 48;

    private readonly List<(int Width, int Height, long At)> history = new();

    private bool flapGuardEnabled;
    private bool rebuildRequested;

    private long lastChangeAt = NoChange;
    private int lastWidth = -1;
    private int lastHeight = -1;

    private int pinnedWidth = -1;
    private int pinnedHeight = -1;
    private long pinUntil;
    private long pinnedAt;
    private int refusals;
    private long lastToggleAt;
    private int toggles;
    private int renewals;

    /// <summary>Whether a pin is renewed while the request keeps toggling under it.</summary>
    public bool FlapGuardEnabled
    {
        get => flapGuardEnabled;
        set => flapGuardEnabled = value;
    }

    /// <summary>Whether a larger size may bypass the dwell.</summary>
    public bool RebuildRequested
    {
        get => rebuildRequested;
        set => rebuildRequested = value;
    }

    /// <summary>
    /// Decides whether the requested size may become the encode size, and returns the size
    /// to use. While a pin holds, a request needing no more pixels than the pinned size is
    /// refused and a larger one releases the pin. Otherwise any change inside the dwell is
    /// refused (unless a larger size is requested while <see cref="RebuildRequested"/> is set),
    /// and a size asked for often enough in the flap window is pinned to the largest size
    /// in that window.
    ///
    /// <paramref name="maxWidth"/>/<paramref name="maxHeight"/> stand in for a native request (0 = native).
    /// </summary>
    public bool Evaluate(
        int requestedWidth,
        int requestedHeight,
        int maxWidth,
        int maxHeight,
        long now,
        out int width,
        out int height,
        out string? reason)
    {
        reason = null;
        width = requestedWidth;
        height = requestedHeight;

        Prune(now);

        // Only a change from the latest entry is recorded; a request repeated back to back counts
        // once, so flapping means a size came back after something else.
        if (history.Count is not 0 && SameSize(history[history.Count - 1].Width, history[history.Count - 1].Height, requestedWidth, requestedHeight))
        {
            // The same size again adds nothing.
        }
        else
        {
            history.Add((requestedWidth, requestedHeight, now));
        }

        var needed = Area(requestedWidth, requestedHeight, maxWidth, maxHeight);

        // pinnedWidth is -1 when no pin is set; pinUntil alone is not enough since it is cleared
        // to 0.
        if (pinUntil > now && pinnedWidth >= 0)
        {
            var pinned = Area(pinnedWidth, pinnedHeight, maxWidth, maxHeight);
            // Smaller or equal requests stay on the pinned size, so viewers never get less detail
            // than the pin while it holds.
            if (needed <= pinned)
            {
                refusals++;

                // Refusals closer than ToggleGapMs together count as one toggle, so a burst of
                // requests does not renew the pin.
                if (FlapGuardEnabled && (lastToggleAt == 0 || now - lastToggleAt > ToggleGapMs))
                {
                    toggles++;
                    // Renewal needs at least two spaced toggles and only ever pushes pinUntil
                    // later, never earlier.
                    if (toggles >= 2 && now + PinRenewMs > pinUntil)
                    {
                        pinUntil = now + PinRenewMs;
                        renewals++;

                        reason = $"encode size flap pin renewed - the target is still toggling ({toggles} toggles " +
                            $"under the pin), {Format(pinnedWidth, pinnedHeight)} held for {PinRenewMs / 1000}s from now (3.5.48)";
                    }
                }

                lastToggleAt = now;
                return false;
            }

            // A request needing more pixels than the pin is let through at once and drops the pin,
            // since holding it would send less detail than asked.
            reason = $"encode size flap pin released after {refusals} refusal(s) — {Format(requestedWidth, requestedHeight)} carries more pixels than the pinned " +
                Format(pinnedWidth, pinnedHeight);
            ResetPin();
            return true;
        }

        string? expired = null;
        // A pin still set here has run out; its summary is carried into whatever reason follows.
        if (pinnedWidth >= 0)
        {
            expired = $"encode size flap pin expired after {(pinUntil - pinnedAt) / 1_000}s holding " +
                $"{Format(pinnedWidth, pinnedHeight)} — {refusals} change(s) refused" +
                (renewals > 0 ? $", renewed {renewals} time(s) while it toggled" : "") +
                "; the size is free to move again, and will be re-pinned if the flap is still running";
            ResetPin();
        }

        // The plain dwell.
        var largerNow = RebuildRequested && lastWidth >= 0 && needed > Area(lastWidth, lastHeight, maxWidth, maxHeight);
        // With RebuildRequested set, a request larger than the last observed size skips the dwell;
        // smaller ones always wait.
        if (now - lastChangeAt < DwellMs && !largerNow)
        {
            reason = Join(expired, $"encode size {Format(requestedWidth, requestedHeight)} held — {DwellMs}ms dwell since the last " + "change (every change costs a keyframe)");
            return false;
        }

        // Oscillation: count how often the requested size appears in the window.
        var entries = 0;
        foreach (var (wi, hi, _) in history)
        {
            if (SameSize(wi, hi, requestedWidth, requestedHeight))
            {
                entries++;
            }
        }

        // The history includes the request just added, so entries - 1 counts earlier occurrences;
        // with FlapRepeats 2 the size must appear three times within FlapWindowMs.
        if (entries - 1 >= FlapRepeats)
        {
            // The largest needed size in the window.
            var bestW = requestedWidth;
            var bestH = requestedHeight;
            var best = needed;
            // Pinning to the largest area in the window means every size in the flap fits inside
            // the pin, so later requests are refused instead of forcing a new keyframe.
            foreach (var (wi, hi, _) in history)
            {
                var n = Area(wi, hi, maxWidth, maxHeight);
                if (n > best)
                {
                    best = n;
                    bestW = wi;
                    bestH = hi;
                }
            }

            pinnedWidth = bestW;
            pinnedHeight = bestH;
            pinUntil = now + PinHoldMs;
            pinnedAt = now;
            width = bestW;
            height = bestH;

            reason = Join(expired,
                $"encode size FLAPPING — {Format(requestedWidth, requestedHeight)} has been asked for {entries} time(s) in the last " +
                $"{FlapWindowMs / 1000}s; pinning to {Format(bestW, bestH)} for {PinHoldMs / 1000}s. Each change costs a full keyframe, " +
                "so an oscillation costs one every few seconds. The pin is the largest size in the window, so it is paid for once and then no viewer is sent less detail than it paints.");
            return true;
        }

        reason = expired;
        return true;
    }

    private static string Join(string? first, string second) => first is null ? second : $"{first}; {second}";

    /// <summary>
    /// Records a size the stream actually changed to, which restarts the dwell.
    /// </summary>
    public void Observe(int width, int height, long now)
    {
        // Only observed changes restart the dwell; Evaluate returning true does not by itself.
        lastChangeAt = now;
        lastWidth = width;
        lastHeight = height;
        if (history.Count is not 0 && SameSize(history[history.Count - 1].Width, history[history.Count - 1].Height, width, height))
        {
            // Same size: nothing to add.
        }
        else
        {
            history.Add((width, height, now));
        }

        Prune(now);
    }

    /// <summary>
    /// Clears the history, the dwell and any pin.
    /// </summary>
    public void Clear()
    {
        history.Clear();

        lastChangeAt = NoChange;
        lastWidth = lastHeight = -1;
        ResetPin();
    }

    /// <summary>The pinned size while a pin holds, otherwise null.</summary>
    public string? DescribePin(long now)
    {
        if (pinUntil <= now || pinnedWidth < 0)
        {
            return null;
        }

        return Format(pinnedWidth, pinnedHeight);
    }

    private void ResetPin()
    {
        pinnedWidth = pinnedHeight = -1;
        pinUntil = 0;
        pinnedAt = 0;
        refusals = 0;
        lastToggleAt = 0;
        toggles = 0;
        renewals = 0;
    }

    private void Prune(long now)
    {
        // Walks backwards so RemoveAt does not skip entries.
        for (var x = history.Count - 1; x >= 0; x--)
        {
            if (now - history[x].At > FlapWindowMs)
            {
                history.RemoveAt(x);
            }
        }
    }

    /// <summary>
    /// Pixel area of a size; a native request (non-positive size) counts as the ceiling.
    /// </summary>
    private static long Area(int width, int height, int maxWidth, int maxHeight)
    {
        // A native request (non-positive width or height) is valued at the maximum size, so it
        // compares as the largest.
        if (width > 0 && height > 0)
        {
            return (long)width * height;
        }

        return (long)maxWidth * maxHeight;
    }

    private static bool SameSize(int width, int height, int otherWidth, int otherHeight) =>
        (width == 0) == (otherWidth == 0)
        && Math.Abs(width - otherWidth) <= SizeTolerance
        && Math.Abs(height - otherHeight) <= SizeTolerance;

    private static string Format(int width, int height)
    {
        return width > 0 && height > 0 ? $"{width}x{height}" : "native";
    }
}
