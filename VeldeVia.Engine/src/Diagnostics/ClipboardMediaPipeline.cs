/*
 * Small pure helpers that decide when progress is worth reporting and how far a received byte
 * range extends the covered offset.
 */
using VeldeVia.Engine.Services;

namespace Diagnostics;

internal static class ProgressGate
{
    public const long ReportByteThreshold = 10000;

    public static bool ShouldReport(bool force, long pendingBytes)
    {
        return force || pendingBytes >= ReportByteThreshold;
    }
}

internal static class OffsetMath
{
    public const int DefaultIntervalMs = 2000;

    /// <summary>
    /// Example: current 100, start 80, length 50 gives 130. A start of 0 or below, or an empty
    /// length, leaves current unchanged.
    /// </summary>
    public static long AdvanceOffset(long current, long start, int length)
    {
        if (length <= 0 || start <= 0) return current;
        long end = start + length;
        return end > current ? end : current;
    }

    /// <summary>
    /// True once completed, unless exactly one item is pending and not acknowledged.
    /// </summary>
    public static bool ShouldFinalize(bool completed, bool acknowledged, int pendingCount)
    {
        return completed && (acknowledged || pendingCount != 1);
    }
}
