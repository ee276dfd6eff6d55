using System;

namespace Diagnostics;

/// <summary>
/// This keeps per-second counts in a 120-slot ring. GetRate returns events per minute over the
/// seconds seen so far, so a fresh counter is not diluted by empty slots.
/// </summary>
internal sealed class RollingRateCounter
{
    public const int WindowSeconds = 120;

    private readonly int[] buckets = new int[WindowSeconds];
    private long currentSecond = -1L;
    private int filledSeconds;

    public void Record(long nowMs)
    {
        Advance(nowMs);
        buckets[(int)(currentSecond % WindowSeconds)]++;
    }

    public void RecordCount(long nowMs, int count)
    {
        if (count <= 0) return;
        Advance(nowMs);
        buckets[(int)(currentSecond % WindowSeconds)] += count;
    }

    public double GetRate(long nowMs)
    {
        Advance(nowMs);
        if (filledSeconds <= 0) return 0d;
        long total = 0L;
        for (int i = 0; i < WindowSeconds; i++)
            total += buckets[i];
        if (total == 0L) return 0d;
        // For example, 30 events over 10 filled seconds gives 180 per minute.
        return total * 60d / filledSeconds;
    }

    public void Reset()
    {
        Array.Clear(buckets);
        currentSecond = -1L;
        filledSeconds = 0;
    }

    private void Advance(long nowMs)
    {
        long second = nowMs / 1000L;
        if (second == currentSecond) return;
        if (currentSecond < 0L)
        {
            currentSecond = second;
            filledSeconds = 1;
            return;
        }
        // Seconds skipped between calls are zeroed. A gap of 120s or more clears the whole ring.
        long elapsed = Math.Min(second - currentSecond, WindowSeconds);
        for (long i = 1L; i <= elapsed; i++)
            buckets[(int)((currentSecond + i) % WindowSeconds)] = 0;
        currentSecond = second;
        filledSeconds = (int)Math.Min(WindowSeconds, filledSeconds + elapsed);
    }
}

/// <summary>
/// Level 0 is full scale. Stepping up degrades to 0.75 and then 0.5. Stepping down recovers, but
/// only after a backoff delay.
/// </summary>
internal sealed class StepController
{
    public const int MaxPixels = 640;
    public const long MinHoldMs = 6000L;
    public const long BackoffBaseMs = 20000L;
    public const long MaxBackoffMs = 120000L;
    public const long RecoveryMs = 120000L;
    private const int MaxBackoffSteps = 3;

    private static readonly double[] Scales = { 1d, 0.75, 0.5 };

    private long lastStepMs;
    private long lastAttemptMs;
    private long recoveredAtMs;
    private bool hasRecovered;
    private int backoffLevel;

    public static int MaxLevel => Scales.Length - 1;

    public int Level { get; private set; }

    public int Cooldown => backoffLevel;

    public long BackoffDelay => Math.Min(MaxBackoffMs, BackoffBaseMs << backoffLevel);

    public static double ScaleFor(int level) => Scales[Math.Clamp(level, 0, MaxLevel)];

    public bool TryStepUp(long nowMs, out int from, out int to)
    {
        from = to = Level;
        lastAttemptMs = nowMs;
        if (Level >= MaxLevel) return false;
        // Successive degradations need 6s between them, while the first degradation from full
        // scale may happen immediately.
        if (Level > 0 && nowMs - lastStepMs < MinHoldMs) return false;
        if (Level == 0)
        {
            // Degrading again within 120s of a full recovery raises the backoff. The recovery
            // delay then runs 20s, 40s, 80s, and 120s, where 160s is capped.
            bool relapse = hasRecovered && nowMs - recoveredAtMs < RecoveryMs;
            backoffLevel = relapse ? Math.Min(backoffLevel + 1, MaxBackoffSteps) : 0;
        }
        Level = Level + 1;
        to = Level;
        lastStepMs = nowMs;
        return true;
    }

    public bool TryStepDown(long nowMs, out int from, out int to)
    {
        from = to = Level;
        if (Level == 0) return false;
        long delay = BackoffDelay;
        // Failed attempts also restart the wait, because TryStepUp stamps lastAttemptMs even when
        // it returns false.
        if (nowMs - lastAttemptMs < delay || nowMs - lastStepMs < delay) return false;
        Level = Level - 1;
        to = Level;
        lastStepMs = nowMs;
        if (Level == 0)
        {
            recoveredAtMs = nowMs;
            hasRecovered = true;
        }
        return true;
    }

    public void ResetState()
    {
        Level = 0;
        lastStepMs = lastAttemptMs = recoveredAtMs = 0L;
        hasRecovered = false;
        backoffLevel = 0;
    }

    /// <summary>
    /// Output is kept even, never larger than the input, and never narrower than 640 unless the
    /// input is. For example, 1000 wide at level 2 uses 0.64 rather than 0.5.
    /// </summary>
    public static (int, int) FitSize(int level, int width, int height)
    {
        if (level <= 0 || width <= 0 || height <= 0) return (width, height);
        double scale = ScaleFor(level);
        double minScale = Math.Min(1d, (double)MaxPixels / width);
        if (scale < minScale) scale = minScale;
        int scaledWidth = (int)Math.Round(width * scale) & -2;
        int scaledHeight = (int)Math.Round(height * scale) & -2;
        return (Math.Min(scaledWidth, width), Math.Min(scaledHeight, height));
    }

    /// <summary>
    /// The width shrinks to min(limit, cap), rounded even, with height kept proportional. For
    /// example, 1920x1080 with a limit of 1280 gives 1280x720. The flag reports whether anything
    /// changed.
    /// </summary>
    public static (int, int, bool) ClampToStep(int width, int height, int limit, int cap)
    {
        int target = limit > 0 ? Math.Min(limit, cap > 0 ? cap : limit) & -2 : 0;
        if (target <= 0 || width <= 0 || height <= 0 || width >= target)
            return (width, height, false);
        int scaledHeight = (int)((long)height * target / width) & -2;
        return (target, Math.Max(2, scaledHeight), true);
    }
}

internal sealed class CapTracker
{
    public const int MaxCap = 98304;
    public const int StepsToRaise = 3;

    private int stepCounter;
    private int cap = MaxCap;

    public int Cap => cap;

    public int StepCounter => stepCounter;

    /// <summary>
    /// The cap rises only on every third call, by 16KB up to the limit. If the cap already meets or
    /// exceeds the limit, it snaps to the limit instead.
    /// </summary>
    public void RaiseCap(int limit)
    {
        if (++stepCounter < StepsToRaise) return;
        stepCounter = 0;
        if (cap >= limit)
        {
            cap = limit;
            return;
        }
        cap = Math.Min(limit, cap + 16384);
    }

    /// <summary>
    /// Halves the observed value without going below the floor. The cap only ever decreases here.
    /// The counter resets even on a non-positive observation.
    /// </summary>
    public void LowerCap(int observed, int floor)
    {
        stepCounter = 0;
        if (observed <= 0) return;
        int candidate = Math.Max(floor, observed / 2);
        if (candidate < cap) cap = candidate;
    }

    public void ResetCap()
    {
        cap = MaxCap;
        stepCounter = 0;
    }
}

internal static class BufferRules
{
    public const int MinSize = 4;
    public const int MinBlock = 8192;
    public const long DelayMs = 4000L;

    public static bool ShouldHold(int pending, int inFlight) => pending > 0 && inFlight == 0;

    /// <summary>
    /// A return of 0 means do not shrink. That covers attempts outside [0, ShrinkLimit), blocks
    /// already at or below 8192, and results that would not be smaller. Otherwise the target is
    /// half of min(current, limit), and at least 8192.
    /// </summary>
    public static int ShrinkTarget(int current, int limit, int attempt)
    {
        int attemptLimit = AgentPipeClient.TuningDefaults.KeyFrameEscalationSteps;
        if (attemptLimit <= 0 || attempt < 0 || attempt >= attemptLimit) return 0;
        if (current <= MinBlock) return 0;
        int basis = limit > 0 ? Math.Min(current, limit) : current;
        if (basis <= MinBlock) return 0;
        int target = Math.Max(MinBlock, basis / 2);
        if (target >= current) return 0;
        return target;
    }

    public static bool IsDelayLong(long delayMs) => delayMs >= DelayMs;
}

internal static class StallCheck
{
    public static bool IsStalled(bool strict, long progress, long expected, long sinceMs, long limitMs)
    {
        if (progress >= expected) return false;
        if (!strict) return true;
        // In strict mode, a zero since-value means no stall is reported, however far behind the
        // progress is.
        return sinceMs != 0L && sinceMs >= limitMs;
    }
}

internal sealed class RatioTracker
{
    public const double GrowthFactor = 1.1;
    public const double MinRatio = 0.6;
    public const double MaxRatio = 8d;
    public const double Smoothing = 0.12;
    public const double HighRatioLimit = 4d;
    public const double LowRatioLimit = 0.5;

    private double currentRatio = GrowthFactor;
    private int sampleCount;
    private int skippedHigh;
    private int skippedInvalid;
    private int lowCount;
    private int highCount;
    private int skippedRange;
    private double lowSum;
    private double highSum;
    private double lowMin;
    private double highMax;

    public double CurrentRatio => currentRatio;
    public int SampleCount => sampleCount;
    public int SkippedHigh => skippedHigh;
    public int SkippedInvalid => skippedInvalid;
    public int TotalOutOfBand => lowCount + highCount;
    public int LowCount => lowCount;
    public int SkippedRange => skippedRange;
    public int HighCount => highCount;
    public double AverageLow => lowCount <= 0 ? 0d : lowSum / lowCount;
    public double LowMin => lowMin;
    public double AverageHigh => highCount <= 0 ? 0d : highSum / highCount;
    public double HighMax => highMax;

    public bool Add(int numerator, int denominator, int index, int limit)
    {
        if (numerator <= 0 || denominator <= 0) return false;
        if (index < 0)
        {
            skippedInvalid++;
            return false;
        }
        if (limit > 0 && index >= limit)
        {
            skippedHigh++;
            return false;
        }
        double ratio = (double)numerator / denominator;
        if (ratio > HighRatioLimit || ratio < LowRatioLimit)
        {
            skippedRange++;
            return false;
        }
        // This is an exponential average with weight 0.12. For example, from 1.1 a sample of 2
        // moves it to 1.208. The out-of-band counters below record the value before it is clamped.
        double next = currentRatio + Smoothing * (ratio - currentRatio);
        currentRatio = Math.Clamp(next, MinRatio, MaxRatio);
        if (next > MaxRatio)
        {
            highCount++;
            highSum += next;
            if (next > highMax) highMax = next;
        }
        else if (next < MinRatio)
        {
            lowCount++;
            lowSum += next;
            // Zero marks an unset minimum, so the first low sample always sets it.
            if (lowMin == 0d || next < lowMin) lowMin = next;
        }
        sampleCount++;
        return true;
    }

    public void Reset()
    {
        currentRatio = GrowthFactor;
        sampleCount = 0;
        skippedHigh = 0;
        skippedInvalid = 0;
        lowCount = 0;
        highCount = 0;
        lowSum = highSum = 0d;
        lowMin = highMax = 0d;
        skippedRange = 0;
    }
}

internal static class SizeSteps
{
    public const int StepBytes = 8;
    public const int MinSteps = 48;
    public const int MaxSteps = 63;

    public static int GrowSteps(int value, int steps) => GrowTo(value, steps, MinSteps);

    /// <summary>
    /// The limit is forced into 48 through 63, and each step adds 8. For example, 50 with 2 steps
    /// gives min(66, 63) = 63. Values already at or above the limit return unchanged.
    /// </summary>
    public static int GrowTo(int value, int steps, int limit)
    {
        int max = Math.Clamp(limit, MinSteps, MaxSteps);
        if (steps <= 0) return value;
        if (value >= max) return value;
        return Math.Min(value + StepBytes * steps, max);
    }

    public static int StepsNeeded(int value, int target)
    {
        // This rounds up. For example, going from 48 to 63 needs 15/8, which rounds to 2 steps.
        if (value < target) return (target - value + StepBytes - 1) / StepBytes;
        return 0;
    }

    public static int StepsFor(int limit) => StepsNeeded(MinSteps, Math.Clamp(limit, MinSteps, MaxSteps));
}

internal static class SequenceCompare
{
    public static bool IsNewerFlag(int value, bool flag) => !flag || value <= 0;

    public static bool IsNewerWithFlag(ushort sequence, int reference, int count)
        => count > 0 && !IsNewer(sequence, reference);

    /// <summary>
    /// The signed 16-bit difference handles wraparound. For example, sequence 2 is newer than
    /// 65534, because the difference is 4.
    /// </summary>
    public static bool IsNewer(ushort sequence, int reference)
        => reference >= 0 && (short)(sequence - (ushort)reference) > 0;
}

internal static class ProbeRules
{
    public const long MinProbeMs = 300L;

    public static bool ShouldProbe(bool enabled, int pending, long startMs, int durationMs, long deadlineMs,
        long elapsedMs)
    {
        // Probing proceeds whenever it is disabled, nothing is pending, or there is no deadline.
        // Otherwise it waits until 300ms have elapsed or the probe fits before the deadline.
        if (!enabled || pending == 0 || deadlineMs <= 0L) return true;
        if (elapsedMs >= MinProbeMs) return true;
        return startMs + durationMs <= deadlineMs;
    }
}

internal static class PacingRules
{
    public const double LowGain = 0.9;
    public const double HighGain = 1.2;
    public const int LowThreshold = 400;
    public const int HighThreshold = 600;
    public const long ShortWindowMs = 3000L;
    public const long LongWindowMs = 10000L;
    public const long MinIntervalMs = 1000L;
    public const long MaxIntervalMs = 10000L;
    public const double StepMs = 500d;
    public const long IdleMs = 10000L;
    public const long MinBurstMs = 3000L;
    public const long MaxBurstMs = 10000L;
    public const long MaxAgeMs = 120000L;

    /// <summary>
    /// Rates under the threshold only need to beat the limit. At or above it, the rate must stay
    /// below 60% times the gain of min(reference, limit). For example, a reference of 1000 in high
    /// mode gives 720.
    /// </summary>
    public static bool IsPaced(int rate, int reference, bool high, int limit = -1)
    {
        if (rate <= 0) return false;
        double gain = high ? HighGain : LowGain;
        int threshold = high ? HighThreshold : LowThreshold;
        if (rate < threshold)
            return limit < 0 || rate < limit;
        int basis = limit >= 0 && reference > 0 ? Math.Min(reference, limit) : reference;
        return basis > 0 && rate < basis * 0.6 * gain;
    }

    public static bool IsIdle(long elapsedMs, bool force) => force || elapsedMs >= 0L && elapsedMs <= IdleMs;

    public static bool IsBurst(bool active, long elapsedMs, bool allowed = true)
        => active && allowed && elapsedMs >= MinBurstMs;

    public static bool HasEnough(int count, bool force) => count >= 2 || force;

    public static bool IsSmall(bool active, long elapsedMs) => active && elapsedMs < LongWindowMs;

    public static bool NeedsPacing(bool active, long elapsedMs, bool allowed, bool fast)
    {
        if (!active) return IsBurst(true, elapsedMs, allowed);
        if (allowed) return elapsedMs >= (fast ? MinBurstMs : MaxBurstMs);
        return false;
    }

    /// <summary>
    /// Ages that are negative or 120s and older poll every 3s, and other ages poll every 10s.
    /// </summary>
    public static long IntervalFor(long ageMs)
    {
        if (ageMs < 0L || ageMs >= MaxAgeMs) return MinBurstMs;
        return MaxIntervalMs;
    }

    public static bool IsDue(bool active, long elapsedMs, long ageMs)
        => active && elapsedMs > 0L && elapsedMs >= IntervalFor(ageMs);
}
