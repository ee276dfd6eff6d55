namespace AgentPipeClient;

internal static class FrameBudget
{
    /// <summary>A cut under a tenth of the current rate is within tolerance.</summary>
    public const double Tolerance = 0.1;

    /// <summary>
    /// Caps the rate at what frames of the mode's size need at this frame rate: the mode's rate at
    /// 30 fps, scaled to the frame rate, never below a tenth of it.
    /// </summary>
    public static int CapWidth(int targetKbps, int modeKbps, int fps)
    {
        if (modeKbps <= 0 || fps <= 0) return targetKbps;
        int cap = Math.Max(modeKbps / 10, (int)((long)modeKbps * fps / 30));
        return Math.Min(targetKbps, cap);
    }

    public static bool ExceedsTolerance(int currentKbps, int targetKbps) => currentKbps - targetKbps > currentKbps * Tolerance;
}
