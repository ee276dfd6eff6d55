namespace AgentPipeClient;

/// <summary>
/// The switches and figures the host service reads by its own names: each follows the tuning
/// property that carries the same setting, or holds the host's fixed value where the profile has
/// no such setting.
/// </summary>
internal static partial class TuningDefaults
{
    public static bool AdaptiveViewportEnabled() => ViewportGrowsAtOnce;
    public static bool BacklogAgeFromQueue() => PacedSendAhead;
    public static int BoostMode() => DelayBasedRate ? 2 : 1;
    public static bool CeilingFromReceived() => CeilingFollowsSlowest;
    public static bool CountHoledKeyframes() => LaneEntryOnHoledKeyFrames;
    public static bool CountRequestRate() => LaneOnRate;
    public static int CpuLimitPercent() => 100 - LaneYieldShortfallPct;
    public static int DeliveryDownscaleQuietMs() => 15000;
    public static bool DirectLaneSend() => !LaneEncodeOffCaptureThread;
    public static bool DirectSend() => !PerViewerSend;
    public static bool DownscaleAggressive() => VideoCoarseShrink;
    public static int EvidenceIntervalMs() => SafetyOnEvidence ? 120000 : 0;
    public static bool FastRecovery() => UploadGrowOnProof;
    public static bool FrameSizeCeilingDisabled() => false;
    public static bool HoldCpuLimit() => LaneYieldsToMainEncode;
    public static bool HoledReportSpacing() => LaneUndeliveredThrottled;
    public static bool IsEnabled() => LayersAlwaysOn;
    public static bool IsMonitorSwitchSupported() => ViewerMonitorSwitch;
    public static bool IsSrtpTimingEnabled() => WireSplitTiming;
    public static bool JoinStampEnabled() => SafetyIgnoresShieldedViewers;
    public static bool KeyframeLossCheck() => KeyFrameRepairHold;
    public static int KeyframeQMax() => FloorMaxQuantizer;
    public static bool LaneNeedsCompany() => !LaneOnRateAlone;
    public static bool LayerPattern() => TemporalLayeringMode;
    public static int LoneSuffererInterval() => 2;
    public static int LossRetryHoldMs() => 2000;
    public static int LossRetryThreshold() => LossRetryQuantizerSteps;
    public static int LowPowerThreads() => 1;
    public static int MaxRepairPackets() => NackRepairBudgetBytes / 1150;
    public static bool PerLinkCut() => UploadLossCountsLinks;
    public static bool PreferChannelKeyframes() => KeyFrameTurns;
    public static bool PreferFullerLane() => !LaneGentleTiers;
    public static int QuantizerCurveSteepness() => 0;
    public static bool RememberNetworkUpload() => UploadRekeyOnNetworkChange;
    public static bool RequireLinkLimit() => LaneOnSentRate;
    public static int ReturnBarBase() => 12;
    public static int SharedCeilingDepth() => SharedCeilingSteps;
    public static int SharedCeilingMinViewers() => 2;
    public static bool SharedTroubleDetection() => SharedTroubleKeyFrameNow;
    public static bool ShedDebounce() => CeilingCountsShed;
    public static bool ShedDebounceShort() => MotionExitDwell;
    public static bool SingleLaneWhenCpuLimited() => LaneYieldKeepsTier;
    public static bool SizeFlapGuardEnabled() => FlapPinRenews;
    public static bool SkipLaneDrainCheck() => !ViewerSendOwnership;
    public static int StillScreenIntervalMs() => SafetyStillScreenStretch ? 30000 : 0;
    public static int StillSpeedHoldMs() => EncodeBoundStillSpeed ? 5000 : 0;
    public static bool TemporalShed() => CeilingCountsShed;
    public static bool TemporalShedOnLanes() => LaneGentleTiers;
    public static bool TrackRecentLoss() => DelayCutQuietGuard;
    public static bool UseKeyframeBudget() => LaneBudgetInPlace;
    public static bool UseMedianRate() => SharedFollowsSlower;
    public static bool UseRateCalculator() => HostUploadShare;
    public static bool UseReceivedMedian() => UploadSteadyEvidence;
    public static bool UseSharedRate() => !PerViewerSend;
    public static bool VideoRepairSupported() => RepairOnVideo;
    public static int ViewportSkipPercent() => 0;
    public static bool WarmupPeakEnabled() => EncoderWarmupMs > 0;
}
