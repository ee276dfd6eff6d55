using Activity;

namespace AgentPipeClient;

/// <summary>
/// The degradation tiers the host streams at, from the rate it can send: Value0 full, Value1
/// smooth (fewer frames), Value2 reduced, Value3 minimal. A tier holds for the tier dwell.
/// </summary>
internal static class DegradationTierText
{
    public const int SmoothKbps = 1500;
    public const int ReducedKbps = 800;
    public const int MinimalKbps = 400;

    /// <summary>
    /// The tier the rate calls for. A still screen nobody controls is judged one tier better, and
    /// a change waits for the tier dwell since the last one.
    /// </summary>
    public static ProbeMode Evaluate(int targetKbps, double staticFraction, bool anyControl, ProbeMode current,
        ref long lastChangeTick, long now)
    {
        int tier = targetKbps >= SmoothKbps ? 0 : targetKbps >= ReducedKbps ? 1 : targetKbps >= MinimalKbps ? 2 : 3;
        if (tier > 0 && !anyControl && staticFraction >= 0.9) tier--;
        var next = (ProbeMode)tier;
        if (next == current || lastChangeTick != 0 && now - lastChangeTick < TuningDefaults.TierDwellMs) return current;
        lastChangeTick = now;
        return next;
    }

    public static bool IsReduced(ProbeMode tier) => tier != ProbeMode.Value0;

    /// <summary>The frame-rate cap of the tier; 0 means none.</summary>
    public static int FpsCap(ProbeMode tier) => tier switch
    {
        ProbeMode.Value1 => 30,
        ProbeMode.Value2 => 15,
        ProbeMode.Value3 => 8,
        _ => 0
    };

    public static string Label(ProbeMode tier) => tier switch
    {
        ProbeMode.Value1 => "smooth",
        ProbeMode.Value2 => "reduced",
        ProbeMode.Value3 => "minimal",
        _ => "full"
    };

    public static string Reason(ProbeMode tier) => tier switch
    {
        ProbeMode.Value0 => "the link carries full quality",
        _ => $"the link carries less than {(tier == ProbeMode.Value1 ? SmoothKbps : tier == ProbeMode.Value2 ? ReducedKbps : MinimalKbps)} kbps"
    };

    /// <summary>The text a viewer shows for the tier.</summary>
    public static string Describe(ProbeMode tier) => FpsCap(tier) > 0
        ? $"{Label(tier)} quality: at most {FpsCap(tier)} fps because {Reason(tier)}"
        : $"{Label(tier)} quality";
}
