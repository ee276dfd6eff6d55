namespace AgentPipeClient;

internal static class FrameThresholds
{
    /// <summary>
    /// True when the viewers see less of the picture than the skip percentage: the part they
    /// don't see isn't worth a frame. A share of zero or less means not measured.
    /// </summary>
    public static bool IsOverBudget(int skipPercent, bool measured, double viewportShare)
        => skipPercent > 0 && measured && viewportShare > 0 && viewportShare * 100d < skipPercent;
}
