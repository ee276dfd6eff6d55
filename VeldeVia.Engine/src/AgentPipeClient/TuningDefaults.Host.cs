namespace AgentPipeClient;

/// <summary>
/// The figures the host service reads that the profile carries no setting for: each holds the
/// host's fixed value, or is worked out from the tuning properties it depends on.
/// </summary>
internal static partial class TuningDefaults
{
    public static int BoostMode() => DelayBasedRate ? 2 : 1;
    public static int CpuLimitPercent() => 100 - LaneYieldShortfallPct;
    public static int DeliveryDownscaleQuietMs() => 15000;
    public static int EvidenceIntervalMs() => SafetyOnEvidence ? 120000 : 0;
    public static bool FrameSizeCeilingDisabled() => false;
    public static int LoneSuffererInterval() => 2;
    public static int LossRetryHoldMs() => 2000;
    public static int LowPowerThreads() => 1;
    public static int MaxRepairPackets() => NackRepairBudgetBytes / 1150;
    public static int QuantizerCurveSteepness() => 0;
    public static bool RememberNetworkUpload() => true;
    public static int ReturnBarBase() => 12;
    public static int SharedCeilingMinViewers() => 2;
    public static int StillScreenIntervalMs() => SafetyStillScreenStretch ? 30000 : 0;
    public static int StillSpeedHoldMs() => EncodeBoundStillSpeed ? 5000 : 0;
    public static bool VideoRepairSupported() => true;
    public static int ViewportSkipPercent() => 0;
    public static bool WarmupPeakEnabled() => EncoderWarmupMs > 0;
}
