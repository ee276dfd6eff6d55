using System;

namespace IceCandidates;

/// <summary>
/// Accumulates frame grab timings over a reporting window and hands out one snapshot
/// per elapsed window. Pure logic so it is unit-testable.
/// </summary>
internal sealed class FrameStats
{
    public const int ReportIntervalMs = 1_000;

    private bool seeded;           // the first sample seeds the window - it is not dropped
    private long windowStart;      // when the current window opened
    private int grabbedCount, noNewFrameCount, measuredCount, stalledCount;  // grabbed, no-new-frame, measured, stalled >= threshold
    private long totalDurationMs;      // summed grab duration over the window, in ms
    private long noNewFrameDurationMs; // summed duration of the no-new-frame grabs
    private long measuredDurationMs;   // summed measured duration over the measured frames, in ms

    private int minMs = int.MaxValue;
    private int maxMs = -1;

    /// <summary>
    /// Adds one sample to the window. A negative <paramref name="measuredMs"/> means the
    /// frame was not measured; a measured frame at or above <paramref name="stallThresholdMs"/>
    /// (when positive) counts as stalled.
    /// </summary>
    public void Record(int durationMs, int measuredMs, bool noNewFrame, int stallThresholdMs)
    {
        // The first sample opens the window at the current tick instead of being dropped, so the
        // very first window is measured from its first grab.
        if (!seeded)
        {
            seeded = true;
            windowStart = Environment.TickCount64;
        }

        this.grabbedCount++;
        totalDurationMs += durationMs;
        if (noNewFrame)
        {
            this.noNewFrameCount++;
            noNewFrameDurationMs += durationMs;
        }

        // Unmeasured frames still count toward grabbed and total duration but stay out of the min,
        // max, mean and stall figures.
        if (measuredMs < 0)
        {
            return;
        }

        this.measuredCount++;
        measuredDurationMs += measuredMs;
        if (measuredMs < this.minMs)
        {
            this.minMs = measuredMs;
        }

        if (measuredMs > maxMs)
        {
            maxMs = measuredMs;
        }

        // A non-positive threshold turns stall counting off.
        if (stallThresholdMs > 0 && measuredMs >= stallThresholdMs)
        {
            this.stalledCount++;
        }
    }

    /// <summary>
    /// Returns true once a window has elapsed, with its snapshot, and starts the next window.
    /// </summary>
    public bool TryGetSnapshot(long now, out Sample snapshot)
    {
        snapshot = default;
        // No snapshot for an empty window, so a caller never sees an all-zero report.
        if (!seeded || this.grabbedCount == 0)
        {
            return false;
        }

        // Tick counts are 64-bit; the difference is narrowed unchecked, which is fine for windows
        // near ReportIntervalMs.
        var elapsed = unchecked((int)(now - windowStart));
        if (elapsed < ReportIntervalMs)
        {
            return false;
        }

        // The duration mean covers only grabs that produced a new frame, e.g. 10 grabs of 40 ms
        // total with 2 no-new-frame grabs of 4 ms give 36 / 8 = 4 ms.
        var newFrames = this.grabbedCount - this.noNewFrameCount;
        var newFrameDuration = totalDurationMs - noNewFrameDurationMs;
        snapshot = new Sample(
            WindowMs: elapsed,
            Frames: this.grabbedCount,
            KeyFrames: this.noNewFrameCount,
            TotalBytes: totalDurationMs,
            InterFrameBytes: newFrames > 0 ? (int)(newFrameDuration / newFrames) : 0,
            KeyFrameBytes: this.noNewFrameCount > 0 ? (int)(noNewFrameDurationMs / this.noNewFrameCount) : 0,
            QMean: this.measuredCount > 0 ? (double)measuredDurationMs / this.measuredCount : 0,
            QMin: this.measuredCount > 0 ? this.minMs : -1,
            QMax: this.measuredCount > 0 ? maxMs : -1,
            Measured: this.measuredCount,
            AtCeiling: this.stalledCount);

        // The next window starts at the snapshot time, not at the next sample, so idle time
        // between windows is counted.
        this.Reset(now);
        return true;
    }

    /// <summary>
    /// Seeds the window at <paramref name="now"/> and clears every counter.
    /// </summary>
    public void Reset(long now)
    {
        seeded = true;
        windowStart = now;
        this.grabbedCount = this.noNewFrameCount = this.measuredCount = this.stalledCount = 0;
        this.minMs = int.MaxValue;
        maxMs = -1;
        totalDurationMs = noNewFrameDurationMs = measuredDurationMs = 0;
    }
}
