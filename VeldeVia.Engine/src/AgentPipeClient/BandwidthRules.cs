/*
 * Pure decision helpers for bitrate adaptation that keep no state. EstimateBitrate derives an
 * estimate from throughput samples. CanRecover, ShouldHold and IsSettled gate state changes on
 * flags, counts and elapsed milliseconds. IsBelowTarget compares actual against target, using a
 * threshold that depends on whether the rate was already raised.
 */
using System;
using System.Collections.Generic;

namespace AgentPipeClient;

/// <summary>
/// Threshold rules for bitrate estimation and adaptation.
/// </summary>
internal static class BandwidthRules
{
    public const double ProbeDivisor = 0.6;
    public const double ProbeHeadroom = 1.2;
    public const double LowerThreshold = 0.97;
    public const double UpperThreshold = 1.05;
    public const long SettleMs = 3000;
    public const long StaleMs = 20000;
    public const long MinSampleMs = 5000;

    /// <summary>
    /// Estimates a bitrate from the positive samples, capped by
    /// <paramref name="ceiling"/>. Returns 0 when there are too few samples
    /// or the estimate does not clear the smallest sample by the headroom.
    /// </summary>
    public static int EstimateBitrate(int ceiling, IReadOnlyList<int> samples, int sampleCount)
    {
        if (sampleCount < 2 || ceiling <= 0)
        {
            return 0;
        }

        // Zero marks that no positive sample has been seen yet, so non-positive samples never set
        // min or max.
        var min = 0;
        var max = 0;
        foreach (var sample in samples)
        {
            if (sample <= 0)
            {
                continue;
            }

            if (min == 0 || sample < min)
            {
                min = sample;
            }

            if (sample > max)
            {
                max = sample;
            }
        }

        if (min == 0)
        {
            return 0;
        }

        // With ceiling 5000 and samples 1000 and 2000, min/0.6 is about 1666, so the estimate is
        // 1666; that clears 1000 × 1.2 and is returned. Samples 1000 and 1100 give 1100, which is
        // below 1200, so the result is 0.
        var estimate = Math.Min(ceiling, Math.Min((long)max, (long)(min / ProbeDivisor)));
        if (estimate < min * ProbeHeadroom)
        {
            return 0;
        }

        return (int)estimate;
    }

    public static bool CanRecover(bool active, bool confirmed, long sinceChangeMs, long sinceConfirmMs)
    {
        if (active)
        {
            return confirmed || sinceConfirmMs < StaleMs;
        }

        return confirmed && sinceChangeMs >= SettleMs;
    }

    public static bool ShouldHold(bool active, int count, bool blocked)
    {
        return active && count >= 2 && !blocked;
    }

    public static bool IsSettled(bool active, long elapsedMs)
    {
        return !active || elapsedMs >= MinSampleMs;
    }

    public static bool IsBelowTarget(bool raised, int actual, int target, bool enabled)
    {
        if (!enabled || actual <= 0 || target <= 0)
        {
            return false;
        }

        // For target 1000, the rate counts as low below 970 before it is raised, but below 1050
        // once raised.
        if (!raised)
        {
            return actual < target * LowerThreshold;
        }

        return actual < target * UpperThreshold;
    }
}
