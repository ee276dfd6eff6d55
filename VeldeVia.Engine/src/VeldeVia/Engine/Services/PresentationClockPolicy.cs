/*
 * Limits how much elapsed time a presentation clock credits per step: short gaps are capped, while
 * idle periods and long pauses pass through in full.
 */
using System;

namespace VeldeVia.Engine.Services;

public static class PresentationClockPolicy
{
    public const double PauseThresholdMs = 500.0;
    public const double LateFrameMultiple = 1.5;
    public const double MinCapMs = 50.0;

    /// <summary>
    /// Example: at 30 fps the cap is 1500/30 = 50 ms; at 60 fps, 25 ms is raised to the 50 ms
    /// floor; 0 fps is treated as 1.
    /// </summary>
    public static double CapMs(int declaredFps) => Math.Max(MinCapMs, 1500.0 / Math.Max(1, declaredFps));

    public static double CreditMs(double elapsedMs, int declaredFps, bool idle = false)
    {
        if (elapsedMs <= 0.0) return 0.0;
        // Gaps of 500 ms or more count as pauses and are credited uncapped.
        if (idle || elapsedMs >= PauseThresholdMs) return elapsedMs;
        return Math.Min(elapsedMs, CapMs(declaredFps));
    }

    public static double KeyFrameCreditMs(double creditMs, int declaredFps, bool capKeyFrame)
    {
        if (!capKeyFrame || creditMs <= 0.0) return creditMs;
        return Math.Min(creditMs, CapMs(declaredFps));
    }
}
