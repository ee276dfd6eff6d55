using System.Linq;
using System.Reflection;

namespace AgentPipeClient
{
	/// <summary>
	/// A tuning profile handed out by the server. Every field is optional: an absent field keeps
	/// the value in effect. Switches are integers, where any nonzero value means on.
	/// </summary>
	internal sealed class TuningProfile
	{
		public string Name { get; set; }

		/// <summary>True when the profile sets no field at all.</summary>
		public bool IsEmpty => typeof(TuningProfile).GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(p => p.PropertyType == typeof(int?)).All(p => p.GetValue(this) == null);

		public int? AggregateUplinkCap { get; set; }
		public int? BacklogKeyFrameStep { get; set; }
		public int? BacklogPaceMs { get; set; }
		public int? BatteryFpsCap { get; set; }
		public int? BatteryFrameCap { get; set; }
		public int? CalmReleasesCeiling { get; set; }
		public int? CeilingCountsShed { get; set; }
		public int? CeilingFollowsSlowest { get; set; }
		public int? ClipboardChangeNotice { get; set; }
		public int? ClipboardImageOffUiThread { get; set; }
		public int? CursorSendsPerSecond { get; set; }
		public int? DataChannelSctpGraceMs { get; set; }
		public int? DeferRefinementRebuilds { get; set; }
		public int? DelayBasedRate { get; set; }
		public int? DelayCutQuietGuard { get; set; }
		public int? DocumentEntryKbps { get; set; }
		public int? DocumentExitKbps { get; set; }
		public int? DtlsProgressCapMs { get; set; }
		public int? EncodeBoundStillSpeed { get; set; }
		public int? EncoderQMax { get; set; }
		public int? EncoderWarmupMs { get; set; }
		public int? FastResize { get; set; }
		public int? FlapPinRenews { get; set; }
		public int? FloorMaxQuantizer { get; set; }
		public int? FrameIntegrityCheck { get; set; }
		public int? GoldenRecovery { get; set; }
		public int? GradientBackoffMicros { get; set; }
		public int? HighCeilingFollowsSlowest { get; set; }
		public int? HighCeilingKbps { get; set; }
		public int? HostCollapseCutsUpload { get; set; }
		public int? HostCpuPriority { get; set; }
		public int? HostPaceBudgetKbps { get; set; }
		public int? HostUploadShare { get; set; }
		public int? InPlaceEncoderChanges { get; set; }
		public int? IsolationLane { get; set; }
		public int? KeyFrameDeferralNotice { get; set; }
		public int? KeyFrameEscalationSteps { get; set; }
		public int? KeyFrameMarkAtFirstRequest { get; set; }
		public int? KeyFrameMaxTargetBytes { get; set; }
		public int? KeyFrameOwnCeiling { get; set; }
		public int? KeyFrameRepairHold { get; set; }
		public int? KeyFrameStepOnFreshEvidence { get; set; }
		public int? KeyFrameTargetBytes { get; set; }
		public int? KeyFrameTurns { get; set; }
		public int? LaneBudgetInPlace { get; set; }
		public int? LaneCeilingPastSize { get; set; }
		public int? LaneEncodeOffCaptureThread { get; set; }
		public int? LaneEntryOnHoledKeyFrames { get; set; }
		public int? LaneGentleTiers { get; set; }
		public int? LaneHeldInSharedTrouble { get; set; }
		public int? LaneKeyFrameCreditCap { get; set; }
		public int? LaneMinWidth { get; set; }
		public int? LaneMinimumStay { get; set; }
		public int? LaneOnQueue { get; set; }
		public int? LaneOnRate { get; set; }
		public int? LaneOnRateAlone { get; set; }
		public int? LaneOnSentRate { get; set; }
		public int? LaneRateAtCeiling { get; set; }
		public int? LaneReachableBudget { get; set; }
		public int? LaneRefusedInSharedTrouble { get; set; }
		public int? LaneRequestThrottle { get; set; }
		public int? LaneReturnOnRequests { get; set; }
		public int? LaneShortRequestInterval { get; set; }
		public int? LaneTiers { get; set; }
		public int? LaneUndeliveredThrottled { get; set; }
		public int? LaneYieldKeepsTier { get; set; }
		public int? LaneYieldShortfallPct { get; set; }
		public int? LaneYieldsToMainEncode { get; set; }
		public int? LayersAlwaysOn { get; set; }
		public int? LoneSuffererToLane { get; set; }
		public int? LongPathRepairHoldMs { get; set; }
		public int? LossBackoffHolds { get; set; }
		public int? LossBackoffSkipsFloor { get; set; }
		public int? LossCutNeedsPooledLoss { get; set; }
		public int? LossRetryQuantizerSteps { get; set; }
		public int? LossRetryReleaseBackoff { get; set; }
		public int? LostKeyFrameOnHoledReport { get; set; }
		public int? MaxReorderHoldMs { get; set; }
		public int? MinBitsPerFrame { get; set; }
		public int? MinorChangeFpsCap { get; set; }
		public int? MonitorGoneFallback { get; set; }
		public int? MotionExitDwell { get; set; }
		public int? MotionPressureSustainMs { get; set; }
		public int? MotionReaskCapMs { get; set; }
		public int? MotionReaskWaitsForVerdict { get; set; }
		public int? MotionSpeedFirst { get; set; }
		public int? MotionSpeedFirstSoloOnly { get; set; }
		public int? NackEveryHole { get; set; }
		public int? NackMaxAttempts { get; set; }
		public int? NackReorderGraceMs { get; set; }
		public int? NackRepairBudgetBytes { get; set; }
		public int? NativeEncodeNearUnity { get; set; }
		public int? NativeGrantHoldMs { get; set; }
		public int? NativeHoldShortfallPct { get; set; }
		public int? NeverPaintDamagedFrames { get; set; }
		public int? OvershootCeilingSteps { get; set; }
		public int? PacedSendAhead { get; set; }
		public int? PerViewerSend { get; set; }
		public int? PictureIdAlways { get; set; }
		public int? PointerHandoffMs { get; set; }
		public int? PointerHostHoldMs { get; set; }
		public int? PointerHostIdleHideMs { get; set; }
		public int? QueueAskSpacingMs { get; set; }
		public int? QueueHoldMs { get; set; }
		public int? QuickPasteAlwaysResends { get; set; }
		public int? RealtimeWhenEncodeBound { get; set; }
		public int? ReconnectHoldMs { get; set; }
		public int? ReconnectStartKbps { get; set; }
		public int? RecoveredToastMinMs { get; set; }
		public int? RememberUnderBreak { get; set; }
		public int? RepairOnVideo { get; set; }
		public int? RtpSameTickMinimal { get; set; }
		public int? RttSizedRepairHold { get; set; }
		public int? RuntimeBitrateChange { get; set; }
		public int? RuntimeBitrateLayered { get; set; }
		public int? SafetyIgnoresShieldedViewers { get; set; }
		public int? SafetyOnEvidence { get; set; }
		public int? SafetyStillScreenStretch { get; set; }
		public int? SendBlockedIsCongestion { get; set; }
		public int? SendBlockedToCapacity { get; set; }
		public int? SendMeterSpans { get; set; }
		public int? SharedCeilingSteps { get; set; }
		public int? SharedFollowsSlower { get; set; }
		public int? SharedLinkPacing { get; set; }
		public int? SharedShortRequestInterval { get; set; }
		public int? SharedTroubleKeyFrameNow { get; set; }
		public int? SharedTroubleKeyFrameSpacing { get; set; }
		public int? SignalingWaitsForToken { get; set; }
		public int? StarvedCeilingSteps { get; set; }
		public int? StillKeyFrameRefines { get; set; }
		public int? StreamMinWidth { get; set; }
		public int? StreamRebaseIsLoss { get; set; }
		public int? TemporalLayeringMode { get; set; }
		public int? TemporalLayers { get; set; }
		public int? TierDwellMs { get; set; }
		public int? TransferMaxKbps { get; set; }
		public int? UnfedNeedsControlHeard { get; set; }
		public int? UnfedViewerAfterMs { get; set; }
		public int? UnfedViewerKbps { get; set; }
		public int? UploadBreakMemory { get; set; }
		public int? UploadCutHalvesAtMost { get; set; }
		public int? UploadFurtherCutNeedsUse { get; set; }
		public int? UploadGrowNeedsSendHeadroom { get; set; }
		public int? UploadGrowOnProof { get; set; }
		public int? UploadLateIsCongestion { get; set; }
		public int? UploadLossCountsLinks { get; set; }
		public int? UploadProofAfterCut { get; set; }
		public int? UploadRekeyOnNetworkChange { get; set; }
		public int? UploadRememberHalvesAtMost { get; set; }
		public int? UploadRestartsAfterIdle { get; set; }
		public int? UploadSteadyEvidence { get; set; }
		public int? VideoCoarseShrink { get; set; }
		public int? ViewerBgra32 { get; set; }
		public int? ViewerMonitorSwitch { get; set; }
		public int? ViewerSendOwnership { get; set; }
		public int? ViewportGrowsAtOnce { get; set; }
		public int? ViewportShrinkHoldMs { get; set; }
		public int? WireSplitTiming { get; set; }
	}
}
