namespace Activity;

/// <summary>Encode-time arithmetic: the frame rate an encode time sustains, and smoothing.</summary>
internal static class ThrottleMath
{
    public const double SmoothingWeight = 0.2;
    public const int MinFpsStep = 2;

    /// <summary>
    /// The rate the encoder keeps up with at frameMs per frame, at most fps and at least 1. No
    /// measurement leaves fps.
    /// </summary>
    public static int ComputeTargetFps(double frameMs, int fps)
    {
        if (frameMs <= 0 || double.IsNaN(frameMs)) return fps;
        return Math.Max(1, Math.Min(fps, (int)(1000d / frameMs)));
    }

    /// <summary>Moves the average a fifth of the way to the sample; the first sample is taken as is.</summary>
    public static double Smooth(double average, double sample)
        => average <= 0 ? sample : average + (sample - average) * SmoothingWeight;

    /// <summary>As Smooth, but a forced measurement replaces the average.</summary>
    public static double SmoothUnlessForced(double average, double sample, bool forced)
        => forced ? sample : Smooth(average, sample);

    /// <summary>
    /// A change of the held rate passes only when it is at least a step (2 fps, or a tenth of the
    /// ceiling) or reaches the ceiling, so the rate doesn't flap frame to frame.
    /// </summary>
    public static bool ShouldChangeFpsWithFloor(int currentFps, int candidateFps, int ceilingFps)
    {
        if (candidateFps == currentFps) return false;
        return candidateFps >= ceilingFps || Math.Abs(candidateFps - currentFps) >= Math.Max(MinFpsStep, ceilingFps / 10);
    }
}
