/*
 * Holds the process-wide tuning settings as static properties and lets a server-supplied
 * TuningProfile override them. Each setting starts at a built-in value. ApplyProfile walks the
 * profile field by field. Integer settings go through Clamp, which keeps the current value when
 * the field is null and pulls an out-of-range value into a fixed range. Nullable integer flags
 * become booleans only when present. It then repairs two pairs whose order matters and logs the
 * result. ApplyCompiledDefaults writes the built-in values back, so calling it first makes the
 * result depend on one profile alone rather than on earlier ones.
 */
using System;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Models;
using Diagnostics;

namespace AgentPipeClient
{
	internal static partial class TuningDefaults
	{
		/// <summary>
		/// Compile-time copies of built-in values. Each Default constant equals the initial value
		/// of the property with the same name minus the prefix, and the literal that
		/// ApplyCompiledDefaults writes back. A change to one of the three needs the other two
		/// changed with it. Being const, each value is copied into every place that reads it when
		/// that code is built.
		/// </summary>
		public const bool DefaultIsolationLane = true;
		public const bool DefaultDeferRefinementRebuilds = true;
		public const bool DefaultLaneEntryOnHoledKeyFrames = true;
		public const bool DefaultLoneSuffererToLane = true;
		public const bool DefaultLaneEncodeOffCaptureThread = true;
		public const bool DefaultLaneTiers = true;
		public const bool DefaultKeyFrameMarkAtFirstRequest = true;
		public const bool DefaultLaneRequestThrottle = true;
		public const bool DefaultLaneMinimumStay = true;
		public const bool DefaultLaneReachableBudget = true;
		public const bool DefaultLaneYieldsToMainEncode = true;
		public const bool DefaultAggregateUplinkCap = true;
		public const bool DefaultLossBackoffHolds = true;
		public const bool DefaultMinorChangeFpsCapEnabled = true;
		/// <summary>
		/// One of the flags built in as false, so a profile must send a nonzero value to turn it
		/// on. The other built-in false flags are SharedShortRequestInterval, BatteryFrameCap,
		/// GoldenRecovery, LaneOnRateAlone, TemporalLayeringMode, MotionReaskWaitsForVerdict and
		/// VideoCoarseShrink.
		/// </summary>
		public const bool DefaultNativeEncodeNearUnity = false;
		public const bool DefaultRealtimeWhenEncodeBound = true;
		public const bool DefaultLaneYieldKeepsTier = true;
		public const bool DefaultRttSizedRepairHold = true;
		public const bool DefaultNackEveryHole = true;
		public const bool DefaultLaneUndeliveredThrottled = true;
		public const bool DefaultKeyFrameDeferralNotice = true;
		public const bool DefaultLaneShortRequestInterval = true;
		public const bool DefaultSharedShortRequestInterval = false;
		public const bool DefaultLossBackoffSkipsFloor = true;
		public const bool DefaultSharedLinkPacing = true;
		public const bool DefaultBatteryFrameCap = false;
		public const bool DefaultQuickPasteAlwaysResends = true;
		public const bool DefaultNeverPaintDamagedFrames = true;
		public const bool DefaultLostKeyFrameOnHoledReport = true;
		public const bool DefaultLossRetryReleaseBackoff = true;
		public const bool DefaultHostUploadShare = true;
		public const bool DefaultSharedTroubleKeyFrameNow = true;
		public const bool DefaultMotionExitDwell = true;
		public const bool DefaultFlapPinRenews = true;
		public const bool DefaultUploadSteadyEvidence = true;
		public const bool DefaultUploadLateIsCongestion = true;
		public const bool DefaultSharedTroubleKeyFrameSpacing = true;
		public const bool DefaultStreamRebaseIsLoss = true;
		public const bool DefaultPacedSendAhead = true;
		public const bool DefaultUploadGrowOnProof = true;
		public const bool DefaultKeyFrameStepOnFreshEvidence = true;
		public const bool DefaultKeyFrameRepairHold = true;
		public const bool DefaultUploadRekeyOnNetworkChange = true;
		public const bool DefaultClipboardChangeNotice = true;
		public const bool DefaultClipboardImageOffUiThread = true;
		/// <summary>
		/// The first integer constants. ApplyProfile accepts 0 to 30000 for TierDwellMs and 0 to
		/// 600000 for RecoveredToastMinMs, so a profile may set either one to zero without a
		/// warning.
		/// </summary>
		public const int DefaultTierDwellMs = 3000;
		public const int DefaultRecoveredToastMinMs = 10000;
		public const bool DefaultFrameIntegrityCheck = true;
		public const bool DefaultPictureIdAlways = true;
		public const bool DefaultViewerSendOwnership = true;
		public const bool DefaultUploadBreakMemory = true;
		public const bool DefaultSendBlockedIsCongestion = true;
		public const bool DefaultBacklogKeyFrameStep = true;
		public const bool DefaultUploadProofAfterCut = true;
		public const bool DefaultSendBlockedToCapacity = true;
		public const bool DefaultRtpSameTickMinimal = true;
		public const bool DefaultLaneReturnOnRequests = true;
		public const bool DefaultSafetyIgnoresShieldedViewers = true;
		public const bool DefaultUploadGrowNeedsSendHeadroom = true;
		public const bool DefaultSafetyStillScreenStretch = true;
		public const bool DefaultLaneKeyFrameCreditCap = true;
		public const bool DefaultWireSplitTiming = true;
		public const bool DefaultRuntimeBitrateChange = true;
		public const bool DefaultSendMeterSpans = true;
		public const bool DefaultHostCollapseCutsUpload = true;
		public const bool DefaultRememberUnderBreak = true;
		public const bool DefaultLaneRefusedInSharedTrouble = true;
		public const bool DefaultUploadCutHalvesAtMost = true;
		public const bool DefaultLaneHeldInSharedTrouble = true;
		public const bool DefaultRuntimeBitrateLayered = true;
		public const bool DefaultLaneCeilingPastSize = true;
		public const bool DefaultUploadLossCountsLinks = true;
		public const bool DefaultUploadFurtherCutNeedsUse = true;
		public const bool DefaultUploadRememberHalvesAtMost = true;
		public const bool DefaultUploadRestartsAfterIdle = true;
		public const bool DefaultSignalingWaitsForToken = true;
		/// <summary>
		/// ApplyProfile accepts 0 to 2 for SharedCeilingSteps and 0 to 4 for StarvedCeilingSteps.
		/// The built-in 4 of the latter is therefore already the largest value it takes: a profile
		/// asking for 6 is logged and stored as 4.
		/// </summary>
		public const int DefaultSharedCeilingSteps = 1;
		public const int DefaultStarvedCeilingSteps = 4;
		public const bool DefaultGoldenRecovery = false;
		public const bool DefaultStillKeyFrameRefines = true;
		public const bool DefaultEncodeBoundStillSpeed = true;
		public const bool DefaultKeyFrameOwnCeiling = true;
		public const bool DefaultInPlaceEncoderChanges = true;
		public const bool DefaultLayersAlwaysOn = true;
		public const bool DefaultSafetyOnEvidence = true;
		public const bool DefaultViewportGrowsAtOnce = true;
		public const bool DefaultPerViewerSend = true;
		public const bool DefaultKeyFrameTurns = true;
		public const bool DefaultDelayBasedRate = true;
		public const bool DefaultLaneOnRate = true;
		/// <summary>
		/// LaneMinWidth and StreamMinWidth share the built-in 1280 and the range 640 to 1920. Only
		/// StreamMinWidth keeps a profile value of 0 as its own setting; a 0 for LaneMinWidth is
		/// clamped up to 640 with a warning.
		/// </summary>
		public const int DefaultLaneMinWidth = 1280;
		public const bool DefaultLaneOnRateAlone = false;
		public const int DefaultStreamMinWidth = 1280;
		/// <summary>
		/// A profile may give 48 to 63 here, so the built-in 63 is the upper bound and a profile
		/// can only lower it.
		/// </summary>
		public const int DefaultFloorMaxQuantizer = 63;
		/// <summary>
		/// EncoderWarmupMs, DtlsProgressCapMs, DataChannelSctpGraceMs, UnfedViewerAfterMs and
		/// LongPathRepairHoldMs accept an exact 0 from a profile as well as their clamped ranges.
		/// Those ranges are 250 to 5000, 2050 to 15000, 10000 to 60000, 1000 to 30000 and 500 to
		/// 3000. UnfedViewerKbps has no zero case and is held to 300 to 8000.
		/// </summary>
		public const int DefaultEncoderWarmupMs = 1500;
		public const int DefaultDtlsProgressCapMs = 8000;
		public const int DefaultDataChannelSctpGraceMs = 20000;
		public const int DefaultUnfedViewerAfterMs = 3000;
		public const int DefaultUnfedViewerKbps = 1200;
		/// <summary>
		/// The built-in 3000 sits at the top of the 500 to 3000 range, so a profile can only
		/// shorten this hold or set it to 0.
		/// </summary>
		public const int DefaultLongPathRepairHoldMs = 3000;
		public const bool DefaultLossCutNeedsPooledLoss = true;
		public const bool DefaultUnfedNeedsControlHeard = true;
		public const bool DefaultLaneBudgetInPlace = true;
		public const bool DefaultMotionSpeedFirst = true;
		/// <summary>
		/// MotionPressureSustainMs takes 0 or 250 to 10000 from a profile. MotionReaskCapMs has no
		/// zero case and takes 60000 to 600000, so a profile 0 becomes 60000.
		/// </summary>
		public const int DefaultMotionPressureSustainMs = 2000;
		public const int DefaultMotionReaskCapMs = 120000;
		/// <summary>
		/// OvershootCeilingSteps takes 0 to 4, with the built-in value at the top. QueueHoldMs
		/// takes 0 to 400.
		/// </summary>
		public const int DefaultOvershootCeilingSteps = 4;
		public const int DefaultQueueHoldMs = 150;
		public const bool DefaultCalmReleasesCeiling = true;
		public const bool DefaultLaneRateAtCeiling = true;
		public const bool DefaultHighCeilingFollowsSlowest = true;
		public const bool DefaultLaneOnSentRate = true;
		/// <summary>
		/// Both shortfall percentages take 0 to 90 from a profile, so a request for 95 is stored as
		/// 90 with a warning.
		/// </summary>
		public const int DefaultLaneYieldShortfallPct = 20;
		public const int DefaultNativeHoldShortfallPct = 20;
		/// <summary>
		/// BacklogPaceMs starts at 0, the low end of its 0 to 500 range. QueueAskSpacingMs takes 0
		/// to 10000.
		/// </summary>
		public const int DefaultBacklogPaceMs = 0;
		public const int DefaultQueueAskSpacingMs = 2000;
		public const bool DefaultCeilingFollowsSlowest = true;
		/// <summary>
		/// A profile may give 0 to 120000 here.
		/// </summary>
		public const int DefaultNativeGrantHoldMs = 5000;
		public const bool DefaultSharedFollowsSlower = true;
		public const bool DefaultMotionSpeedFirstSoloOnly = true;
		public const bool DefaultLaneGentleTiers = true;
		public const bool DefaultLaneOnQueue = true;
		public const bool DefaultCeilingCountsShed = true;
		public const bool DefaultTemporalLayeringMode = false;
		public const bool DefaultDelayCutQuietGuard = true;
		public const bool DefaultMotionReaskWaitsForVerdict = false;
		public const bool DefaultVideoCoarseShrink = false;
		public const bool DefaultMonitorGoneFallback = true;
		public const bool DefaultViewerMonitorSwitch = true;
		public const bool DefaultRepairOnVideo = true;
		/// <summary>
		/// A profile 0 is kept as 0. Any other value is held to 12000 to 20000, so 8000 is raised
		/// to 12000.
		/// </summary>
		public const int DefaultHighCeilingKbps = 16000;
		public const bool DefaultFastResize = true;
		/// <summary>
		/// A profile 0 is kept as 0. Any other value is held to 5000 to 120000.
		/// </summary>
		public const int DefaultViewportShrinkHoldMs = 30000;
		public const bool DefaultHostCpuPriority = true;
		public const bool DefaultViewerBgra32 = true;

		/// <summary>
		/// The integers from here through KeyFrameEscalationSteps have no Default constant, so
		/// their built-in values appear only in these initializers and in ApplyCompiledDefaults.
		/// The initializers run once, when the type is first used. Profile ranges start with
		/// MinBitsPerFrame at 10000 to 500000, ReconnectStartKbps at 300 to 20000 and
		/// ReconnectHoldMs at 0 to 60000.
		/// </summary>
		public static int MinBitsPerFrame { get; private set; } = 60000;
		public static int ReconnectStartKbps { get; private set; } = 1200;
		public static int ReconnectHoldMs { get; private set; } = 5000;
		/// <summary>
		/// A profile may give 0 to 500 here.
		/// </summary>
		public static int MaxReorderHoldMs { get; private set; } = 200;
		/// <summary>
		/// Each of the two document thresholds takes 0 to 20000. After clamping, ApplyProfile
		/// raises the exit value to the entry value when it is lower, so a profile run always
		/// leaves exit at or above entry.
		/// </summary>
		public static int DocumentEntryKbps { get; private set; } = 300;
		public static int DocumentExitKbps { get; private set; } = 500;
		/// <summary>
		/// BatteryFpsCap takes 4 to 60. CursorSendsPerSecond takes 1 to 250, so a profile cannot
		/// set it to 0.
		/// </summary>
		public static int BatteryFpsCap { get; private set; } = 15;
		public static int CursorSendsPerSecond { get; private set; } = 120;
		/// <summary>
		/// The three pointer timings take 0 to 5000, 0 to 5000 and 0 to 600000 in turn. The summary
		/// log after a profile does not list them, so their applied values show up only in a Clamp
		/// warning.
		/// </summary>
		public static int PointerHostHoldMs { get; private set; } = 1000;
		public static int PointerHandoffMs { get; private set; } = 500;
		public static int PointerHostIdleHideMs { get; private set; } = 10000;
		/// <summary>
		/// Both keyframe sizes take 16384 to 524288 from a profile. ApplyProfile then raises
		/// KeyFrameMaxTargetBytes to KeyFrameTargetBytes when it ends up smaller. The built-in
		/// pair, 65536 and 262144, already keeps the maximum above the target.
		/// </summary>
		public static int KeyFrameTargetBytes { get; private set; } = 65536;
		public static int KeyFrameMaxTargetBytes { get; private set; } = 262144;
		/// <summary>
		/// NackMaxAttempts takes 0 to 10. TransferMaxKbps takes 64 to 1000000 and is not in the
		/// summary log.
		/// </summary>
		public static int NackMaxAttempts { get; private set; } = 3;
		public static int TransferMaxKbps { get; private set; } = 4000;
		/// <summary>
		/// EncoderQMax takes 8 to 63 and GradientBackoffMicros takes 500 to 100000. Neither appears
		/// in the summary log.
		/// </summary>
		public static int EncoderQMax { get; private set; } = 16;
		public static int GradientBackoffMicros { get; private set; } = 3000;
		/// <summary>
		/// A profile may give 0 to 60 here. This setting is not in the summary log either.
		/// </summary>
		public static int NackReorderGraceMs { get; private set; } = 25;
		/// <summary>
		/// Only 1 or 2 are accepted: a profile value of 3 is stored as 2 and 0 as 1, each with a
		/// warning.
		/// </summary>
		public static int TemporalLayers { get; private set; } = 2;
		/// <summary>
		/// A profile may give 0 to 8 here.
		/// </summary>
		public static int KeyFrameEscalationSteps { get; private set; } = 4;
		/// <summary>
		/// From here the boolean settings repeat the value of their Default constant. For a present
		/// profile field, ApplyProfile stores true for any nonzero integer and false for 0. It
		/// leaves the setting alone when the field is null.
		/// </summary>
		public static bool IsolationLane { get; private set; } = true;
		public static bool DeferRefinementRebuilds { get; private set; } = true;
		public static bool LaneEntryOnHoledKeyFrames { get; private set; } = true;
		public static bool LoneSuffererToLane { get; private set; } = true;
		public static bool LaneEncodeOffCaptureThread { get; private set; } = true;
		public static bool LaneTiers { get; private set; } = true;
		public static bool KeyFrameMarkAtFirstRequest { get; private set; } = true;
		public static bool LaneRequestThrottle { get; private set; } = true;
		public static bool LaneMinimumStay { get; private set; } = true;
		public static bool LaneReachableBudget { get; private set; } = true;
		public static bool LaneYieldsToMainEncode { get; private set; } = true;
		public static bool AggregateUplinkCap { get; private set; } = true;
		public static bool LossBackoffHolds { get; private set; } = true;
		public static bool MinorChangeFpsCapEnabled { get; private set; } = true;
		/// <summary>
		/// MinorChangeFpsCap and MinorChangeFpsCapEnabled move together. A present profile field is
		/// passed through BackoffCalculator.ComputeWindowSize. The flag records whether that call
		/// gave a value, and the cap takes the value or falls back to 5. The summary log prints 0
		/// for the cap while the flag is false.
		/// </summary>
		public static int MinorChangeFpsCap { get; private set; } = 5;
		public static bool NativeEncodeNearUnity { get; private set; } = false;
		public static bool RealtimeWhenEncodeBound { get; private set; } = true;
		public static bool LaneYieldKeepsTier { get; private set; } = true;
		public static bool RttSizedRepairHold { get; private set; } = true;
		public static bool NackEveryHole { get; private set; } = true;
		/// <summary>A sequence jump past the candidate timeout resets the viewer's loss state instead of being ignored.</summary>
		public static bool TrackLargeGaps { get; private set; } = true;
		/// <summary>The least time the viewer's reorder buffer waits for a late packet before asking again.</summary>
		public static int NackGraceFloorMs { get; private set; } = 25;
		/// <summary>The viewer keeps its decoded-frame mark on a keyframe request only while it has no answer outstanding.</summary>
		public static bool BaselineKeyFramesEnabled { get; private set; } = true;
		/// <summary>The viewer's frame assembler checks that each frame follows the one before it.</summary>
		public static bool ai { get; private set; } = true;
		/// <summary>The viewer skips rendering while its window is minimised.</summary>
		public static bool WindowMinimised { get; private set; } = true;
		/// <summary>The viewer's jitter buffer resynchronises after a long gap instead of waiting it out.</summary>
		public static bool ReorderResyncEnabled { get; private set; } = true;
		/// <summary>
		/// The doc-commented settings declared just above, TrackLargeGaps through
		/// ReorderResyncEnabled, are written by neither ApplyProfile nor ApplyCompiledDefaults. A
		/// profile load or a reset therefore leaves them as they are.
		/// </summary>
		public static bool LaneUndeliveredThrottled { get; private set; } = true;
		public static bool KeyFrameDeferralNotice { get; private set; } = true;
		public static bool LaneShortRequestInterval { get; private set; } = true;
		public static bool SharedShortRequestInterval { get; private set; } = false;
		public static bool LossBackoffSkipsFloor { get; private set; } = true;
		public static bool SharedLinkPacing { get; private set; } = true;
		public static bool BatteryFrameCap { get; private set; } = false;
		public static bool QuickPasteAlwaysResends { get; private set; } = true;
		public static bool NeverPaintDamagedFrames { get; private set; } = true;
		public static bool LostKeyFrameOnHoledReport { get; private set; } = true;
		/// <summary>
		/// Has no Default constant. A profile may give 0 to 1000000, so 0 is accepted without a
		/// warning.
		/// </summary>
		public static int HostPaceBudgetKbps { get; private set; } = 16000;
		public static bool LossRetryReleaseBackoff { get; private set; } = true;
		public static bool HostUploadShare { get; private set; } = true;
		public static bool SharedTroubleKeyFrameNow { get; private set; } = true;
		public static bool MotionExitDwell { get; private set; } = true;
		public static bool FlapPinRenews { get; private set; } = true;
		public static bool UploadSteadyEvidence { get; private set; } = true;
		public static bool UploadLateIsCongestion { get; private set; } = true;
		public static bool SharedTroubleKeyFrameSpacing { get; private set; } = true;
		public static bool StreamRebaseIsLoss { get; private set; } = true;
		public static bool PacedSendAhead { get; private set; } = true;
		public static bool UploadGrowOnProof { get; private set; } = true;
		public static bool KeyFrameStepOnFreshEvidence { get; private set; } = true;
		public static bool KeyFrameRepairHold { get; private set; } = true;
		public static bool UploadRekeyOnNetworkChange { get; private set; } = true;
		public static bool ClipboardChangeNotice { get; private set; } = true;
		public static bool ClipboardImageOffUiThread { get; private set; } = true;
		public static int TierDwellMs { get; private set; } = 3000;
		public static int RecoveredToastMinMs { get; private set; } = 10000;
		public static bool FrameIntegrityCheck { get; private set; } = true;
		public static bool PictureIdAlways { get; private set; } = true;
		public static bool ViewerSendOwnership { get; private set; } = true;
		public static bool UploadBreakMemory { get; private set; } = true;
		public static bool SendBlockedIsCongestion { get; private set; } = true;
		public static bool BacklogKeyFrameStep { get; private set; } = true;
		public static bool UploadProofAfterCut { get; private set; } = true;
		public static bool SendBlockedToCapacity { get; private set; } = true;
		public static bool RtpSameTickMinimal { get; private set; } = true;
		public static bool LaneReturnOnRequests { get; private set; } = true;
		public static bool SafetyIgnoresShieldedViewers { get; private set; } = true;
		public static bool UploadGrowNeedsSendHeadroom { get; private set; } = true;
		public static bool SafetyStillScreenStretch { get; private set; } = true;
		public static bool LaneKeyFrameCreditCap { get; private set; } = true;
		public static bool WireSplitTiming { get; private set; } = true;
		public static bool RuntimeBitrateChange { get; private set; } = true;
		public static bool SendMeterSpans { get; private set; } = true;
		public static bool HostCollapseCutsUpload { get; private set; } = true;
		public static bool RememberUnderBreak { get; private set; } = true;
		public static bool LaneRefusedInSharedTrouble { get; private set; } = true;
		public static bool UploadCutHalvesAtMost { get; private set; } = true;
		public static bool LaneHeldInSharedTrouble { get; private set; } = true;
		public static bool RuntimeBitrateLayered { get; private set; } = true;
		public static bool LaneCeilingPastSize { get; private set; } = true;
		public static bool UploadLossCountsLinks { get; private set; } = true;
		public static bool UploadFurtherCutNeedsUse { get; private set; } = true;
		public static bool UploadRememberHalvesAtMost { get; private set; } = true;
		public static bool UploadRestartsAfterIdle { get; private set; } = true;
		public static bool SignalingWaitsForToken { get; private set; } = true;
		public static int SharedCeilingSteps { get; private set; } = 1;
		public static int StarvedCeilingSteps { get; private set; } = 4;
		public static bool GoldenRecovery { get; private set; } = false;
		public static bool StillKeyFrameRefines { get; private set; } = true;
		public static bool EncodeBoundStillSpeed { get; private set; } = true;
		public static bool KeyFrameOwnCeiling { get; private set; } = true;
		public static bool InPlaceEncoderChanges { get; private set; } = true;
		public static bool LayersAlwaysOn { get; private set; } = true;
		public static bool SafetyOnEvidence { get; private set; } = true;
		public static bool ViewportGrowsAtOnce { get; private set; } = true;
		public static bool PerViewerSend { get; private set; } = true;
		public static bool KeyFrameTurns { get; private set; } = true;
		public static bool DelayBasedRate { get; private set; } = true;
		public static bool LaneOnRate { get; private set; } = true;
		public static int LaneMinWidth { get; private set; } = 1280;
		public static bool LaneOnRateAlone { get; private set; } = false;
		public static int StreamMinWidth { get; private set; } = 1280;
		public static int FloorMaxQuantizer { get; private set; } = 63;
		public static int EncoderWarmupMs { get; private set; } = 1500;
		public static int DtlsProgressCapMs { get; private set; } = 8000;
		public static int DataChannelSctpGraceMs { get; private set; } = 20000;
		public static int UnfedViewerAfterMs { get; private set; } = 3000;
		public static int UnfedViewerKbps { get; private set; } = 1200;
		public static int LongPathRepairHoldMs { get; private set; } = 3000;
		public static bool LossCutNeedsPooledLoss { get; private set; } = true;
		public static bool UnfedNeedsControlHeard { get; private set; } = true;
		public static bool LaneBudgetInPlace { get; private set; } = true;
		public static bool MotionSpeedFirst { get; private set; } = true;
		public static int MotionPressureSustainMs { get; private set; } = 2000;
		public static int MotionReaskCapMs { get; private set; } = 120000;
		public static int OvershootCeilingSteps { get; private set; } = 4;
		public static int QueueHoldMs { get; private set; } = 150;
		public static bool CalmReleasesCeiling { get; private set; } = true;
		public static bool LaneRateAtCeiling { get; private set; } = true;
		public static bool HighCeilingFollowsSlowest { get; private set; } = true;
		public static bool LaneOnSentRate { get; private set; } = true;
		public static int LaneYieldShortfallPct { get; private set; } = 20;
		public static int NativeHoldShortfallPct { get; private set; } = 20;
		public static int BacklogPaceMs { get; private set; } = 0;
		public static int QueueAskSpacingMs { get; private set; } = 2000;
		public static bool CeilingFollowsSlowest { get; private set; } = true;
		public static int NativeGrantHoldMs { get; private set; } = 5000;
		public static bool SharedFollowsSlower { get; private set; } = true;
		public static bool MotionSpeedFirstSoloOnly { get; private set; } = true;
		public static bool LaneGentleTiers { get; private set; } = true;
		public static bool LaneOnQueue { get; private set; } = true;
		public static bool CeilingCountsShed { get; private set; } = true;
		public static bool TemporalLayeringMode { get; private set; } = false;
		public static bool DelayCutQuietGuard { get; private set; } = true;
		public static bool MotionReaskWaitsForVerdict { get; private set; } = false;
		public static bool VideoCoarseShrink { get; private set; } = false;
		public static bool MonitorGoneFallback { get; private set; } = true;
		public static bool ViewerMonitorSwitch { get; private set; } = true;
		public static bool RepairOnVideo { get; private set; } = true;
		public static int HighCeilingKbps { get; private set; } = 16000;
		public static bool FastResize { get; private set; } = true;
		public static int ViewportShrinkHoldMs { get; private set; } = 30000;
		public static bool HostCpuPriority { get; private set; } = true;
		public static bool ViewerBgra32 { get; private set; } = true;
		/// <summary>The viewer debounces its viewport reports longer while its window is opening.</summary>
		public static bool OpeningResizeHold { get; private set; } = true;
		/// <summary>
		/// LossRetryQuantizerSteps takes 0 to 4 and is the last integer ApplyProfile clamps.
		/// OpeningResizeHold, declared just above, is left alone by both apply methods, like the
		/// doc-commented group earlier.
		/// </summary>
		public static int LossRetryQuantizerSteps { get; private set; } = 1;
		/// <summary>
		/// Takes 1150 to 524288 from a profile and has no Default constant. It is clamped early in
		/// ApplyProfile but is not in the summary log.
		/// </summary>
		public static int NackRepairBudgetBytes { get; private set; } = 102400;
		/// <summary>
		/// Null until a non-empty profile is applied. ApplyProfile copies profile.Name as is, so an
		/// unnamed profile leaves this null while the log shows "(unnamed)". ApplyCompiledDefaults
		/// clears it again.
		/// </summary>
		public static string ProfileName { get; private set; }

		/// <summary>
		/// Merges a profile into the current settings rather than replacing them: every field the
		/// profile leaves null keeps the value the setting holds now, whether built-in or from an
		/// earlier call. Callers that want a profile to stand on its own call ApplyCompiledDefaults
		/// first. The logger is optional; without it the same values are stored and nothing is
		/// reported.
		/// </summary>
		public static void ApplyProfile(TuningProfile profile, ILogger logger = null)
		{
			// A null profile or one marked IsEmpty changes no setting and not ProfileName either.
			// Only an information line is logged, so values left by an earlier profile stay in
			// force.
			if (profile == null || profile.IsEmpty)
			{
				if (logger != null)
				{
					LoggerExtensions.LogInformation(logger, "Tuning: using compiled-in values (no server profile)", Array.Empty<object>());
				}
			}
			else
			{
				ProfileName = profile.Name;
				// Each integer setting passes its own current value as Clamp's fallback, so a null
				// field keeps it. For example, MinBitsPerFrame of 5000 is below 10000, so 10000 is
				// stored and a warning names the field, the requested 5000, the range and the
				// result. A request of 80000 is stored as is.
				MinBitsPerFrame = Clamp(profile.MinBitsPerFrame, MinBitsPerFrame, 10000, 500000, "MinBitsPerFrame", logger);
				ReconnectStartKbps = Clamp(profile.ReconnectStartKbps, ReconnectStartKbps, 300, 20000, "ReconnectStartKbps", logger);
				ReconnectHoldMs = Clamp(profile.ReconnectHoldMs, ReconnectHoldMs, 0, 60000, "ReconnectHoldMs", logger);
				MaxReorderHoldMs = Clamp(profile.MaxReorderHoldMs, MaxReorderHoldMs, 0, 500, "MaxReorderHoldMs", logger);
				DocumentEntryKbps = Clamp(profile.DocumentEntryKbps, DocumentEntryKbps, 0, 20000, "DocumentEntryKbps", logger);
				DocumentExitKbps = Clamp(profile.DocumentExitKbps, DocumentExitKbps, 0, 20000, "DocumentExitKbps", logger);
				// A 0 here becomes 4 with a warning, since the range starts at 4.
				BatteryFpsCap = Clamp(profile.BatteryFpsCap, BatteryFpsCap, 4, 60, "BatteryFpsCap", logger);
				CursorSendsPerSecond = Clamp(profile.CursorSendsPerSecond, CursorSendsPerSecond, 1, 250, "CursorSendsPerSecond", logger);
				PointerHostHoldMs = Clamp(profile.PointerHostHoldMs, PointerHostHoldMs, 0, 5000, "PointerHostHoldMs", logger);
				PointerHandoffMs = Clamp(profile.PointerHandoffMs, PointerHandoffMs, 0, 5000, "PointerHandoffMs", logger);
				// Allows up to 600000, far wider than the two pointer timings above it, which stop
				// at 5000.
				PointerHostIdleHideMs = Clamp(profile.PointerHostIdleHideMs, PointerHostIdleHideMs, 0, 600000, "PointerHostIdleHideMs", logger);
				KeyFrameTargetBytes = Clamp(profile.KeyFrameTargetBytes, KeyFrameTargetBytes, 16384, 524288, "KeyFrameTargetBytes", logger);
				// Clamped between the two keyframe sizes. The order does not matter because the
				// size cross-check runs only after every field is in.
				EncoderQMax = Clamp(profile.EncoderQMax, EncoderQMax, 8, 63, "EncoderQMax", logger);
				KeyFrameMaxTargetBytes = Clamp(profile.KeyFrameMaxTargetBytes, KeyFrameMaxTargetBytes, 16384, 524288, "KeyFrameMaxTargetBytes", logger);
				// A profile 0 becomes 64, so the transfer limit cannot be set to zero.
				TransferMaxKbps = Clamp(profile.TransferMaxKbps, TransferMaxKbps, 64, 1000000, "TransferMaxKbps", logger);
				// A NackMaxAttempts of 0 is inside the range and is accepted without a warning.
				NackMaxAttempts = Clamp(profile.NackMaxAttempts, NackMaxAttempts, 0, 10, "NackMaxAttempts", logger);
				// The range starts at 1150 rather than 0, so a profile cannot set this budget
				// below 1150 bytes; a 0 becomes 1150.
				NackRepairBudgetBytes = Clamp(profile.NackRepairBudgetBytes, NackRepairBudgetBytes, 1150, 524288, "NackRepairBudgetBytes", logger);
				GradientBackoffMicros = Clamp(profile.GradientBackoffMicros, GradientBackoffMicros, 500, 100000, "GradientBackoffMicros", logger);
				NackReorderGraceMs = Clamp(profile.NackReorderGraceMs, NackReorderGraceMs, 0, 60, "NackReorderGraceMs", logger);
				// With a range of 1 to 2, any request above 2 collapses to 2.
				TemporalLayers = Clamp(profile.TemporalLayers, TemporalLayers, 1, 2, "TemporalLayers", logger);
				KeyFrameEscalationSteps = Clamp(profile.KeyFrameEscalationSteps, KeyFrameEscalationSteps, 0, 8, "KeyFrameEscalationSteps", logger);
				// Every boolean below uses this pattern. The block runs only when the profile
				// field has a value, and inside it the stored flag is true for any nonzero
				// integer. For example, 1 or 2 give true, 0 gives false, and null skips the block
				// so the flag keeps its current value.
				if (profile.IsolationLane.HasValue)
				{
					int? isolationLane = profile.IsolationLane;
					// Inside the HasValue check the HasValue term is always true, so this reduces
					// to value != 0. A negative number such as -1 also turns the flag on.
					IsolationLane = isolationLane.GetValueOrDefault() != 0 && isolationLane.HasValue;
				}
				if (profile.DeferRefinementRebuilds.HasValue)
				{
					int? deferRefinementRebuilds = profile.DeferRefinementRebuilds;
					DeferRefinementRebuilds = deferRefinementRebuilds.GetValueOrDefault() != 0 && deferRefinementRebuilds.HasValue;
				}
				if (profile.LaneEntryOnHoledKeyFrames.HasValue)
				{
					int? laneEntryOnHoledKeyFrames = profile.LaneEntryOnHoledKeyFrames;
					LaneEntryOnHoledKeyFrames = laneEntryOnHoledKeyFrames.GetValueOrDefault() != 0 && laneEntryOnHoledKeyFrames.HasValue;
				}
				if (profile.LoneSuffererToLane.HasValue)
				{
					int? loneSuffererToLane = profile.LoneSuffererToLane;
					LoneSuffererToLane = loneSuffererToLane.GetValueOrDefault() != 0 && loneSuffererToLane.HasValue;
				}
				if (profile.LaneEncodeOffCaptureThread.HasValue)
				{
					int? laneEncodeOffCaptureThread = profile.LaneEncodeOffCaptureThread;
					LaneEncodeOffCaptureThread = laneEncodeOffCaptureThread.GetValueOrDefault() != 0 && laneEncodeOffCaptureThread.HasValue;
				}
				if (profile.LaneTiers.HasValue)
				{
					int? laneTiers = profile.LaneTiers;
					LaneTiers = laneTiers.GetValueOrDefault() != 0 && laneTiers.HasValue;
				}
				if (profile.KeyFrameMarkAtFirstRequest.HasValue)
				{
					int? keyFrameMarkAtFirstRequest = profile.KeyFrameMarkAtFirstRequest;
					KeyFrameMarkAtFirstRequest = keyFrameMarkAtFirstRequest.GetValueOrDefault() != 0 && keyFrameMarkAtFirstRequest.HasValue;
				}
				if (profile.LaneRequestThrottle.HasValue)
				{
					int? laneRequestThrottle = profile.LaneRequestThrottle;
					LaneRequestThrottle = laneRequestThrottle.GetValueOrDefault() != 0 && laneRequestThrottle.HasValue;
				}
				if (profile.LaneMinimumStay.HasValue)
				{
					int? laneMinimumStay = profile.LaneMinimumStay;
					LaneMinimumStay = laneMinimumStay.GetValueOrDefault() != 0 && laneMinimumStay.HasValue;
				}
				if (profile.LaneReachableBudget.HasValue)
				{
					int? laneReachableBudget = profile.LaneReachableBudget;
					LaneReachableBudget = laneReachableBudget.GetValueOrDefault() != 0 && laneReachableBudget.HasValue;
				}
				if (profile.LaneYieldsToMainEncode.HasValue)
				{
					int? laneYieldsToMainEncode = profile.LaneYieldsToMainEncode;
					LaneYieldsToMainEncode = laneYieldsToMainEncode.GetValueOrDefault() != 0 && laneYieldsToMainEncode.HasValue;
				}
				if (profile.AggregateUplinkCap.HasValue)
				{
					int? aggregateUplinkCap = profile.AggregateUplinkCap;
					AggregateUplinkCap = aggregateUplinkCap.GetValueOrDefault() != 0 && aggregateUplinkCap.HasValue;
				}
				if (profile.LossBackoffHolds.HasValue)
				{
					int? lossBackoffHolds = profile.LossBackoffHolds;
					LossBackoffHolds = lossBackoffHolds.GetValueOrDefault() != 0 && lossBackoffHolds.HasValue;
				}
				// Unlike the other flags, this field is a number. It goes through
				// BackoffCalculator.ComputeWindowSize, and both the enable flag and the cap come
				// from what that call returns.
				if (profile.MinorChangeFpsCap.HasValue)
				{
					int? minorChangeFpsCap = BackoffCalculator.ComputeWindowSize(profile.MinorChangeFpsCap.Value);
					// The flag is on only when ComputeWindowSize returned a value.
					MinorChangeFpsCapEnabled = minorChangeFpsCap.HasValue;
					// With no value the cap is set back to 5, so MinorChangeFpsCap holds a number
					// even while the flag is off.
					MinorChangeFpsCap = minorChangeFpsCap.GetValueOrDefault(5);
				}
				if (profile.NativeEncodeNearUnity.HasValue)
				{
					int? nativeEncodeNearUnity = profile.NativeEncodeNearUnity;
					NativeEncodeNearUnity = nativeEncodeNearUnity.GetValueOrDefault() != 0 && nativeEncodeNearUnity.HasValue;
				}
				// Read here, out of declaration order. Each flag block writes only its own
				// property, so its place in this sequence does not change the outcome.
				if (profile.ViewerBgra32.HasValue)
				{
					int? viewerBgra = profile.ViewerBgra32;
					ViewerBgra32 = viewerBgra.GetValueOrDefault() != 0 && viewerBgra.HasValue;
				}
				if (profile.RealtimeWhenEncodeBound.HasValue)
				{
					int? realtimeWhenEncodeBound = profile.RealtimeWhenEncodeBound;
					RealtimeWhenEncodeBound = realtimeWhenEncodeBound.GetValueOrDefault() != 0 && realtimeWhenEncodeBound.HasValue;
				}
				if (profile.LaneYieldKeepsTier.HasValue)
				{
					int? laneYieldKeepsTier = profile.LaneYieldKeepsTier;
					LaneYieldKeepsTier = laneYieldKeepsTier.GetValueOrDefault() != 0 && laneYieldKeepsTier.HasValue;
				}
				if (profile.RttSizedRepairHold.HasValue)
				{
					int? rttSizedRepairHold = profile.RttSizedRepairHold;
					RttSizedRepairHold = rttSizedRepairHold.GetValueOrDefault() != 0 && rttSizedRepairHold.HasValue;
				}
				if (profile.NackEveryHole.HasValue)
				{
					int? nackEveryHole = profile.NackEveryHole;
					NackEveryHole = nackEveryHole.GetValueOrDefault() != 0 && nackEveryHole.HasValue;
				}
				if (profile.LaneUndeliveredThrottled.HasValue)
				{
					int? laneUndeliveredThrottled = profile.LaneUndeliveredThrottled;
					LaneUndeliveredThrottled = laneUndeliveredThrottled.GetValueOrDefault() != 0 && laneUndeliveredThrottled.HasValue;
				}
				if (profile.KeyFrameDeferralNotice.HasValue)
				{
					int? keyFrameDeferralNotice = profile.KeyFrameDeferralNotice;
					KeyFrameDeferralNotice = keyFrameDeferralNotice.GetValueOrDefault() != 0 && keyFrameDeferralNotice.HasValue;
				}
				if (profile.LaneShortRequestInterval.HasValue)
				{
					int? laneShortRequestInterval = profile.LaneShortRequestInterval;
					LaneShortRequestInterval = laneShortRequestInterval.GetValueOrDefault() != 0 && laneShortRequestInterval.HasValue;
				}
				if (profile.SharedShortRequestInterval.HasValue)
				{
					int? sharedShortRequestInterval = profile.SharedShortRequestInterval;
					SharedShortRequestInterval = sharedShortRequestInterval.GetValueOrDefault() != 0 && sharedShortRequestInterval.HasValue;
				}
				if (profile.LossBackoffSkipsFloor.HasValue)
				{
					int? lossBackoffSkipsFloor = profile.LossBackoffSkipsFloor;
					LossBackoffSkipsFloor = lossBackoffSkipsFloor.GetValueOrDefault() != 0 && lossBackoffSkipsFloor.HasValue;
				}
				if (profile.SharedLinkPacing.HasValue)
				{
					int? sharedLinkPacing = profile.SharedLinkPacing;
					SharedLinkPacing = sharedLinkPacing.GetValueOrDefault() != 0 && sharedLinkPacing.HasValue;
				}
				if (profile.BatteryFrameCap.HasValue)
				{
					int? batteryFrameCap = profile.BatteryFrameCap;
					BatteryFrameCap = batteryFrameCap.GetValueOrDefault() != 0 && batteryFrameCap.HasValue;
				}
				if (profile.QuickPasteAlwaysResends.HasValue)
				{
					int? quickPasteAlwaysResends = profile.QuickPasteAlwaysResends;
					QuickPasteAlwaysResends = quickPasteAlwaysResends.GetValueOrDefault() != 0 && quickPasteAlwaysResends.HasValue;
				}
				if (profile.NeverPaintDamagedFrames.HasValue)
				{
					int? neverPaintDamagedFrames = profile.NeverPaintDamagedFrames;
					NeverPaintDamagedFrames = neverPaintDamagedFrames.GetValueOrDefault() != 0 && neverPaintDamagedFrames.HasValue;
				}
				if (profile.LostKeyFrameOnHoledReport.HasValue)
				{
					int? lostKeyFrameOnHoledReport = profile.LostKeyFrameOnHoledReport;
					LostKeyFrameOnHoledReport = lostKeyFrameOnHoledReport.GetValueOrDefault() != 0 && lostKeyFrameOnHoledReport.HasValue;
				}
				// Accepts 0 to 1000000; a profile asking for 2000000 gets 1000000 and a warning.
				HostPaceBudgetKbps = Clamp(profile.HostPaceBudgetKbps, HostPaceBudgetKbps, 0, 1000000, "HostPaceBudgetKbps", logger);
				if (profile.LossRetryReleaseBackoff.HasValue)
				{
					int? lossRetryReleaseBackoff = profile.LossRetryReleaseBackoff;
					LossRetryReleaseBackoff = lossRetryReleaseBackoff.GetValueOrDefault() != 0 && lossRetryReleaseBackoff.HasValue;
				}
				if (profile.HostUploadShare.HasValue)
				{
					int? hostUploadShare = profile.HostUploadShare;
					HostUploadShare = hostUploadShare.GetValueOrDefault() != 0 && hostUploadShare.HasValue;
				}
				if (profile.SharedTroubleKeyFrameNow.HasValue)
				{
					int? sharedTroubleKeyFrameNow = profile.SharedTroubleKeyFrameNow;
					SharedTroubleKeyFrameNow = sharedTroubleKeyFrameNow.GetValueOrDefault() != 0 && sharedTroubleKeyFrameNow.HasValue;
				}
				if (profile.MotionExitDwell.HasValue)
				{
					int? motionExitDwell = profile.MotionExitDwell;
					MotionExitDwell = motionExitDwell.GetValueOrDefault() != 0 && motionExitDwell.HasValue;
				}
				if (profile.FlapPinRenews.HasValue)
				{
					int? flapPinRenews = profile.FlapPinRenews;
					FlapPinRenews = flapPinRenews.GetValueOrDefault() != 0 && flapPinRenews.HasValue;
				}
				if (profile.UploadSteadyEvidence.HasValue)
				{
					int? uploadSteadyEvidence = profile.UploadSteadyEvidence;
					UploadSteadyEvidence = uploadSteadyEvidence.GetValueOrDefault() != 0 && uploadSteadyEvidence.HasValue;
				}
				if (profile.UploadLateIsCongestion.HasValue)
				{
					int? uploadLateIsCongestion = profile.UploadLateIsCongestion;
					UploadLateIsCongestion = uploadLateIsCongestion.GetValueOrDefault() != 0 && uploadLateIsCongestion.HasValue;
				}
				if (profile.SharedTroubleKeyFrameSpacing.HasValue)
				{
					int? sharedTroubleKeyFrameSpacing = profile.SharedTroubleKeyFrameSpacing;
					SharedTroubleKeyFrameSpacing = sharedTroubleKeyFrameSpacing.GetValueOrDefault() != 0 && sharedTroubleKeyFrameSpacing.HasValue;
				}
				if (profile.StreamRebaseIsLoss.HasValue)
				{
					int? streamRebaseIsLoss = profile.StreamRebaseIsLoss;
					StreamRebaseIsLoss = streamRebaseIsLoss.GetValueOrDefault() != 0 && streamRebaseIsLoss.HasValue;
				}
				if (profile.PacedSendAhead.HasValue)
				{
					int? pacedSendAhead = profile.PacedSendAhead;
					PacedSendAhead = pacedSendAhead.GetValueOrDefault() != 0 && pacedSendAhead.HasValue;
				}
				if (profile.UploadGrowOnProof.HasValue)
				{
					int? uploadGrowOnProof = profile.UploadGrowOnProof;
					UploadGrowOnProof = uploadGrowOnProof.GetValueOrDefault() != 0 && uploadGrowOnProof.HasValue;
				}
				if (profile.KeyFrameStepOnFreshEvidence.HasValue)
				{
					int? keyFrameStepOnFreshEvidence = profile.KeyFrameStepOnFreshEvidence;
					KeyFrameStepOnFreshEvidence = keyFrameStepOnFreshEvidence.GetValueOrDefault() != 0 && keyFrameStepOnFreshEvidence.HasValue;
				}
				if (profile.KeyFrameRepairHold.HasValue)
				{
					int? keyFrameRepairHold = profile.KeyFrameRepairHold;
					KeyFrameRepairHold = keyFrameRepairHold.GetValueOrDefault() != 0 && keyFrameRepairHold.HasValue;
				}
				if (profile.UploadRekeyOnNetworkChange.HasValue)
				{
					int? uploadRekeyOnNetworkChange = profile.UploadRekeyOnNetworkChange;
					UploadRekeyOnNetworkChange = uploadRekeyOnNetworkChange.GetValueOrDefault() != 0 && uploadRekeyOnNetworkChange.HasValue;
				}
				if (profile.ClipboardChangeNotice.HasValue)
				{
					int? clipboardChangeNotice = profile.ClipboardChangeNotice;
					ClipboardChangeNotice = clipboardChangeNotice.GetValueOrDefault() != 0 && clipboardChangeNotice.HasValue;
				}
				if (profile.FrameIntegrityCheck.HasValue)
				{
					int? frameIntegrityCheck = profile.FrameIntegrityCheck;
					FrameIntegrityCheck = frameIntegrityCheck.GetValueOrDefault() != 0 && frameIntegrityCheck.HasValue;
				}
				if (profile.PictureIdAlways.HasValue)
				{
					int? pictureIdAlways = profile.PictureIdAlways;
					PictureIdAlways = pictureIdAlways.GetValueOrDefault() != 0 && pictureIdAlways.HasValue;
				}
				if (profile.ViewerSendOwnership.HasValue)
				{
					int? viewerSendOwnership = profile.ViewerSendOwnership;
					ViewerSendOwnership = viewerSendOwnership.GetValueOrDefault() != 0 && viewerSendOwnership.HasValue;
				}
				if (profile.UploadBreakMemory.HasValue)
				{
					int? uploadBreakMemory = profile.UploadBreakMemory;
					UploadBreakMemory = uploadBreakMemory.GetValueOrDefault() != 0 && uploadBreakMemory.HasValue;
				}
				if (profile.SendBlockedIsCongestion.HasValue)
				{
					int? sendBlockedIsCongestion = profile.SendBlockedIsCongestion;
					SendBlockedIsCongestion = sendBlockedIsCongestion.GetValueOrDefault() != 0 && sendBlockedIsCongestion.HasValue;
				}
				if (profile.BacklogKeyFrameStep.HasValue)
				{
					int? backlogKeyFrameStep = profile.BacklogKeyFrameStep;
					BacklogKeyFrameStep = backlogKeyFrameStep.GetValueOrDefault() != 0 && backlogKeyFrameStep.HasValue;
				}
				if (profile.UploadProofAfterCut.HasValue)
				{
					int? uploadProofAfterCut = profile.UploadProofAfterCut;
					UploadProofAfterCut = uploadProofAfterCut.GetValueOrDefault() != 0 && uploadProofAfterCut.HasValue;
				}
				if (profile.SendBlockedToCapacity.HasValue)
				{
					int? sendBlockedToCapacity = profile.SendBlockedToCapacity;
					SendBlockedToCapacity = sendBlockedToCapacity.GetValueOrDefault() != 0 && sendBlockedToCapacity.HasValue;
				}
				if (profile.RtpSameTickMinimal.HasValue)
				{
					int? rtpSameTickMinimal = profile.RtpSameTickMinimal;
					RtpSameTickMinimal = rtpSameTickMinimal.GetValueOrDefault() != 0 && rtpSameTickMinimal.HasValue;
				}
				if (profile.LaneReturnOnRequests.HasValue)
				{
					int? laneReturnOnRequests = profile.LaneReturnOnRequests;
					LaneReturnOnRequests = laneReturnOnRequests.GetValueOrDefault() != 0 && laneReturnOnRequests.HasValue;
				}
				if (profile.SafetyIgnoresShieldedViewers.HasValue)
				{
					int? safetyIgnoresShieldedViewers = profile.SafetyIgnoresShieldedViewers;
					SafetyIgnoresShieldedViewers = safetyIgnoresShieldedViewers.GetValueOrDefault() != 0 && safetyIgnoresShieldedViewers.HasValue;
				}
				if (profile.UploadGrowNeedsSendHeadroom.HasValue)
				{
					int? uploadGrowNeedsSendHeadroom = profile.UploadGrowNeedsSendHeadroom;
					UploadGrowNeedsSendHeadroom = uploadGrowNeedsSendHeadroom.GetValueOrDefault() != 0 && uploadGrowNeedsSendHeadroom.HasValue;
				}
				if (profile.SafetyStillScreenStretch.HasValue)
				{
					int? safetyStillScreenStretch = profile.SafetyStillScreenStretch;
					SafetyStillScreenStretch = safetyStillScreenStretch.GetValueOrDefault() != 0 && safetyStillScreenStretch.HasValue;
				}
				if (profile.LaneKeyFrameCreditCap.HasValue)
				{
					int? laneKeyFrameCreditCap = profile.LaneKeyFrameCreditCap;
					LaneKeyFrameCreditCap = laneKeyFrameCreditCap.GetValueOrDefault() != 0 && laneKeyFrameCreditCap.HasValue;
				}
				if (profile.WireSplitTiming.HasValue)
				{
					int? wireSplitTiming = profile.WireSplitTiming;
					WireSplitTiming = wireSplitTiming.GetValueOrDefault() != 0 && wireSplitTiming.HasValue;
				}
				if (profile.RuntimeBitrateChange.HasValue)
				{
					int? runtimeBitrateChange = profile.RuntimeBitrateChange;
					RuntimeBitrateChange = runtimeBitrateChange.GetValueOrDefault() != 0 && runtimeBitrateChange.HasValue;
				}
				if (profile.SendMeterSpans.HasValue)
				{
					int? sendMeterSpans = profile.SendMeterSpans;
					SendMeterSpans = sendMeterSpans.GetValueOrDefault() != 0 && sendMeterSpans.HasValue;
				}
				if (profile.HostCollapseCutsUpload.HasValue)
				{
					int? hostCollapseCutsUpload = profile.HostCollapseCutsUpload;
					HostCollapseCutsUpload = hostCollapseCutsUpload.GetValueOrDefault() != 0 && hostCollapseCutsUpload.HasValue;
				}
				if (profile.RememberUnderBreak.HasValue)
				{
					int? rememberUnderBreak = profile.RememberUnderBreak;
					RememberUnderBreak = rememberUnderBreak.GetValueOrDefault() != 0 && rememberUnderBreak.HasValue;
				}
				if (profile.LaneRefusedInSharedTrouble.HasValue)
				{
					int? laneRefusedInSharedTrouble = profile.LaneRefusedInSharedTrouble;
					LaneRefusedInSharedTrouble = laneRefusedInSharedTrouble.GetValueOrDefault() != 0 && laneRefusedInSharedTrouble.HasValue;
				}
				if (profile.UploadCutHalvesAtMost.HasValue)
				{
					int? uploadCutHalvesAtMost = profile.UploadCutHalvesAtMost;
					UploadCutHalvesAtMost = uploadCutHalvesAtMost.GetValueOrDefault() != 0 && uploadCutHalvesAtMost.HasValue;
				}
				if (profile.LaneHeldInSharedTrouble.HasValue)
				{
					int? laneHeldInSharedTrouble = profile.LaneHeldInSharedTrouble;
					LaneHeldInSharedTrouble = laneHeldInSharedTrouble.GetValueOrDefault() != 0 && laneHeldInSharedTrouble.HasValue;
				}
				if (profile.RuntimeBitrateLayered.HasValue)
				{
					int? runtimeBitrateLayered = profile.RuntimeBitrateLayered;
					RuntimeBitrateLayered = runtimeBitrateLayered.GetValueOrDefault() != 0 && runtimeBitrateLayered.HasValue;
				}
				if (profile.LaneCeilingPastSize.HasValue)
				{
					int? laneCeilingPastSize = profile.LaneCeilingPastSize;
					LaneCeilingPastSize = laneCeilingPastSize.GetValueOrDefault() != 0 && laneCeilingPastSize.HasValue;
				}
				if (profile.UploadLossCountsLinks.HasValue)
				{
					int? uploadLossCountsLinks = profile.UploadLossCountsLinks;
					UploadLossCountsLinks = uploadLossCountsLinks.GetValueOrDefault() != 0 && uploadLossCountsLinks.HasValue;
				}
				if (profile.UploadFurtherCutNeedsUse.HasValue)
				{
					int? uploadFurtherCutNeedsUse = profile.UploadFurtherCutNeedsUse;
					UploadFurtherCutNeedsUse = uploadFurtherCutNeedsUse.GetValueOrDefault() != 0 && uploadFurtherCutNeedsUse.HasValue;
				}
				if (profile.UploadRememberHalvesAtMost.HasValue)
				{
					int? uploadRememberHalvesAtMost = profile.UploadRememberHalvesAtMost;
					UploadRememberHalvesAtMost = uploadRememberHalvesAtMost.GetValueOrDefault() != 0 && uploadRememberHalvesAtMost.HasValue;
				}
				if (profile.UploadRestartsAfterIdle.HasValue)
				{
					int? uploadRestartsAfterIdle = profile.UploadRestartsAfterIdle;
					UploadRestartsAfterIdle = uploadRestartsAfterIdle.GetValueOrDefault() != 0 && uploadRestartsAfterIdle.HasValue;
				}
				if (profile.SignalingWaitsForToken.HasValue)
				{
					int? signalingWaitsForToken = profile.SignalingWaitsForToken;
					SignalingWaitsForToken = signalingWaitsForToken.GetValueOrDefault() != 0 && signalingWaitsForToken.HasValue;
				}
				if (profile.GoldenRecovery.HasValue)
				{
					int? goldenRecovery = profile.GoldenRecovery;
					GoldenRecovery = goldenRecovery.GetValueOrDefault() != 0 && goldenRecovery.HasValue;
				}
				if (profile.StillKeyFrameRefines.HasValue)
				{
					int? stillKeyFrameRefines = profile.StillKeyFrameRefines;
					StillKeyFrameRefines = stillKeyFrameRefines.GetValueOrDefault() != 0 && stillKeyFrameRefines.HasValue;
				}
				if (profile.EncodeBoundStillSpeed.HasValue)
				{
					int? encodeBoundStillSpeed = profile.EncodeBoundStillSpeed;
					EncodeBoundStillSpeed = encodeBoundStillSpeed.GetValueOrDefault() != 0 && encodeBoundStillSpeed.HasValue;
				}
				if (profile.KeyFrameOwnCeiling.HasValue)
				{
					int? keyFrameOwnCeiling = profile.KeyFrameOwnCeiling;
					KeyFrameOwnCeiling = keyFrameOwnCeiling.GetValueOrDefault() != 0 && keyFrameOwnCeiling.HasValue;
				}
				if (profile.InPlaceEncoderChanges.HasValue)
				{
					int? inPlaceEncoderChanges = profile.InPlaceEncoderChanges;
					InPlaceEncoderChanges = inPlaceEncoderChanges.GetValueOrDefault() != 0 && inPlaceEncoderChanges.HasValue;
				}
				if (profile.LayersAlwaysOn.HasValue)
				{
					int? layersAlwaysOn = profile.LayersAlwaysOn;
					LayersAlwaysOn = layersAlwaysOn.GetValueOrDefault() != 0 && layersAlwaysOn.HasValue;
				}
				if (profile.SafetyOnEvidence.HasValue)
				{
					int? safetyOnEvidence = profile.SafetyOnEvidence;
					SafetyOnEvidence = safetyOnEvidence.GetValueOrDefault() != 0 && safetyOnEvidence.HasValue;
				}
				if (profile.ViewportGrowsAtOnce.HasValue)
				{
					int? viewportGrowsAtOnce = profile.ViewportGrowsAtOnce;
					ViewportGrowsAtOnce = viewportGrowsAtOnce.GetValueOrDefault() != 0 && viewportGrowsAtOnce.HasValue;
				}
				if (profile.PerViewerSend.HasValue)
				{
					int? perViewerSend = profile.PerViewerSend;
					PerViewerSend = perViewerSend.GetValueOrDefault() != 0 && perViewerSend.HasValue;
				}
				if (profile.KeyFrameTurns.HasValue)
				{
					int? keyFrameTurns = profile.KeyFrameTurns;
					KeyFrameTurns = keyFrameTurns.GetValueOrDefault() != 0 && keyFrameTurns.HasValue;
				}
				if (profile.DelayBasedRate.HasValue)
				{
					int? delayBasedRate = profile.DelayBasedRate;
					DelayBasedRate = delayBasedRate.GetValueOrDefault() != 0 && delayBasedRate.HasValue;
				}
				if (profile.LaneOnRate.HasValue)
				{
					int? laneOnRate = profile.LaneOnRate;
					LaneOnRate = laneOnRate.GetValueOrDefault() != 0 && laneOnRate.HasValue;
				}
				// No zero case: a profile 0 goes through Clamp and becomes 640 with a warning, and
				// 2560 becomes 1920.
				LaneMinWidth = Clamp(profile.LaneMinWidth, LaneMinWidth, 640, 1920, "LaneMinWidth", logger);
				if (profile.LaneOnRateAlone.HasValue)
				{
					int? laneOnRateAlone = profile.LaneOnRateAlone;
					LaneOnRateAlone = laneOnRateAlone.GetValueOrDefault() != 0 && laneOnRateAlone.HasValue;
				}
				// An exact 0 is kept as its own setting and skips Clamp. A null field fails the ==
				// 0 test, reaches Clamp and keeps the current value. So 0 stores 0, 800 stores
				// 800, 400 stores 640 with a warning, and 3840 stores 1920.
				StreamMinWidth = (profile.StreamMinWidth == 0) ? 0 : Clamp(profile.StreamMinWidth, StreamMinWidth, 640, 1920, "StreamMinWidth", logger);
				FloorMaxQuantizer = Clamp(profile.FloorMaxQuantizer, FloorMaxQuantizer, 48, 63, "FloorMaxQuantizer", logger);
				// Same zero rule. 0 is kept, 100 is raised to 250, 9000 is cut to 5000, and null
				// keeps the current warm-up.
				EncoderWarmupMs = (profile.EncoderWarmupMs == 0) ? 0 : Clamp(profile.EncoderWarmupMs, EncoderWarmupMs, 250, 5000, "EncoderWarmupMs", logger);
				// Zero rule again. Otherwise the range is 2050 to 15000, so 1000 becomes 2050.
				DtlsProgressCapMs = (profile.DtlsProgressCapMs == 0) ? 0 : Clamp(profile.DtlsProgressCapMs, DtlsProgressCapMs, 2050, 15000, "DtlsProgressCapMs", logger);
				// Zero rule. Otherwise the range is 10000 to 60000, so 5000 becomes 10000.
				DataChannelSctpGraceMs = (profile.DataChannelSctpGraceMs == 0) ? 0 : Clamp(profile.DataChannelSctpGraceMs, DataChannelSctpGraceMs, 10000, 60000, "DataChannelSctpGraceMs", logger);
				// Zero rule. Otherwise the range is 1000 to 30000.
				UnfedViewerAfterMs = (profile.UnfedViewerAfterMs == 0) ? 0 : Clamp(profile.UnfedViewerAfterMs, UnfedViewerAfterMs, 1000, 30000, "UnfedViewerAfterMs", logger);
				// No zero case. Once a value is given it is always held to 300 to 8000, so 0
				// becomes 300.
				UnfedViewerKbps = Clamp(profile.UnfedViewerKbps, UnfedViewerKbps, 300, 8000, "UnfedViewerKbps", logger);
				// Zero rule. Otherwise the range is 500 to 3000, so a request for 5000 is held at
				// 3000.
				LongPathRepairHoldMs = (profile.LongPathRepairHoldMs == 0) ? 0 : Clamp(profile.LongPathRepairHoldMs, LongPathRepairHoldMs, 500, 3000, "LongPathRepairHoldMs", logger);
				if (profile.LossCutNeedsPooledLoss.HasValue)
				{
					int? lossCutNeedsPooledLoss = profile.LossCutNeedsPooledLoss;
					LossCutNeedsPooledLoss = lossCutNeedsPooledLoss.GetValueOrDefault() != 0 && lossCutNeedsPooledLoss.HasValue;
				}
				if (profile.UnfedNeedsControlHeard.HasValue)
				{
					int? unfedNeedsControlHeard = profile.UnfedNeedsControlHeard;
					UnfedNeedsControlHeard = unfedNeedsControlHeard.GetValueOrDefault() != 0 && unfedNeedsControlHeard.HasValue;
				}
				if (profile.LaneBudgetInPlace.HasValue)
				{
					int? laneBudgetInPlace = profile.LaneBudgetInPlace;
					LaneBudgetInPlace = laneBudgetInPlace.GetValueOrDefault() != 0 && laneBudgetInPlace.HasValue;
				}
				if (profile.MotionSpeedFirst.HasValue)
				{
					int? motionSpeedFirst = profile.MotionSpeedFirst;
					MotionSpeedFirst = motionSpeedFirst.GetValueOrDefault() != 0 && motionSpeedFirst.HasValue;
				}
				// OvershootCeilingSteps and QueueHoldMs are held to 0 to 4 and 0 to 400. Both
				// ranges include 0, so neither needs the zero special case.
				OvershootCeilingSteps = Clamp(profile.OvershootCeilingSteps, OvershootCeilingSteps, 0, 4, "OvershootCeilingSteps", logger);
				QueueHoldMs = Clamp(profile.QueueHoldMs, QueueHoldMs, 0, 400, "QueueHoldMs", logger);
				if (profile.CalmReleasesCeiling.HasValue)
				{
					int? calmReleasesCeiling = profile.CalmReleasesCeiling;
					CalmReleasesCeiling = calmReleasesCeiling.GetValueOrDefault() != 0 && calmReleasesCeiling.HasValue;
				}
				if (profile.LaneRateAtCeiling.HasValue)
				{
					int? laneRateAtCeiling = profile.LaneRateAtCeiling;
					LaneRateAtCeiling = laneRateAtCeiling.GetValueOrDefault() != 0 && laneRateAtCeiling.HasValue;
				}
				if (profile.HighCeilingFollowsSlowest.HasValue)
				{
					int? highCeilingFollowsSlowest = profile.HighCeilingFollowsSlowest;
					HighCeilingFollowsSlowest = highCeilingFollowsSlowest.GetValueOrDefault() != 0 && highCeilingFollowsSlowest.HasValue;
				}
				if (profile.LaneOnSentRate.HasValue)
				{
					int? laneOnSentRate = profile.LaneOnSentRate;
					LaneOnSentRate = laneOnSentRate.GetValueOrDefault() != 0 && laneOnSentRate.HasValue;
				}
				// Both percentages stop at 90, so a profile asking for 100 is stored as 90 with a
				// warning.
				LaneYieldShortfallPct = Clamp(profile.LaneYieldShortfallPct, LaneYieldShortfallPct, 0, 90, "LaneYieldShortfallPct", logger);
				NativeHoldShortfallPct = Clamp(profile.NativeHoldShortfallPct, NativeHoldShortfallPct, 0, 90, "NativeHoldShortfallPct", logger);
				// BacklogPaceMs takes 0 to 500 and QueueAskSpacingMs takes 0 to 10000. Both accept
				// 0 directly.
				BacklogPaceMs = Clamp(profile.BacklogPaceMs, BacklogPaceMs, 0, 500, "BacklogPaceMs", logger);
				QueueAskSpacingMs = Clamp(profile.QueueAskSpacingMs, QueueAskSpacingMs, 0, 10000, "QueueAskSpacingMs", logger);
				if (profile.CeilingFollowsSlowest.HasValue)
				{
					int? ceilingFollowsSlowest = profile.CeilingFollowsSlowest;
					CeilingFollowsSlowest = ceilingFollowsSlowest.GetValueOrDefault() != 0 && ceilingFollowsSlowest.HasValue;
				}
				// Takes 0 to 120000.
				NativeGrantHoldMs = Clamp(profile.NativeGrantHoldMs, NativeGrantHoldMs, 0, 120000, "NativeGrantHoldMs", logger);
				if (profile.SharedFollowsSlower.HasValue)
				{
					int? sharedFollowsSlower = profile.SharedFollowsSlower;
					SharedFollowsSlower = sharedFollowsSlower.GetValueOrDefault() != 0 && sharedFollowsSlower.HasValue;
				}
				if (profile.MotionSpeedFirstSoloOnly.HasValue)
				{
					int? motionSpeedFirstSoloOnly = profile.MotionSpeedFirstSoloOnly;
					MotionSpeedFirstSoloOnly = motionSpeedFirstSoloOnly.GetValueOrDefault() != 0 && motionSpeedFirstSoloOnly.HasValue;
				}
				if (profile.LaneGentleTiers.HasValue)
				{
					int? laneGentleTiers = profile.LaneGentleTiers;
					LaneGentleTiers = laneGentleTiers.GetValueOrDefault() != 0 && laneGentleTiers.HasValue;
				}
				if (profile.LaneOnQueue.HasValue)
				{
					int? laneOnQueue = profile.LaneOnQueue;
					LaneOnQueue = laneOnQueue.GetValueOrDefault() != 0 && laneOnQueue.HasValue;
				}
				if (profile.CeilingCountsShed.HasValue)
				{
					int? ceilingCountsShed = profile.CeilingCountsShed;
					CeilingCountsShed = ceilingCountsShed.GetValueOrDefault() != 0 && ceilingCountsShed.HasValue;
				}
				if (profile.TemporalLayeringMode.HasValue)
				{
					int? temporalLayeringMode = profile.TemporalLayeringMode;
					TemporalLayeringMode = temporalLayeringMode.GetValueOrDefault() != 0 && temporalLayeringMode.HasValue;
				}
				if (profile.DelayCutQuietGuard.HasValue)
				{
					int? delayCutQuietGuard = profile.DelayCutQuietGuard;
					DelayCutQuietGuard = delayCutQuietGuard.GetValueOrDefault() != 0 && delayCutQuietGuard.HasValue;
				}
				if (profile.MotionReaskWaitsForVerdict.HasValue)
				{
					int? motionReaskWaitsForVerdict = profile.MotionReaskWaitsForVerdict;
					MotionReaskWaitsForVerdict = motionReaskWaitsForVerdict.GetValueOrDefault() != 0 && motionReaskWaitsForVerdict.HasValue;
				}
				if (profile.VideoCoarseShrink.HasValue)
				{
					int? videoCoarseShrink = profile.VideoCoarseShrink;
					VideoCoarseShrink = videoCoarseShrink.GetValueOrDefault() != 0 && videoCoarseShrink.HasValue;
				}
				if (profile.MonitorGoneFallback.HasValue)
				{
					int? monitorGoneFallback = profile.MonitorGoneFallback;
					MonitorGoneFallback = monitorGoneFallback.GetValueOrDefault() != 0 && monitorGoneFallback.HasValue;
				}
				if (profile.ViewerMonitorSwitch.HasValue)
				{
					int? viewerMonitorSwitch = profile.ViewerMonitorSwitch;
					ViewerMonitorSwitch = viewerMonitorSwitch.GetValueOrDefault() != 0 && viewerMonitorSwitch.HasValue;
				}
				if (profile.ClipboardImageOffUiThread.HasValue)
				{
					int? clipboardImageOffUiThread = profile.ClipboardImageOffUiThread;
					ClipboardImageOffUiThread = clipboardImageOffUiThread.GetValueOrDefault() != 0 && clipboardImageOffUiThread.HasValue;
				}
				// TierDwellMs takes 0 to 30000 and RecoveredToastMinMs takes 0 to 600000.
				TierDwellMs = Clamp(profile.TierDwellMs, TierDwellMs, 0, 30000, "TierDwellMs", logger);
				RecoveredToastMinMs = Clamp(profile.RecoveredToastMinMs, RecoveredToastMinMs, 0, 600000, "RecoveredToastMinMs", logger);
				// MotionPressureSustainMs follows the zero rule, otherwise 250 to 10000.
				// MotionReaskCapMs on the next line does not, so a 0 there becomes 60000.
				MotionPressureSustainMs = (profile.MotionPressureSustainMs == 0) ? 0 : Clamp(profile.MotionPressureSustainMs, MotionPressureSustainMs, 250, 10000, "MotionPressureSustainMs", logger);
				MotionReaskCapMs = Clamp(profile.MotionReaskCapMs, MotionReaskCapMs, 60000, 600000, "MotionReaskCapMs", logger);
				if (profile.RepairOnVideo.HasValue)
				{
					int? repairOnVideo = profile.RepairOnVideo;
					RepairOnVideo = repairOnVideo.GetValueOrDefault() != 0 && repairOnVideo.HasValue;
				}
				// Zero rule. Otherwise the range is 12000 to 20000, so 8000 is raised to 12000 and
				// 24000 is cut to 20000.
				HighCeilingKbps = (profile.HighCeilingKbps == 0) ? 0 : Clamp(profile.HighCeilingKbps, HighCeilingKbps, 12000, 20000, "HighCeilingKbps", logger);
				if (profile.FastResize.HasValue)
				{
					int? fastResize = profile.FastResize;
					FastResize = fastResize.GetValueOrDefault() != 0 && fastResize.HasValue;
				}
				// Zero rule. Otherwise the range is 5000 to 120000.
				ViewportShrinkHoldMs = (profile.ViewportShrinkHoldMs == 0) ? 0 : Clamp(profile.ViewportShrinkHoldMs, ViewportShrinkHoldMs, 5000, 120000, "ViewportShrinkHoldMs", logger);
				// SharedCeilingSteps takes 0 to 2 and StarvedCeilingSteps takes 0 to 4.
				SharedCeilingSteps = Clamp(profile.SharedCeilingSteps, SharedCeilingSteps, 0, 2, "SharedCeilingSteps", logger);
				StarvedCeilingSteps = Clamp(profile.StarvedCeilingSteps, StarvedCeilingSteps, 0, 4, "StarvedCeilingSteps", logger);
				if (profile.HostCpuPriority.HasValue)
				{
					int? hostCpuPriority = profile.HostCpuPriority;
					HostCpuPriority = hostCpuPriority.GetValueOrDefault() != 0 && hostCpuPriority.HasValue;
				}
				// The last clamp, so the two cross-checks below see every integer already in its
				// final range.
				LossRetryQuantizerSteps = Clamp(profile.LossRetryQuantizerSteps, LossRetryQuantizerSteps, 0, 4, "LossRetryQuantizerSteps", logger);
				// Cross-check on clamped values: the maximum keyframe size may not end below the
				// base size. For example, base 131072 and max 65536 leave both at 131072, and the
				// warning reports the old max. Both share one range, so the raised max stays
				// inside it.
				if (KeyFrameMaxTargetBytes < KeyFrameTargetBytes)
				{
					if (logger != null)
					{
						LoggerExtensions.LogWarning(logger, "Tuning: KeyFrameMaxTargetBytes ({Max}) was below KeyFrameTargetBytes ({Base}) — raising the maximum to match, or a clean link would earn a SMALLER keyframe than a lossy one", KeyFrameMaxTargetBytes, KeyFrameTargetBytes);
					}
					KeyFrameMaxTargetBytes = KeyFrameTargetBytes;
				}
				// Same kind of cross-check for the document thresholds: entry 800 and exit 500
				// leave exit at 800. Both use 0 to 20000, so the raised value stays in range.
				if (DocumentExitKbps < DocumentEntryKbps)
				{
					if (logger != null)
					{
						LoggerExtensions.LogWarning(logger, "Tuning: DocumentExitKbps ({Exit}) was below DocumentEntryKbps ({Entry}) — raising the exit to match, or the session would flip tiers continuously", DocumentExitKbps, DocumentEntryKbps);
					}
					DocumentExitKbps = DocumentEntryKbps;
				}
				// Logs the settings as they stand after all clamps and cross-checks, not the raw
				// profile values.
				if (logger != null)
				{
					// Message-template placeholders are matched to arguments by position, not by
					// name. A setting added to this log needs its placeholder and its argument at
					// the same position in each list. The minorFps entry gets 0 while
					// MinorChangeFpsCapEnabled is false, and the cap otherwise.
					LoggerExtensions.LogInformation(logger, "Tuning profile '{Name}' applied: minBitsPerFrame={Bits}, reconnect={Kbps}kbps/{Hold}ms, maxReorderHold={Reorder}ms, document={Entry}/{Exit}kbps, batteryFps={Fps}, cursorHz={Hz}, keyframe={KfBase}/{KfMax}B, nackAttempts={Nack}, kfEscalationSteps={KfEsc}, temporalLayers={Layers}, isolationLane={Lane}, deferRefinements={Defer}, lossRetrySteps={Retry}, laneOnHoled={LaneHoled}, loneToLane={LoneToLane}, laneThread={LaneThread}, laneTiers={LaneTiers}, kfMarkFirst={KfMark}, laneThrottle={LaneThrottle}, laneStay={LaneStay}, laneBudget={LaneBudget}, laneYields={LaneYields}, uplinkCap={UplinkCap}, lossHolds={LossHolds}, minorFps={MinorFps}, nativeNearUnity={Native}, viewerBgra={Bgra}, realtimeEncodeBound={Realtime}, laneYieldKeepsTier={YieldTier}, rttRepairHold={RttHold}, nackEveryHole={EveryHole}, laneUndeliveredThrottled={LaneUndelivered}, kfDeferralNotice={DeferralNotice}, laneShortInterval={LaneShortInterval}, hostCpuPriority={HostCpuPriority}, sharedShortInterval={SharedShortInterval}, backoffSkipsFloor={BackoffSkipsFloor}, sharedLinkPacing={SharedLinkPacing}, batteryFrameCap={BatteryFrameCap}, quickPasteResends={QuickPasteResends}, neverPaintDamaged={NeverPaintDamaged}, lostKfOnHoledReport={LostKfOnHoledReport}, hostPaceBudget={HostPaceBudget}kbps, lossRetryBackoff={LossRetryBackoff}, hostUploadShare={HostUploadShare}, sharedTroubleKfNow={SharedTroubleKfNow}, motionExitDwell={MotionExitDwell}, flapPinRenews={FlapPinRenews}, uploadSteady={UploadSteady}, uploadLate={UploadLate}, sharedTroubleSpacing={SharedTroubleSpacing}, rebaseIsLoss={RebaseIsLoss}, pacedSendAhead={PacedSendAhead}, uploadGrowOnProof={UploadGrowOnProof}, kfStepOnFresh={KfStepOnFresh}, kfRepairHold={KfRepairHold}, uploadRekey={UploadRekey}, clipboardChangeNotice={ClipboardChangeNotice}, frameIntegrity={FrameIntegrity}, pictureIdAlways={PictureIdAlways}, viewerSendOwnership={ViewerSendOwnership}, uploadBreakMemory={UploadBreakMemory}, sendBlockedIsCongestion={SendBlockedIsCongestion}, backlogKfStep={BacklogKfStep}, uploadProofAfterCut={UploadProofAfterCut}, sendBlockedToCapacity={SendBlockedToCapacity}, rtpSameTickMinimal={RtpSameTickMinimal}, laneReturnOnRequests={LaneReturnOnRequests}, safetyIgnoresShielded={SafetyIgnoresShielded}, uploadGrowNeedsSendHeadroom={UploadGrowNeedsSendHeadroom}, safetyStillScreen={SafetyStillScreen}, laneKfCreditCap={LaneKfCreditCap}, wireSplitTiming={WireSplitTiming}, runtimeBitrate={RuntimeBitrate}, sendMeterSpans={SendMeterSpans}, hostCollapseCutsUpload={HostCollapseCutsUpload}, rememberUnderBreak={RememberUnderBreak}, laneRefusedInSharedTrouble={LaneRefusedInSharedTrouble}, uploadCutHalvesAtMost={UploadCutHalvesAtMost}, laneHeldInSharedTrouble={LaneHeldInSharedTrouble}, runtimeBitrateLayered={RuntimeBitrateLayered}, laneCeilingPastSize={LaneCeilingPastSize}, uploadLossCountsLinks={UploadLossCountsLinks}, uploadFurtherCutNeedsUse={UploadFurtherCutNeedsUse}, uploadRememberHalvesAtMost={UploadRememberHalvesAtMost}, uploadRestartsAfterIdle={UploadRestartsAfterIdle}, signalingWaitsForToken={SignalingWaitsForToken}, sharedCeilingSteps={SharedCeilingSteps}, goldenRecovery={GoldenRecovery}, stillKeyFrameRefines={StillKeyFrameRefines}, encodeBoundStillSpeed={EncodeBoundStillSpeed}, kfOwnCeiling={KfOwnCeiling}, inPlaceEncoder={InPlaceEncoder}, layersAlwaysOn={LayersAlwaysOn}, safetyOnEvidence={SafetyOnEvidence}, viewportGrowsAtOnce={ViewportGrowsAtOnce}, perViewerSend={PerViewerSend}, kfTurns={KfTurns}, delayBasedRate={DelayBasedRate}, laneOnRate={LaneOnRate}, laneMinWidth={LaneMinWidth}, repairOnVideo={RepairOnVideo}, highCeiling={HighCeiling}kbps, fastResize={FastResize}, viewportShrinkHold={ViewportShrinkHold}ms, starvedCeilingSteps={StarvedCeilingSteps}, laneOnRateAlone={LaneOnRateAlone}, streamMinWidth={StreamMinWidth}, floorMaxQuantizer={FloorMaxQuantizer}, encoderWarmup={EncoderWarmup}ms, dtlsProgressCap={DtlsProgressCap}ms, dataChannelSctpGrace={DataChannelSctpGrace}ms, unfedViewer={UnfedViewerAfter}ms/{UnfedViewerKbps}kbps, longPathRepairHold={LongPathRepairHold}ms, lossCutNeedsPooledLoss={LossCutNeedsPooledLoss}, unfedNeedsControlHeard={UnfedNeedsControlHeard}, laneBudgetInPlace={LaneBudgetInPlace}, motionSpeedFirst={MotionSpeedFirst}, motionPressureSustain={MotionPressureSustain}ms, motionReaskCap={MotionReaskCap}ms, overshootCeilingSteps={OvershootCeilingSteps}, queueHold={QueueHold}ms, calmReleasesCeiling={CalmReleasesCeiling}, laneRateAtCeiling={LaneRateAtCeiling}, highCeilingFollowsSlowest={HighCeilingFollowsSlowest}, laneOnSentRate={LaneOnSentRate}, laneYieldShortfall={LaneYieldShortfall}%, nativeHoldShortfall={NativeHoldShortfall}%, backlogPace={BacklogPace}ms, queueAskSpacing={QueueAskSpacing}ms, ceilingFollowsSlowest={CeilingFollowsSlowest}, nativeGrantHold={NativeGrantHold}ms, sharedFollowsSlower={SharedFollowsSlower}, motionSpeedFirstSoloOnly={MotionSpeedFirstSoloOnly}, laneGentleTiers={LaneGentleTiers}, laneOnQueue={LaneOnQueue}, ceilingCountsShed={CeilingCountsShed}, temporalLayeringMode={TemporalLayeringMode}, delayCutQuietGuard={DelayCutQuietGuard}, motionReaskWaitsForVerdict={MotionReaskWaitsForVerdict}, videoCoarseShrink={VideoCoarseShrink}, monitorGoneFallback={MonitorGoneFallback}, viewerMonitorSwitch={ViewerMonitorSwitch}, clipboardImageOffUiThread={ClipboardImageOffUiThread}, tierDwell={TierDwellMs}ms, recoveredToastMin={RecoveredToastMinMs}ms", profile.Name ?? "(unnamed)", MinBitsPerFrame, ReconnectStartKbps, ReconnectHoldMs, MaxReorderHoldMs, DocumentEntryKbps, DocumentExitKbps, BatteryFpsCap, CursorSendsPerSecond, KeyFrameTargetBytes, KeyFrameMaxTargetBytes, NackMaxAttempts, KeyFrameEscalationSteps, TemporalLayers, IsolationLane, DeferRefinementRebuilds, LossRetryQuantizerSteps, LaneEntryOnHoledKeyFrames, LoneSuffererToLane, LaneEncodeOffCaptureThread, LaneTiers, KeyFrameMarkAtFirstRequest, LaneRequestThrottle, LaneMinimumStay, LaneReachableBudget, LaneYieldsToMainEncode, AggregateUplinkCap, LossBackoffHolds, MinorChangeFpsCapEnabled ? MinorChangeFpsCap : 0, NativeEncodeNearUnity, ViewerBgra32, RealtimeWhenEncodeBound, LaneYieldKeepsTier, RttSizedRepairHold, NackEveryHole, LaneUndeliveredThrottled, KeyFrameDeferralNotice, LaneShortRequestInterval, HostCpuPriority, SharedShortRequestInterval, LossBackoffSkipsFloor, SharedLinkPacing, BatteryFrameCap, QuickPasteAlwaysResends, NeverPaintDamagedFrames, LostKeyFrameOnHoledReport, HostPaceBudgetKbps, LossRetryReleaseBackoff, HostUploadShare, SharedTroubleKeyFrameNow, MotionExitDwell, FlapPinRenews, UploadSteadyEvidence, UploadLateIsCongestion, SharedTroubleKeyFrameSpacing, StreamRebaseIsLoss, PacedSendAhead, UploadGrowOnProof, KeyFrameStepOnFreshEvidence, KeyFrameRepairHold, UploadRekeyOnNetworkChange, ClipboardChangeNotice, FrameIntegrityCheck, PictureIdAlways, ViewerSendOwnership, UploadBreakMemory, SendBlockedIsCongestion, BacklogKeyFrameStep, UploadProofAfterCut, SendBlockedToCapacity, RtpSameTickMinimal, LaneReturnOnRequests, SafetyIgnoresShieldedViewers, UploadGrowNeedsSendHeadroom, SafetyStillScreenStretch, LaneKeyFrameCreditCap, WireSplitTiming, RuntimeBitrateChange, SendMeterSpans, HostCollapseCutsUpload, RememberUnderBreak, LaneRefusedInSharedTrouble, UploadCutHalvesAtMost, LaneHeldInSharedTrouble, RuntimeBitrateLayered, LaneCeilingPastSize, UploadLossCountsLinks, UploadFurtherCutNeedsUse, UploadRememberHalvesAtMost, UploadRestartsAfterIdle, SignalingWaitsForToken, SharedCeilingSteps, GoldenRecovery, StillKeyFrameRefines, EncodeBoundStillSpeed, KeyFrameOwnCeiling, InPlaceEncoderChanges, LayersAlwaysOn, SafetyOnEvidence, ViewportGrowsAtOnce, PerViewerSend, KeyFrameTurns, DelayBasedRate, LaneOnRate, LaneMinWidth, RepairOnVideo, HighCeilingKbps, FastResize, ViewportShrinkHoldMs, StarvedCeilingSteps, LaneOnRateAlone, StreamMinWidth, FloorMaxQuantizer, EncoderWarmupMs, DtlsProgressCapMs, DataChannelSctpGraceMs, UnfedViewerAfterMs, UnfedViewerKbps, LongPathRepairHoldMs, LossCutNeedsPooledLoss, UnfedNeedsControlHeard, LaneBudgetInPlace, MotionSpeedFirst, MotionPressureSustainMs, MotionReaskCapMs, OvershootCeilingSteps, QueueHoldMs, CalmReleasesCeiling, LaneRateAtCeiling, HighCeilingFollowsSlowest, LaneOnSentRate, LaneYieldShortfallPct, NativeHoldShortfallPct, BacklogPaceMs, QueueAskSpacingMs, CeilingFollowsSlowest, NativeGrantHoldMs, SharedFollowsSlower, MotionSpeedFirstSoloOnly, LaneGentleTiers, LaneOnQueue, CeilingCountsShed, TemporalLayeringMode, DelayCutQuietGuard, MotionReaskWaitsForVerdict, VideoCoarseShrink, MonitorGoneFallback, ViewerMonitorSwitch, ClipboardImageOffUiThread, TierDwellMs, RecoveredToastMinMs);
				}
			}
		}

		/// <summary>
		/// Writes the built-in value back into every setting that ApplyProfile can change,
		/// including both MinorChangeFps values, and clears ProfileName. No range checks or
		/// cross-checks run and nothing is logged. The literals here must stay equal to the
		/// property initializers and the Default constants. The keyframe pair (262144 against
		/// 65536) and the document pair (500 against 300) already meet the ordering ApplyProfile
		/// enforces.
		/// </summary>
		public static void ApplyCompiledDefaults()
		{
			MinBitsPerFrame = 60000;
			ReconnectStartKbps = 1200;
			ReconnectHoldMs = 5000;
			MaxReorderHoldMs = 200;
			DocumentEntryKbps = 300;
			DocumentExitKbps = 500;
			BatteryFpsCap = 15;
			CursorSendsPerSecond = 120;
			PointerHostHoldMs = 1000;
			PointerHandoffMs = 500;
			PointerHostIdleHideMs = 10000;
			EncoderQMax = 16;
			KeyFrameTargetBytes = 65536;
			KeyFrameMaxTargetBytes = 262144;
			NackMaxAttempts = 3;
			NackRepairBudgetBytes = 102400;
			TransferMaxKbps = 4000;
			GradientBackoffMicros = 3000;
			NackReorderGraceMs = 25;
			TemporalLayers = 2;
			KeyFrameEscalationSteps = 4;
			IsolationLane = true;
			DeferRefinementRebuilds = true;
			LaneEntryOnHoledKeyFrames = true;
			LoneSuffererToLane = true;
			LaneEncodeOffCaptureThread = true;
			LaneTiers = true;
			KeyFrameMarkAtFirstRequest = true;
			LaneRequestThrottle = true;
			LaneMinimumStay = true;
			LaneReachableBudget = true;
			LaneYieldsToMainEncode = true;
			AggregateUplinkCap = true;
			LossBackoffHolds = true;
			// The enable flag and the cap are restored as a pair, matching the two values
			// ApplyProfile derives from one profile field.
			MinorChangeFpsCapEnabled = true;
			MinorChangeFpsCap = 5;
			NativeEncodeNearUnity = false;
			ViewerBgra32 = true;
			RealtimeWhenEncodeBound = true;
			LaneYieldKeepsTier = true;
			RttSizedRepairHold = true;
			NackEveryHole = true;
			LaneUndeliveredThrottled = true;
			KeyFrameDeferralNotice = true;
			LaneShortRequestInterval = true;
			SharedShortRequestInterval = false;
			LossBackoffSkipsFloor = true;
			SharedLinkPacing = true;
			BatteryFrameCap = false;
			QuickPasteAlwaysResends = true;
			NeverPaintDamagedFrames = true;
			LostKeyFrameOnHoledReport = true;
			HostPaceBudgetKbps = 16000;
			LossRetryReleaseBackoff = true;
			HostUploadShare = true;
			SharedTroubleKeyFrameNow = true;
			MotionExitDwell = true;
			FlapPinRenews = true;
			UploadSteadyEvidence = true;
			UploadLateIsCongestion = true;
			SharedTroubleKeyFrameSpacing = true;
			StreamRebaseIsLoss = true;
			PacedSendAhead = true;
			UploadGrowOnProof = true;
			KeyFrameStepOnFreshEvidence = true;
			KeyFrameRepairHold = true;
			UploadRekeyOnNetworkChange = true;
			ClipboardChangeNotice = true;
			FrameIntegrityCheck = true;
			PictureIdAlways = true;
			ViewerSendOwnership = true;
			UploadBreakMemory = true;
			SendBlockedIsCongestion = true;
			BacklogKeyFrameStep = true;
			UploadProofAfterCut = true;
			SendBlockedToCapacity = true;
			RtpSameTickMinimal = true;
			LaneReturnOnRequests = true;
			SafetyIgnoresShieldedViewers = true;
			UploadGrowNeedsSendHeadroom = true;
			SafetyStillScreenStretch = true;
			LaneKeyFrameCreditCap = true;
			WireSplitTiming = true;
			RuntimeBitrateChange = true;
			SendMeterSpans = true;
			HostCollapseCutsUpload = true;
			RememberUnderBreak = true;
			LaneRefusedInSharedTrouble = true;
			UploadCutHalvesAtMost = true;
			LaneHeldInSharedTrouble = true;
			RuntimeBitrateLayered = true;
			LaneCeilingPastSize = true;
			UploadLossCountsLinks = true;
			UploadFurtherCutNeedsUse = true;
			UploadRememberHalvesAtMost = true;
			UploadRestartsAfterIdle = true;
			SignalingWaitsForToken = true;
			SharedCeilingSteps = 1;
			GoldenRecovery = false;
			StillKeyFrameRefines = true;
			EncodeBoundStillSpeed = true;
			KeyFrameOwnCeiling = true;
			InPlaceEncoderChanges = true;
			LayersAlwaysOn = true;
			SafetyOnEvidence = true;
			ViewportGrowsAtOnce = true;
			PerViewerSend = true;
			KeyFrameTurns = true;
			DelayBasedRate = true;
			LaneOnRate = true;
			LaneMinWidth = 1280;
			RepairOnVideo = true;
			HighCeilingKbps = 16000;
			FastResize = true;
			ViewportShrinkHoldMs = 30000;
			StarvedCeilingSteps = 4;
			LaneOnRateAlone = false;
			StreamMinWidth = 1280;
			FloorMaxQuantizer = 63;
			EncoderWarmupMs = 1500;
			DtlsProgressCapMs = 8000;
			DataChannelSctpGraceMs = 20000;
			UnfedViewerAfterMs = 3000;
			UnfedViewerKbps = 1200;
			LongPathRepairHoldMs = 3000;
			LossCutNeedsPooledLoss = true;
			UnfedNeedsControlHeard = true;
			LaneBudgetInPlace = true;
			MotionSpeedFirst = true;
			MotionPressureSustainMs = 2000;
			MotionReaskCapMs = 120000;
			OvershootCeilingSteps = 4;
			QueueHoldMs = 150;
			CalmReleasesCeiling = true;
			LaneRateAtCeiling = true;
			HighCeilingFollowsSlowest = true;
			LaneOnSentRate = true;
			LaneYieldShortfallPct = 20;
			NativeHoldShortfallPct = 20;
			BacklogPaceMs = 0;
			QueueAskSpacingMs = 2000;
			CeilingFollowsSlowest = true;
			NativeGrantHoldMs = 5000;
			SharedFollowsSlower = true;
			MotionSpeedFirstSoloOnly = true;
			LaneGentleTiers = true;
			LaneOnQueue = true;
			CeilingCountsShed = true;
			TemporalLayeringMode = false;
			DelayCutQuietGuard = true;
			MotionReaskWaitsForVerdict = false;
			VideoCoarseShrink = false;
			MonitorGoneFallback = true;
			ViewerMonitorSwitch = true;
			ClipboardImageOffUiThread = true;
			TierDwellMs = 3000;
			RecoveredToastMinMs = 10000;
			HostCpuPriority = true;
			LossRetryQuantizerSteps = 1;
			// Cleared, so ProfileName reads null after a reset just as it does before any profile
			// is applied.
			ProfileName = null;
		}

		/// <summary>
		/// Resolves one optional integer from a profile. Null returns the fallback, which every
		/// caller passes as the setting's current value. A value is forced into min to max by
		/// Math.Clamp, and a warning is logged only when that changed it and a logger is present.
		/// Every caller passes min no greater than max, which Math.Clamp requires.
		/// </summary>
		private static int Clamp(int? requested, int fallback, int min, int max, string name, ILogger logger)
		{
			// The fallback is returned without a range check, so it is only as valid as the value
			// already stored.
			if (!requested.HasValue)
			{
				return fallback;
			}
			// For example, requested 700 with min 0 and max 500 gives 500, while requested 300
			// gives 300 unchanged.
			int clamped = Math.Clamp(requested.Value, min, max);
			// Only a changed value triggers the warning, so in-range requests log nothing. With a
			// null logger, out-of-range values are still clamped, just silently.
			if (clamped != requested.Value && logger != null)
			{
				LoggerExtensions.LogWarning(logger, "Tuning: {Name}={Requested} is outside the supported range {Min}-{Max}; using {Clamped}", name, requested.Value, min, max, clamped);
			}
			return clamped;
		}
	}
}
