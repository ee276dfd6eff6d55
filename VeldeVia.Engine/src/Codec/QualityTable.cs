using System;
using System.Collections.Generic;
using VeldeVia.Shared.Models;

namespace Codec;

internal static class QualityTable
{
    /// <summary>
    /// Unknown levels map to 0, so they never raise a maximum above its floor.
    /// </summary>
    public static int BitrateFor(ViewingQualityLevel level)
    {
        return level switch
        {
            ViewingQualityLevel.Low => 2500,
            ViewingQualityLevel.Medium => 5000,
            ViewingQualityLevel.High => 12000,
            _ => 0,
        };
    }

    public static int FpsFor(ViewingQualityLevel level)
    {
        return level switch
        {
            ViewingQualityLevel.Low => 16,
            ViewingQualityLevel.Medium => 30,
            ViewingQualityLevel.High => 60,
            _ => 0,
        };
    }

    /// <summary>
    /// Values not defined in the enum are skipped. The result is never below the floor.
    /// </summary>
    public static int MaxBitrate(IReadOnlyList<ViewingQualityLevel> levels, int floor)
    {
        int max = floor;
        foreach (ViewingQualityLevel level in levels)
        {
            if (Enum.IsDefined(typeof(ViewingQualityLevel), level))
                max = Math.Max(max, BitrateFor(level));
        }
        return max;
    }

    public static int MaxFps(IReadOnlyList<ViewingQualityLevel> levels, int floor)
    {
        int max = floor;
        foreach (ViewingQualityLevel level in levels)
        {
            if (Enum.IsDefined(typeof(ViewingQualityLevel), level))
                max = Math.Max(max, FpsFor(level));
        }
        return max;
    }
}
