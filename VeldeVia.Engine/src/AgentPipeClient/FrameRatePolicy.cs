namespace AgentPipeClient;

/// <summary>The frame-rate cap a host on battery runs under.</summary>
internal static class FrameRatePolicy
{
    /// <summary>The cap applies on battery while the setting asks for it.</summary>
    public static bool CapsOnBattery(bool onBattery, bool reduceOnBattery) => onBattery && reduceOnBattery;

    public static int BatteryCap(int ceilingFps, bool onBattery, bool reduceOnBattery)
        => CapsOnBattery(onBattery, reduceOnBattery) ? Math.Min(ceilingFps, TuningDefaults.BatteryFpsCap) : ceilingFps;

    /// <summary>
    /// The battery limit to report (0 when the battery doesn't limit) and how many fps below the
    /// ceiling the rate was trimmed while battery saver or the battery trim is on.
    /// </summary>
    public static (int Limit, int Step) ResolveBatteryFps(bool batteryLimited, int ceilingFps, bool saverOn, bool trimActive,
        bool belowAsk, int targetFps)
    {
        int limit = batteryLimited ? ceilingFps : 0;
        int step = (saverOn || trimActive) && belowAsk ? Math.Max(0, ceilingFps - targetFps) : 0;
        return (limit, step);
    }
}
