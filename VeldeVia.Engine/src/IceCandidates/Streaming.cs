using System;
using System.Collections.Generic;
using System.Linq;

namespace IceCandidates;

internal static class ResizeRules
{
    public const int MinStepCount = 3;
    public const int MinSamples = 2;
    public const long LongHoldMs = 30000L;
    public const int ShortWindow = 12;
    public const long MinuteMs = 60000L;
    public const int SixSeconds = 6;
    public const int FifteenSteps = 15;
    public const int TwentyFourSteps = 24;
    public const double UpperRatio = 0.75;
    public const double LowerRatio = 0.5;
    public const int MaxDimension = 3000;
    public const int MidDimension = 2250;
    public const long FifteenSecondsMs = 15000L;
    public const long SixtySecondsMs = 60000L;
    public const long FourMinutesMs = 240000L;
    public const long TenMinutesMs = 600000L;
    public const int WidthFloor = 640;
    public const int HeightFloor = 300;
    public const int WideLimit = 4000;
    public const int MaxBufferBytes = 32768;
    public const int MinBufferBytes = 8192;
    public const int PixelBudget = 518400;
    public const long TenSecondsMs = 10000L;
    public const long OneSecondMs = 1000L;
    public const long TwentySecondsMs = 20000L;
    public const double SmallStep = 0.2;
    public const double TinyStep = 0.1;
    public const long FiveSecondsMs = 5000L;
    public const int MaxFps = 15;
    public const long ThirtySecondsMs = 30000L;
    public const long ShortPenaltyMs = 1500L;
    public const int ZeroLevel = 0;
    public const int OneLevel = 1;
    public const long FifteenSecondsDelay = 15000L;
    public const long MinuteDelay = 60000L;
    public const int TwoLevel = 2;
    public const int FourLevel = 4;
    public const int SixLevel = 6;
    public const double HalfFactor = 0.5;
    public const double OneAndHalfFactor = 1.5;
    public const long HoldThirtyMs = 30000L;
    public const long RecoverThirtyMs = 30000L;
    public const int TwentyLevel = 20;

    /// <summary>
    /// The short window halves from 12 to 6 only while active with a positive count; an inactive
    /// state or a zero or negative count keeps the full 12.
    /// </summary>
    public static int ResolveShortCap(bool active, int count)
    {
        if (!active || count <= 0) return ShortWindow;
        return SixSeconds;
    }

    /// <summary>
    /// The result is never below 640. A positive limit only lowers a width above 640, and never
    /// below 640, so a limit of 500 still yields 640.
    /// </summary>
    public static int ClampWidth(int width, int limit)
    {
        int clamped = Math.Max(WidthFloor, width);
        if (clamped > WidthFloor && limit > 0)
            clamped = Math.Max(WidthFloor, Math.Min(clamped, limit));
        return clamped;
    }

    /// <summary>
    /// Scales a byte budget by how far the frame exceeds 518400 pixels. For example, 1920x1080 is
    /// 2073600 pixels, a ratio of 4, so 20000 bytes becomes min(65536, 80000) = 65536. Budgets
    /// already above 65536 come back unchanged, and frames within the budget or non-positive inputs
    /// return bytes as given.
    /// </summary>
    public static int ScaleForPixels(int bytes, int width, int height)
    {
        if (bytes <= 0 || width <= 0 || height <= 0) return bytes;
        double ratio = (double)width * height / PixelBudget;
        if (ratio <= 1d) return bytes;
        return (int)Math.Min((double)Math.Max(bytes, 65536), bytes * ratio);
    }

    /// <summary>
    /// A change counts only when it is at least 10% of a positive current value. A non-positive
    /// current accepts any different candidate.
    /// </summary>
    public static bool IsSizeChanged(int current, int candidate)
        => candidate != current && (current <= 0 || Math.Abs(candidate - current) >= current * TinyStep);

    public static bool CanGrowNow(bool enabled, bool allowed, bool forced, int steps)
    {
        if (!enabled || !allowed) return false;
        return forced || steps >= MinStepCount;
    }

    public static bool IsAllowed(bool enabled, bool allowed, bool forced, int steps, int samples)
        => CanGrowNow(enabled, allowed, forced, steps) || enabled && allowed && samples >= MinSamples;

    public static bool IsAllowedDefault(bool enabled, bool allowed, bool forced, int steps, int samples, int window)
        => IsAllowedWithMin(enabled, allowed, forced, steps, samples, window, ShortWindow);

    public static bool IsAllowedWithMin(bool enabled, bool allowed, bool forced, int steps, int samples,
        int window, int minWindow)
        => IsAllowed(enabled, allowed, forced, steps, samples) ||
           enabled && allowed && window > 0 && window >= minWindow;

    /// <summary>
    /// Shrinking needs at least two samples with fewer than half of them good. For example, 1 good
    /// out of 3 passes, but 2 out of 4 does not.
    /// </summary>
    public static bool IsShrinkAllowed(bool enabled, int total, int good)
        => enabled && total >= MinSamples && good * 2 < total;

    public static bool IsShrinkAllowedCheck(bool enabled, int total, int good)
        => IsShrinkAllowed(enabled, total, good);

    public static bool IsNotBoth(bool first, bool second) => !first || !second;

    public static double DelayFor(int dimension)
    {
        if (dimension < MaxDimension) return LowerRatio;
        return UpperRatio;
    }

    /// <summary>
    /// When the ratio is at or above 0.75, the cutoff drops from 3000 to 2250, so a dimension
    /// between 2250 and 2999 gets 0.75 instead of 0.5.
    /// </summary>
    public static double DelayForRatio(int dimension, double ratio)
    {
        if (ratio >= UpperRatio)
            return dimension < MidDimension ? LowerRatio : UpperRatio;
        return DelayFor(dimension);
    }

    public static bool IsAboveThreshold(long elapsedMs) => elapsedMs >= FifteenSecondsMs;

    /// <summary>
    /// Backoff doubles per failure from 60s and is capped at 240s: 0 failures give 60s, 1 gives
    /// 120s, and 2 or more give 240s. The shift is capped at 3 so the left shift stays small.
    /// </summary>
    public static long TimeoutFor(int failures)
    {
        if (failures <= 0) return SixtySecondsMs;
        int shift = Math.Min(failures, MinStepCount);
        return Math.Min(FourMinutesMs, SixtySecondsMs << shift);
    }

    public static bool IsWithinTimeout(long elapsedMs, int failures)
        => elapsedMs >= 0L && elapsedMs < TimeoutFor(failures);

    /// <summary>
    /// After a clean run of at least 30s elapsed and 30s stable, the timeout stops being skipped,
    /// even though the elapsed time is still inside the 60s window.
    /// </summary>
    public static bool ShouldSkipTimeout(long elapsedMs, int failures, long stableMs)
    {
        if (failures == 0 && elapsedMs >= ThirtySecondsMs && stableMs >= ThirtySecondsMs) return false;
        return IsWithinTimeout(elapsedMs, failures);
    }

    public static bool HasRecentTrigger(bool first, bool second, long elapsedMs, int failures, long stableMs)
        => (first || second) && ShouldSkipTimeout(elapsedMs, failures, stableMs);

    public static long ExtendedDelay(bool active, long delayMs, long lastMs)
    {
        if (!active) return delayMs;
        return AgentPipeClient.BackoffRules.ExtendDelay(true, delayMs, lastMs);
    }

    /// <summary>
    /// A penalized delay is pushed to at least lastMs + 1.5s, and only when a last value exists. A
    /// zero lastMs leaves the delay as given.
    /// </summary>
    public static long NextDelay(bool active, bool penalized, long delayMs, long lastMs)
    {
        if (!active) return delayMs;
        if (!penalized) return ExtendedDelay(true, delayMs, lastMs);
        if (lastMs == 0L) return delayMs;
        long penaltyMs = lastMs + ShortPenaltyMs;
        return penaltyMs > delayMs ? penaltyMs : delayMs;
    }

    public static bool IsStaleAfter(long elapsedMs, int failures, long stableMs)
        => failures == 0 && elapsedMs >= ThirtySecondsMs && stableMs >= ThirtySecondsMs;

    public static int SizeBucket(int dimension, int level)
    {
        if (level == OneLevel)
            return dimension >= MidDimension ? 1 : 0;
        return dimension >= MaxDimension ? 1 : 0;
    }

    public static bool IsAboveFifteen(long elapsedMs) => elapsedMs >= FifteenSecondsMs;

    /// <summary>
    /// A negative current always yields 1. While in state 1, the result stays 1 for 15s after a
    /// change. Leaving any other state needs 60s since start and 15s since the last change.
    /// </summary>
    public static int DecideAdjust(int current, int requested, long sinceChangeMs, long sinceStartMs)
    {
        if (current < 0) return 1;
        if (requested == current) return current;
        if (current == 1) return sinceChangeMs < FifteenSecondsMs ? 1 : 0;
        if (sinceStartMs < SixtySecondsMs || sinceChangeMs < FifteenSecondsMs) return 0;
        return 1;
    }

    public static double RatioFor(int level) => level != OneLevel ? LowerRatio : UpperRatio;

    /// <summary>
    /// Halving never drops below 4 frames per second. The cap is 24 at level 1 and 15 otherwise,
    /// and a non-positive fps returns the cap itself.
    /// </summary>
    public static int CapFor(int fps, bool halve, int level)
    {
        int cap = level == OneLevel ? TwentyFourSteps : FifteenSteps;
        if (fps <= 0) return cap;
        int value = halve ? Math.Max(FourLevel, fps / 2) : fps;
        return Math.Max(1, Math.Min(cap, value));
    }

    public static bool IsRatioOk(int width, double ratio) => IsRatioBelow(width, ratio, WidthFloor);

    public static bool IsRatioBelow(int width, double ratio, int floor)
        => ratio <= LowerRatio || width > 0 && width * UpperRatio < floor;

    public static int CapForFlags(bool first, bool second) => ScaleFactor(first, second, 48);

    public static int ScaleFactor(bool first, bool second, int limit)
    {
        if (!(first && second)) return TwoLevel;
        return FourLevel + Diagnostics.SizeSteps.StepsFor(limit);
    }

    public static int StepSize(int level, int demand, int capacity, int samples, int minSamples)
        => StepSizeFull(level, demand, capacity, samples, minSamples, TwoLevel, false);

    public static int StepSizeFull(int level, int demand, int capacity, int samples, int minSamples,
        int maxLevel, bool allowAboveTwo)
    {
        maxLevel = Math.Clamp(maxLevel, TwoLevel, SixLevel);
        int growLimit = allowAboveTwo ? maxLevel : TwoLevel;
        level = Math.Clamp(level, 1, maxLevel);
        if (demand <= 0 || capacity <= 0) return level;
        if (samples >= minSamples && demand * 4L > capacity * 5L)
            return Math.Max(level, Math.Min(growLimit, level + 1));
        if (level > 1 && demand * 2L < capacity)
            return level - 1;
        return level;
    }

    public static int ClampedBudget(int value, int steps)
        => Diagnostics.SizeSteps.GrowTo(value, Math.Clamp(steps, 1, SixLevel), 63);

    public static int BudgetFor(int value) => Diagnostics.SizeSteps.GrowSteps(value, 1);

    public static (int, int) ScaledSize(int width, int height, int sourceWidth, int sourceHeight, double scale)
        => ComputeSize(width, height, sourceWidth, sourceHeight, scale, WidthFloor);

    /// <summary>
    /// Sizes are rounded down to even values (&amp; -2) and never below 2. The width is kept at or
    /// above minWidth when the base allows it. For example, 1920x1080 at scale 0.25 gives 480 wide,
    /// below 640, so the factor becomes 640/1920 and the result is 640x360.
    /// </summary>
    public static (int, int) ComputeSize(int width, int height, int sourceWidth, int sourceHeight,
        double scale, int minWidth)
    {
        int baseWidth = width > 0 ? width : sourceWidth;
        int baseHeight = height > 0 ? height : sourceHeight;
        if (baseWidth <= 0 || baseHeight <= 0) return (0, 0);
        // When a minimum above 640 is requested and the base is narrower than it, the source is
        // fitted to that width instead, and never upscaled past the source.
        if (minWidth > WidthFloor && baseWidth < minWidth && sourceWidth > baseWidth && sourceHeight > 0)
        {
            double fit = Math.Min(1d, (double)minWidth / sourceWidth);
            return (Math.Max(2, (int)(sourceWidth * fit) & -2), Math.Max(2, (int)(sourceHeight * fit) & -2));
        }
        double factor = Math.Clamp(scale, TinyStep, 1d);
        if (baseWidth * factor < minWidth)
            factor = Math.Min(1d, (double)minWidth / baseWidth);
        int scaledWidth = (int)(baseWidth * factor) & -2;
        int scaledHeight = (int)(baseHeight * factor) & -2;
        return (Math.Max(2, scaledWidth), Math.Max(2, scaledHeight));
    }

    /// <summary>
    /// The payload target is 85% of the measured value, or 2000 when nothing is measured. For
    /// example, 1500 becomes 1275. It is then clamped to 300 through the limit, or 4000 when no
    /// limit is given, and the ceiling never goes below 300.
    /// </summary>
    public static int MaxPayload(int measured, int limit)
    {
        int target = measured > 0 ? measured * 85 / 100 : 2000;
        int ceiling = Math.Max(HeightFloor, Math.Min(WideLimit, limit > 0 ? limit : WideLimit));
        return Math.Clamp(target, HeightFloor, ceiling);
    }

    public static int ConcurrencyFor(int fps, bool halve) => ConcurrencyForLevel(fps, halve, 0);

    public static int ConcurrencyForLevel(int fps, bool halve, int dimension)
    {
        int cap = dimension >= MaxDimension ? TwentyFourSteps : FifteenSteps;
        if (fps <= 0) return cap;
        int value = halve ? Math.Max(FourLevel, fps / 2) : fps;
        return Math.Max(1, Math.Min(cap, value));
    }

    /// <summary>
    /// Once a positive current exists, a new value must wait 5s and differ by at least 20%. For
    /// example, from 100 it needs 80 or less, or 120 or more.
    /// </summary>
    public static bool IsDeltaSignificant(int current, int candidate, long elapsedMs)
    {
        if (current <= 0) return candidate > 0;
        if (elapsedMs < FiveSecondsMs) return false;
        return Math.Abs(candidate - current) >= current * SmallStep;
    }

    /// <summary>
    /// The ratio always stays in [0.5, 1], and a non-positive ratio means 1. Only sustained demand
    /// above 1.5 times capacity, with enough samples, cuts it by a quarter. RatioStep reverses that
    /// cut: 0.75 goes back to 1.
    /// </summary>
    public static double ClampRatio(double ratio, int demand, int capacity, int samples, int minSamples,
        int count, bool enabled)
    {
        ratio = Math.Clamp(ratio <= 0d ? 1d : ratio, HalfFactor, 1d);
        if (!enabled || demand <= 0 || capacity <= 0) return ratio;
        if (samples < minSamples || count < MinSamples) return ratio;
        if (demand <= capacity * OneAndHalfFactor) return ratio;
        return Math.Max(HalfFactor, Math.Round(ratio * UpperRatio, 4));
    }

    public static double RatioStep(double ratio) => Math.Min(1d, Math.Round(ratio / UpperRatio, 4));

    public static bool IsRatioStable(bool active, bool forced, long elapsedMs)
        => active && (forced || elapsedMs < ThirtySecondsMs);

    /// <summary>
    /// The percent is capped at 90, so the value must fall to at least 10% of the reference. For
    /// example, a reference of 1000 at 20% requires a value of 800 or less.
    /// </summary>
    public static bool IsBelowPercent(int value, int reference, int percent)
    {
        if (reference <= 0 || value >= reference) return false;
        if (percent <= 0) return true;
        return value <= reference * (100 - Math.Min(percent, 90)) / 100d;
    }

    /// <summary>
    /// An empty collection yields 0, not 1.
    /// </summary>
    public static int AllMatch(bool enabled, IReadOnlyCollection<int> values)
    {
        if (!enabled || values.Count <= 0 || !values.All(v => v == 1)) return 0;
        return 1;
    }

    /// <summary>
    /// A non-positive size is treated as the 32768 maximum, so halving it gives 16384. Results
    /// never go below 8192.
    /// </summary>
    public static int HalfBuffer(int bytes) => Math.Max(MinBufferBytes, (bytes <= 0 ? MaxBufferBytes : bytes) / 2);

    /// <summary>
    /// Doubling is bounded to the range 16384 through 32768, since input is first raised to 8192.
    /// </summary>
    public static int DoubleBuffer(int bytes) => Math.Min(MaxBufferBytes, Math.Max(MinBufferBytes, bytes) * 2);
}

/// <summary>
/// Guard for one send-buffer cap candidate: growth is held down by a recent shrink, and
/// back-to-back growth waits out its interval, so a link alternating between its ceilings can't be
/// ratcheted up and down every few seconds.
/// </summary>
internal sealed class ChangeGate2
{
    public const int StepBytes = 24 * 1024;
    public const long HoldTicksMs = 5000L;
    public const long GrowTicksMs = 15000L;
    public const long HoldTicksAlias = 5000L;
    public const int LargeDropBytes = 96 * 1024;
    /// <summary>
    /// A quarter of long.MinValue keeps nowMs minus an unset stamp from overflowing, while still
    /// reading as "long ago", so the first change is never held.
    /// </summary>
    private const long NoTime = long.MinValue / 4;

    public bool Evaluate(int currentBytes, int candidateBytes, long nowMs)
    {
        if (candidateBytes == currentBytes) return false;
        if (candidateBytes < currentBytes)
        {
            // Small shrinks under 24KB are ignored only while the candidate stays above 64KB.
            // Dropping to 64KB or below always passes both shrink checks.
            if (currentBytes - candidateBytes < StepBytes && candidateBytes > 65536) return false;
            // A shrink of 96KB or more bypasses the 5s hold, because such a large drop is treated
            // as urgent.
            if (candidateBytes > 65536 && currentBytes - candidateBytes < LargeDropBytes &&
                nowMs - LastChangeMs < HoldTicksAlias) return false;
            // A shrink blocks growth for 5s, which stops the value from bouncing between ceilings.
            LastShrinkMs = nowMs;
            LastChangeMs = nowMs;
            return true;
        }
        // Growth must be a full 24KB step, at least 5s after a shrink and 15s after the previous
        // growth.
        if (candidateBytes - currentBytes < StepBytes) return false;
        if (nowMs - LastShrinkMs < HoldTicksAlias) return false;
        if (nowMs - LastGrowthMs < GrowTicksMs) return false;
        LastGrowthMs = nowMs;
        LastChangeMs = nowMs;
        return true;
    }

    /// <summary>Explains a receive-buffer candidate that remains held; empty when Evaluate would accept it.</summary>
    public string Explain(int currentBytes, int candidateBytes, long nowMs)
    {
        // The checks here must stay in the same order and use the same thresholds as Evaluate.
        // Otherwise the reason text will describe a different decision.
        if (candidateBytes == currentBytes) return "";
        if (candidateBytes < currentBytes)
        {
            if (currentBytes - candidateBytes < StepBytes && candidateBytes > 65536)
                return $"shrink of {(currentBytes - candidateBytes) / 1024}KB is below" +
                    $" the {StepBytes / 1024}KB step";
            if (candidateBytes > 65536 && currentBytes - candidateBytes < LargeDropBytes &&
                nowMs - LastChangeMs < HoldTicksAlias)
                return $"shrink of {(currentBytes - candidateBytes) / 1024}KB held " +
                    $"{(nowMs - LastChangeMs) / 1000.0:F1}s after the last change " +
                    $"(needs {HoldTicksAlias / 1000}s, or {LargeDropBytes / 1024}KB to be urgent)";
            return "";
        }
        if (candidateBytes - currentBytes < StepBytes)
            return $"growth of {(candidateBytes - currentBytes) / 1024}KB is below the" +
                $" {StepBytes / 1024}KB step";
        if (nowMs - LastShrinkMs < HoldTicksAlias)
            return $"growth held down {(nowMs - LastShrinkMs) / 1000.0:F1}s after a shrink" +
                $" (needs {HoldTicksAlias / 1000}s)";
        if (nowMs - LastGrowthMs < GrowTicksMs)
            return $"growth {(nowMs - LastGrowthMs) / 1000.0:F1}s after the last one" +
                $" (needs {GrowTicksMs / 1000}s)";
        return "";
    }

    /// <summary>
    /// Stamp records a shrink externally, so growth is held for the next 5s.
    /// </summary>
    public void Stamp(long nowMs) { LastShrinkMs = nowMs; LastChangeMs = nowMs; }
    public void Reset()
    {
        LastShrinkMs = LastGrowthMs = LastChangeMs = NoTime;
        disconnects.Clear();
        lastTrouble = default;
    }

    /// <summary>
    /// The same hold for a rate: a cut always passes and holds growth for 5s; an urgent rise
    /// passes at once.
    /// </summary>
    public bool TryAccept(int current, int target, long nowMs, bool urgent)
    {
        if (target == current) return false;
        if (target > current && !urgent && nowMs - LastShrinkMs < HoldTicksMs) return false;
        if (target < current) LastShrinkMs = nowMs; else LastGrowthMs = nowMs;
        LastChangeMs = nowMs;
        return true;
    }

    /// <summary>
    /// The gate also keeps the evidence that the host itself collapsed rather than one link: shared
    /// keyframe trouble and viewers' ICE dropping together within CollapseWindowMs.
    /// </summary>
    public const long CollapseWindowMs = 10000L;
    private readonly Dictionary<string, long> disconnects = new();
    private (long Tick, int Troubled, int Connected) lastTrouble;

    public void Record(long nowMs, int troubled, int connected) => lastTrouble = (nowMs, troubled, connected);

    public void Record(string viewerId, long nowMs) => disconnects[viewerId] = nowMs;

    /// <summary>What shows a host collapse now, or null when nothing does.</summary>
    public string? Describe(long nowMs)
    {
        var recent = disconnects.Values.Where(t => nowMs - t < CollapseWindowMs).ToList();
        if (recent.Count >= 2)
            return $"{recent.Count} viewers' ICE disconnected within {(recent.Max() - recent.Min()) / 1000.0:F1}s";
        if (lastTrouble.Tick != 0 && nowMs - lastTrouble.Tick < CollapseWindowMs
            && lastTrouble.Connected >= 2 && lastTrouble.Troubled >= lastTrouble.Connected)
            return $"all {lastTrouble.Connected} viewers in keyframe trouble";
        return null;
    }

    private long LastShrinkMs = NoTime;
    private long LastGrowthMs = NoTime;
    private long LastChangeMs = NoTime;
}

internal static class BandwidthEstimator
{
    public const int DefaultCeiling = 65536;
    public const double OverheadFactor = 1.75;
    public const int MaxPacketHint = 37449;
    public const int MinFactorPercent = 5;
    public const int MaxEstimateKbps = 800;
    public const int MinEstimateKbps = 400;
    public const int DefaultBitrate = 262144;
    public const double MaxRatio = 2d;
    public const double LowRatio = 0.25;
    public const double LossHigh = 0.02;
    public const double LossLow = 0.005;
    public const int FloorBytes = 16384;

    public static string KindName(StreamStage kind) => kind switch
    {
        StreamStage.Value0 => "noestimate",
        StreamStage.Value1 => "resync",
        StreamStage.Value2 => "loss",
        StreamStage.Value3 => "capacity",
        StreamStage.Value4 => "ceiling",
        StreamStage.Value5 => "base",
        StreamStage.Value6 => "unproven",
        StreamStage.Value7 => "carry",
        _ => "unknown",
    };

    /// <summary>
    /// The conversion is delivered times 31.25. For example, 1000 bytes gives 31250.
    /// </summary>
    public static double KbpsFromBytes(int delivered)
        => delivered > 0 ? delivered * 1000d * LowRatio / 8d : 0d;

    public static int EstimateDefault(int delivered, double loss, int current, double ratio = 0d)
        => Estimate(delivered, loss, current, ratio, out _);

    /// <summary>
    /// Any missing delivery, a ratio of 2 or more, or excess loss falls back to the floor budget.
    /// Otherwise the rate is clamped between floor and ceiling, and the returned kind records which
    /// rule decided.
    /// </summary>
    public static int Estimate(int delivered, double loss, int current, double ratio, out StreamStage kind)
    {
        int floor = AgentPipeClient.TuningDefaults.KeyFrameTargetBytes;
        int ceiling = Math.Max(floor, AgentPipeClient.TuningDefaults.KeyFrameMaxTargetBytes);
        if (delivered <= 0)
        {
            kind = StreamStage.Value0;
            return floor;
        }
        if (ratio >= MaxRatio)
        {
            kind = StreamStage.Value1;
            return floor;
        }
        // Loss tolerance is stricter at the floor (below 0.5%) than above it (below 2%), so
        // recovery from the floor needs a cleaner link.
        if (!(current > floor ? loss < LossHigh : loss < LossLow))
        {
            kind = StreamStage.Value2;
            return floor;
        }
        double estimate = KbpsFromBytes(delivered);
        kind = estimate >= ceiling ? StreamStage.Value4
             : estimate <= floor ? StreamStage.Value5
             : StreamStage.Value3;
        return (int)Math.Clamp(estimate, (double)floor, (double)ceiling);
    }

    public static int EstimateWithCeiling(int bytes, int intervalMs) => EstimateWithFactor(bytes, intervalMs, DefaultCeiling);

    public static int EstimateWithFactor(int bytes, int intervalMs, int ceiling)
        => EstimateFromRate(bytes, intervalMs, ceiling, OverheadFactor);

    /// <summary>
    /// With the default ceiling 65536 and factor 1.75, 100000 bytes over 1000ms gives 65536/1.75 =
    /// 37449, times 8 over 100000, times 100, which is about 300. Results are clamped to 5 through
    /// 800, and invalid input returns 400.
    /// </summary>
    public static int EstimateFromRate(int bytes, int intervalMs, int ceiling, double factor)
    {
        if (bytes <= 0 || intervalMs <= 0) return MinEstimateKbps;
        double rate = bytes * 1000d / intervalMs;
        if (rate <= 0d) return MinEstimateKbps;
        double overhead = factor > 0d ? factor : OverheadFactor;
        return Math.Clamp((int)Math.Round(ceiling / overhead * 8d / rate * 100d), MinFactorPercent, MaxEstimateKbps);
    }

    /// <summary>
    /// The value is rounded down to a 16KB multiple but never below the minimum budget. For
    /// example, 50000 becomes 49152.
    /// </summary>
    public static int FloorFor(int value)
    {
        int floor = AgentPipeClient.TuningDefaults.KeyFrameTargetBytes;
        if (value <= floor) return floor;
        int step = FloorBytes;
        int rounded = value / step * step;
        return Math.Max(floor, rounded);
    }

    /// <summary>
    /// This takes the given percent of the byte rate per second, then divides by 8. Non-positive
    /// input yields 0.
    /// </summary>
    public static int BytesFor(int bytes, int intervalMs, int percent)
    {
        if (bytes <= 0 || intervalMs <= 0) return 0;
        return (int)(bytes * 1000d / intervalMs * percent / 100d / 8d);
    }
}

internal static class ChangeDetector
{
    public const int ChangePercent = 25;

    /// <summary>True when <paramref name="candidate"/> is a meaningful change from <paramref name="current"/>.</summary>
    public static bool HasSignificantChange(int current, int candidate, int threshold, int observed)
    {
        if (current <= 0) return true;
        if (candidate <= 0) return false;
        if (candidate == current) return false;
        if (observed < threshold) return true;
        return Math.Abs((long)candidate - current) * 100L / current > ChangePercent;
    }
}

internal static class ConcurrencyLimits
{
    public const int DefaultStreams = 48;
    public const int MinStreams = 2;
    public const int MaxStreams = 4;
    public const int MaxFrameCount = 200;
    public const int ByteCap = 16384;
    public const int ByteCapAlias = 16384;

    public static int ThreadsFor(int value, bool wide, bool enabled) => ThreadsForWindow(value, wide, enabled, 0);

    public static int ThreadsForWindow(int value, bool wide, bool enabled, int target)
    {
        if (!enabled || value <= 0) return 0;
        if (wide && target > DefaultStreams)
            return Diagnostics.SizeSteps.GrowTo(value, Diagnostics.SizeSteps.StepsNeeded(value, target), target);
        return Diagnostics.SizeSteps.GrowSteps(value, wide ? MaxStreams : MinStreams);
    }

    /// <summary>
    /// The buffer holds 200ms of data at the bitrate, rounded down to 16KB multiples, and is
    /// bounded by 16384 and max(limit, 16384). For example, 5000 kbps gives 125000 bytes, which
    /// becomes 114688. With no bitrate, it is min(65536, max(limit, 16384)).
    /// </summary>
    public static int BufferFor(int bitrateKbps, int limit)
    {
        if (bitrateKbps <= 0)
            return Math.Min(65536, Math.Max(limit, ByteCap));
        return (int)Math.Clamp(bitrateKbps * 1000L / 8L * MaxFrameCount / 1000L / ByteCap * ByteCap,
            ByteCap, (long)Math.Max(limit, ByteCap));
    }
}
