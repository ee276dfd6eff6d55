/*
 * Serves the shared screen to WebRTC viewers, lets the host or a permitted viewer switch the
 * captured monitor, and keeps one encoder's target bitrate matched to viewer requests, measured
 * rates and host limits. A monitor switch leaves a note in pendingMonitorSwitch before the capture
 * changes. ApplyMonitorSwitch or ReKeyframeOnMonitorChange, whichever takes the note first, sends
 * it to each viewer over its open control channel. Rate work runs through AdjustEncoderTarget,
 * which UpdateViewerFeedbackStates and RequestRateRecalc call; it reads and writes the encoder
 * ceiling and the disposed flag only under encoderLock. Both events keep their handler lists with
 * lock-free compare-exchange loops, not a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SIPSorcery.Net;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;

namespace Streaming.Host
{
    internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
    {
        private IReadOnlyList<RtcIceServer> iceServers;
        /// <summary>
        /// Live viewer sessions keyed by viewer id; every loop in this class that sends display
        /// info or works out a rate walks this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebRtcSession> viewers;
        private readonly ConcurrentDictionary<string, byte> seenViewerIds;
        /// <summary>
        /// Display names by viewer id, filled by SetViewerName; monitor-switch logs and notes fall
        /// back to the raw id when no name is stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> viewerNames;
        /// <summary>
        /// Per-address input grants; CanViewerControlInput consults them only when at least one
        /// grant exists and otherwise treats the viewer as fully granted.
        /// </summary>
        private readonly ViewerInputGrants inputGrants;
        private readonly ConcurrentDictionary<string, string> viewerAppIds;
        private readonly ConcurrentDictionary<string, List<IceCandidateDto>> pendingIceCandidates;
        private readonly ConcurrentDictionary<string, FirstSeenRecord> viewerTracks;
        /// <summary>
        /// Guards the encoder ceiling (target bitrate, speed, stall flag) together with the
        /// disposed check, so a rate change is never written after disposal.
        /// </summary>
        private readonly object encoderLock;
        private readonly System.Diagnostics.Stopwatch frameStopwatch;
        private readonly FrameSendGate frameSendGate;
        private EncoderSession encoderSession;
        private readonly RateWindow frameQueue;
        private readonly ActivityThrottle clock;
        private long currentFrameSeq;
        private long lastProbeTick;
        private readonly object rtpClockLock;
        private WebRtcSession[] activeViewers;
        private readonly HashSet<string> knownViewerIds;
        private readonly SizeFlapGuard packetPacer;
        private readonly CaptureDiagnostics diagnostics;
        private int uploadAdjustCount;
        private readonly SemaphoreSlim sendSemaphore;
        /// <summary>
        /// Reason code (0 to 5) of the last logged target change, compared in AdjustEncoderTarget
        /// to decide whether a new change is logged at Information or only at Debug.
        /// </summary>
        private int lastPressureKind;
        /// <summary>
        /// Last leftover list written by UpdateSharedRateNote, used to skip repeating the same
        /// note; it starts null, so even an empty first list differs and gets written.
        /// </summary>
        private string lastSharedRateNote;
        /// <summary>
        /// Used as its own lock in AdjustEncoderTarget and GetUploadLimitKbps, because calls to
        /// adjust the rate can come from more than one thread.
        /// </summary>
        private readonly FrameIntervalThrottle uplinkMeter;
        /// <summary>
        /// Locked on itself when its current rate is read for the host upload share limit.
        /// </summary>
        private readonly RateCalculator rateCalculator;
        private readonly RateTracker sendPolicy;
        private readonly ChangeGate2 changeGate;
        private volatile string uploadBasisNote;
        private volatile int pressureCounter;
        private volatile int fpsCap;
        private long lastRecoveryTick;
        private readonly StepController feedbackStats;
        private readonly object ladderLock;
        private readonly bool[] diagonalHits;
        private readonly int[] pacedSlots;
        private readonly Channel<InputEventDto> injectionQueue;
        private readonly object injectLock;
        private readonly object encodeLock;
        private readonly object overlayLock;
        private readonly PointerRegistry inputRules;
        private readonly Dictionary<string, ViewerPointerUpdate> shownPointers;
        private readonly object cursorLock;
        /// <summary>
        /// Decides whether a reactive, non-stalled rate change may go through now;
        /// AdjustEncoderTarget calls it only for reactive changes.
        /// </summary>
        private readonly ChangeGate2 gateController;
        private readonly QualityProbe qualityProbe;
        private readonly SlidingWindowCounter stabilityTracker;
        private readonly RollingRateCounter quantizerStepper;
        private readonly CapTracker inputAccess;
        private readonly SwitchHysteresis linkMonitor;
        private readonly RateBudget rateBudget;
        private readonly RatioTracker bandwidthEstimator;
        private readonly FrameStats feedbackTracker;
        private readonly BitrateController throttle;
        private readonly CpuLoadSampler cpuSampler;
        private readonly RecoveryController congestionModel;
        private volatile int cpuLoadPercent;
        private volatile int cpuLoadLast;
        private readonly uint[] packetCounts;
        private readonly long[] byteCounts;
        private readonly string[] viewerIdList;
        private readonly ChangeGate2 keyframeEscalator;
        private readonly object escalationLock;
        private readonly PointerTrail keyframeScheduler;
        private long lastKeyframeTick;
        private int keyframeCount;
        private readonly MotionClassifier encodeLimiter;
        private readonly object sinkLock;

        /// <summary>
        /// Runs after the captured monitor has changed: it marks every viewer with IsClosing and
        /// sends each open control channel the new device name. A monitor-switch note still waiting
        /// is atomically taken, so it reaches viewers from here and not a second time from
        /// ApplyMonitorSwitch.
        /// </summary>
        private void ReKeyframeOnMonitorChange(MonitorInfo monitor)
        {
            debugLogger.LogInformation("Shared monitor changed to {Device} ({W}x{H}, primary={Primary}) — re-keyframing viewers",
                monitor.DeviceName, monitor.Width, monitor.Height, monitor.IsPrimary);
            // Exchange with null makes this the only consumer of the note; when ApplyMonitorSwitch
            // already took it, held is null and viewers get the device name with no note text.
            MonitorNote? held = Interlocked.Exchange(ref pendingMonitorSwitch, null);
            foreach (WebRtcSession viewer in viewers.Values)
            {
                viewer.IsClosing = true;
                ControlChannel? controlChannel = viewer.ControlChannel;
                if (controlChannel != null && controlChannel.IsOpen)
                    SendDisplayInfo(controlChannel, viewer, held?.TextFor(viewer.GetSessionKey()), monitor.DeviceName);
            }
        }

        /// <summary>
        /// Sends every viewer with an open control channel a fresh display-info message that has no
        /// note and no device name; viewers whose channel is missing or closed are skipped.
        /// </summary>
        public void ResendDisplayInfo()
        {
            foreach (WebRtcSession viewer in viewers.Values)
            {
                ControlChannel? controlChannel = viewer.ControlChannel;
                if (controlChannel != null && controlChannel.IsOpen)
                    SendDisplayInfo(controlChannel, viewer, null, null);
            }
        }

        /// <summary>
        /// Fires when a viewer switches the shared monitor: the device name and the
        /// note naming who switched it.
        /// </summary>
        public event Action<string, string>? OnViewerSwitchedMonitor
        {
            // Lock-free subscribe: combine against a snapshot and publish only if the field still
            // holds that snapshot, retrying otherwise, so two threads subscribing at the same time
            // cannot lose one handler.
            add
            {
                Action<string, string>? current = viewerSwitchedMonitorHandlers;
                Action<string, string>? seen;
                do
                {
                    seen = current;
                    var combined = (Action<string, string>?)Delegate.Combine(seen, value);
                    current = Interlocked.CompareExchange(ref viewerSwitchedMonitorHandlers, combined, seen);
                } while (!ReferenceEquals(current, seen));
            }
            // Same compare-exchange retry as add, with Delegate.Remove; removing a handler that
            // was never added leaves the list unchanged.
            remove
            {
                Action<string, string>? current = viewerSwitchedMonitorHandlers;
                Action<string, string>? seen;
                do
                {
                    seen = current;
                    var reduced = (Action<string, string>?)Delegate.Remove(seen, value);
                    current = Interlocked.CompareExchange(ref viewerSwitchedMonitorHandlers, reduced, seen);
                } while (!ReferenceEquals(current, seen));
            }
        }

        /// <summary>
        /// Asks the host capture to show a different monitor and tells each viewer
        /// which monitor is shared now.
        /// </summary>
        /// <param name="deviceName">The monitor to capture.</param>
        /// <param name="viewerNote">The note shown to the viewers, or null.</param>
        public void SwitchMonitor(string deviceName, string? viewerNote)
            => ApplyMonitorSwitch(deviceName, viewerNote, byViewerId: null);

        /// <param name="byViewerId">Which viewer chose it, or null when the host's own
        /// buttons did.</param>
        private void ApplyMonitorSwitch(string deviceName, string? viewerNote, string? byViewerId)
        {
            // Publishes the note before the capture switches, so a monitor-change callback raised
            // during SetCaptureMonitor can find it and deliver it.
            Volatile.Write(ref pendingMonitorSwitch, new MonitorNote(viewerNote, byViewerId));
            screenCapture.SetCaptureMonitor(deviceName);
            // Takes the note back; null means ReKeyframeOnMonitorChange already delivered it, so
            // returning here avoids sending viewers the same note twice.
            var held = Interlocked.Exchange(ref pendingMonitorSwitch, null);
            if (held is null) return;
            foreach (var kvp in viewers)
            {
                var viewer = kvp.Value;
                var controlChannel = viewer.ControlChannel;
                if (controlChannel is null || !controlChannel.IsOpen) continue;
                // TextFor gets each viewer's session key, so the note text can differ per viewer.
                SendDisplayInfo(controlChannel, viewer, held.TextFor(viewer.GetSessionKey()), null);
            }
        }

        /// <summary>
        /// Handles a viewer's request to watch another monitor. It looks up the device by name,
        /// asks MonitorSwitchHelper for a denial reason based on the tuning default, the host
        /// setting, the viewer's input permission and whether the monitor exists, and replies with
        /// the refusal on the viewer's control channel when there is one. Otherwise it switches the
        /// capture with a "now viewing" note and then raises OnViewerSwitchedMonitor.
        /// </summary>
        private void HandleViewerMonitorRequest(string viewerId, WebRtcSession viewer, string deviceName)
        {
            var filter = new DeviceNameFilter { TargetDeviceName = deviceName };
            string who = viewerNames.TryGetValue(viewerId, out string? knownName) ? knownName : viewerId;
            // The first monitor whose device name matches wins; no match leaves monitor null,
            // which is refused below even if the helper returned no reason.
            MonitorInfo? monitor = screenCapture.GetMonitors().FirstOrDefault(filter.MatchesDevice);
            string? refusal = MonitorSwitchHelper.GetSwitchDenialReason(
                TuningDefaults.ViewerMonitorSwitch,
                settingsService.Current.AllowViewerMonitorSwitch,
                CanViewerControlInput(viewer),
                monitor);
            if (refusal != null || monitor == null)
            {
                debugLogger.LogInformation("Viewer {ViewerId} ('{Who}') asked to watch {Device}: refused - {Reason}",
                    viewerId, who, filter.TargetDeviceName, refusal);
                ControlChannel? controlChannel = viewer.ControlChannel;
                if (controlChannel != null && controlChannel.IsOpen)
                    SendDisplayInfo(controlChannel, viewer, refusal, null);
                return;
            }
            debugLogger.LogInformation("Viewer {ViewerId} ('{Who}') switched the shared monitor to {Device} ({Label})",
                viewerId, who, monitor.DeviceName, MonitorSwitchHelper.DescribeMonitor(monitor));
            diagnostics.Note($"viewer {viewerId} switched the shared monitor to {monitor.DeviceName} (3.9.12)");
            // Switch first, then raise the event, so handlers run after the capture target and
            // viewer notes are already set.
            ApplyMonitorSwitch(monitor.DeviceName, MonitorSwitchHelper.DescribeNowViewing(who, monitor), viewerId);
            viewerSwitchedMonitorHandlers?.Invoke(monitor.DeviceName, MonitorSwitchHelper.DescribeSwitchedBy(who, monitor));
        }

        /// <summary>
        /// Permission to switch monitors follows input control: it builds the same input context a
        /// mouse move from this viewer would get and returns true only when InputRules gives
        /// TaskStage.Value0. A null viewer resolves its grant with a null address.
        /// </summary>
        private bool CanViewerControlInput(WebRtcSession? viewer)
        {
            VeldeViaSettings settings = settingsService.Current;
            ViewerInputGrant grant = inputGrants.Any ? inputGrants.Resolve(viewer?.RemoteAddress) : ViewerInputGrant.Full;
            var context = new InputRules.InputContext(
                screenCapture.IsCapturing,
                SessionMouseInputEnabled,
                SessionKeyboardInputEnabled,
                grant.Mouse,
                grant.Keyboard,
                settings.AllowRemoteAppControl,
                settings.AllowRemoteViewerPanelControl,
                TaskKind.Value0);
            // MouseMove is the sample event, so the keyboard grant and keyboard session flag go
            // into the context but only matter if InputRules uses them for mouse moves.
            return InputRules.Evaluate(InputEventType.MouseMove, in context) == TaskStage.Value0;
        }

        /// <summary>
        /// Blank or whitespace-only names are ignored and leave any earlier name in place; other
        /// names are trimmed and replace the stored one.
        /// </summary>
        private void SetViewerName(string viewerId, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
                viewerNames[viewerId] = name.Trim();
        }

        /// <summary>
        /// Does no setup beyond a log line and returns an already finished task; capture starts
        /// later, when the first viewer connects.
        /// </summary>
        public Task InitializeAsync()
        {
            debugLogger.LogInformation("WebRtcHostService ready (VP8) — screen capture starts when first viewer connects");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The default ShareMode maps to 8000 kbps and every other mode to 2500 kbps;
        /// AdjustEncoderTarget uses this both as the base for viewer requests and for the
        /// frame-size cap.
        /// </summary>
        private static int GetModeBitrateKbps(ShareMode mode)
            => mode == default(ShareMode) ? 8000 : 2500;

        /// <summary>
        /// Recomputes the target as a non-reactive change, which skips the change gates in
        /// AdjustEncoderTarget.
        /// </summary>
        private void RequestRateRecalc()
        {
            AdjustEncoderTarget(false);
        }

        /// <summary>
        /// Flags viewers that are connected but have sent no transport feedback or estimate within
        /// the grace time, so their rate falls back to a cautious fixed value. Only changes of the
        /// flag are logged, and one pass over all viewers triggers at most one non-reactive rate
        /// recalculation.
        /// </summary>
        private void UpdateViewerFeedbackStates(long now)
        {
            bool changed = false;
            int graceMs = TuningDefaults.UnfedViewerAfterMs;
            int cautiousKbps = TuningDefaults.UnfedViewerKbps;
            foreach (var (viewerId, v) in viewers)
            {
                bool connected = v.IsPaused
                    && v.PeerConnection?.connectionState == RTCPeerConnectionState.connected;
                // A zero value counts as not yet known and goes to Guards.IsWithinLimit as a
                // separate condition, so now minus zero is not taken as a real elapsed time.
                long connectedAt = v.DroppedFrames;
                bool hasReceivedFeedback = v.GetCounters().HasReceivedFeedback();
                bool hasEstimate = v.GetMetrics().HasEstimate();
                ControlChannel? control = v.ControlChannel;
                // Whether the control channel counts as active depends on
                // TuningDefaults.UnfedNeedsControlHeard, which decides if being open is enough or
                // a received message is also needed.
                bool controlChannelActive = Guards.Allows(
                    control != null && control.IsOpen,
                    control != null && control.HasReceived,
                    TuningDefaults.UnfedNeedsControlHeard);
                bool stale = Guards.IsWithinLimit(connected, connectedAt != 0L, now - connectedAt,
                    hasReceivedFeedback, hasEstimate, controlChannelActive, graceMs);
                // Unchanged flags are skipped, so a viewer that stays stale is logged once, not on
                // every pass.
                if (stale == v.UseFallbackRate) continue;
                v.UseFallbackRate = stale;
                changed = true;
                if (stale)
                {
                    string reason = control != null && control.IsOpen ? "open here but nothing heard on it" : "not open";
                    logger.LogWarning(
                        "Viewer {ViewerId} has sent no transport feedback {Ms} ms after connecting and its control channel, which carries it, is {Channel} - treated as a {Kbps} kbps link until either changes (3.8.4, 3.8.6)",
                        viewerId, now - connectedAt, reason, cautiousKbps);
                    diagnostics.Note($"unfed viewer {viewerId}: no transport feedback {now - connectedAt}ms after connecting, " +
                        $"control channel {reason} - treated as {cautiousKbps}kbps (3.8.4, 3.8.6)");
                }
                else
                {
                    // The lifting reason is picked in priority order: feedback or estimate first,
                    // then control-channel traffic, and otherwise the viewer is no longer
                    // connected.
                    string reason = hasReceivedFeedback || hasEstimate
                        ? "transport feedback arrived"
                        : controlChannelActive ? "its control channel carried a message" : "it is no longer connected";
                    logger.LogInformation(
                        "Viewer {ViewerId}: {Why} - the cautious {Kbps} kbps limit is lifted (3.8.4)",
                        viewerId, reason, cautiousKbps);
                    diagnostics.Note($"unfed viewer {viewerId}: {reason} - cautious limit lifted (3.8.4)");
                }
            }
            if (changed)
                AdjustEncoderTarget(false);
        }

        /// <summary>
        /// Derives one encoder target from the unpaused viewers: it starts from their highest
        /// requested quality, lowers it to the slowest contributing viewer rate, may raise it
        /// toward a bandwidth estimate, and applies upload, frame-size and reconnect caps. Reactive
        /// calls also have to pass a change gate. Viewer rates are published even when the encoder
        /// target stays the same.
        /// </summary>
        private void AdjustEncoderTarget(bool reactive)
        {
            // named, sessions and levels are parallel arrays in the same order, and rates below
            // follows it too; UpdateSharedRateNote relies on named[i] lining up with rates[i].
            KeyValuePair<string, WebRtcSession>[] named = viewers.Where(DelegateCache.Instance.IsNotPausedEntry).ToArray();
            WebRtcSession[] sessions = named.Select(DelegateCache.Instance.EntryValue).ToArray();
            ViewingQualityLevel[] levels = sessions.Select(DelegateCache.Instance.QualityOf).ToArray();
            int requested = QualityTable.MaxBitrate(levels, GetModeBitrateKbps(settingsService.Current.Mode));
            // int.MaxValue marks that no viewer supplied a rate; the target then stays at the
            // requested value.
            int lowest = int.MaxValue;
            int[] rates = new int[sessions.Length];
            bool perViewer = TuningDefaults.PerViewerSend;
            int boosted = ClampQuantizer(requested);

            for (int i = 0; i < sessions.Length; i++)
            {
                if (perViewer)
                {
                    // In per-viewer mode each session resolves its own rate from the boosted
                    // value; only positive rates count toward the lowest.
                    rates[i] = sessions[i].ResolveRate(boosted);
                    if (rates[i] > 0)
                        lowest = Math.Min(lowest, rates[i]);
                }
                else if (!sessions[i].GetMetrics().HasEstimate())
                {
                    // Without an estimate, only a viewer flagged as unfed adds a rate; others
                    // leave a 0 and do not pull the target down.
                    if (sessions[i].UseFallbackRate)
                    {
                        rates[i] = Guards.MinOrFallback(requested, TuningDefaults.UnfedViewerKbps);
                        lowest = Math.Min(lowest, rates[i]);
                    }
                }
                else
                {
                    rates[i] = sessions[i].GetMetrics().TargetKbps(requested);
                    lowest = Math.Min(lowest, rates[i]);
                }
            }

            // When the clamp raised the request, a reference rate is taken from measured viewers:
            // the first positive rate, then the min or max of the rest. For example, measured
            // rates 3000 and 1200 give 1200 when following the slowest and 3000 otherwise.
            if (boosted > requested)
            {
                bool followSlowest = TuningDefaults.CeilingFollowsSlowest;
                int reference = 0;
                for (int i = 0; i < sessions.Length; i++)
                {
                    if (sessions[i].GetCounters().IsMeasured() && rates[i] > 0)
                        reference = reference == 0 ? rates[i]
                            : followSlowest ? Math.Min(reference, rates[i]) : Math.Max(reference, rates[i]);
                }
                requested = QuantizerCurve.Apply(requested, reference, TuningDefaults.HighCeilingKbps,
                    TuningDefaults.FrameSizeCeilingDisabled(), perViewer);
            }

            int target = lowest == int.MaxValue ? requested : lowest;
            int estimate = BandwidthRules.EstimateBitrate(requested, rates, Math.Clamp(TuningDefaults.BoostMode(), 1, 2));
            long now = Environment.TickCount64;
            if (estimate > 0)
            {
                // Marks when a positive estimate first appeared, and keeps that time while it
                // stays positive; CanRecover gets the elapsed time from it.
                if (pendingTicks == 0L)
                    pendingTicks = now;
            }
            else
            {
                pendingTicks = 0L;
            }

            bool overloaded = IsEncoderOverloaded();
            bool fastSpeed;
            // An overloaded encoder is forced to speed 2 at once, before any gate decides on the
            // bitrate.
            lock (encoderLock)
            {
                if (overloaded && !disposed && ceiling.Speed < 2)
                    ceiling.Speed = 2;
                fastSpeed = ceiling.Speed >= 2;
            }
            // The estimate is only considered at boost mode 2 or higher. When overloaded, any
            // positive estimate counts; otherwise CanRecover decides from how long the estimate
            // and the host hold have lasted, and no hold is passed as long.MaxValue.
            bool useEstimate = TuningDefaults.BoostMode() >= 2
                && (overloaded
                    ? estimate > 0
                    : BandwidthRules.CanRecover(fastSpeed, estimate > 0,
                        pendingTicks == 0L ? 0L : now - pendingTicks,
                        hostHoldSinceTick == 0L ? long.MaxValue : now - hostHoldSinceTick));
            // The estimate can only raise the target, never lower it.
            if (useEstimate && estimate > target)
                target = estimate;

            if (perViewer && !TuningDefaults.PerViewerSend && lowest != int.MaxValue)
            {
                int fastest = 0;
                foreach (int rate in rates)
                {
                    if (rate > fastest)
                        fastest = rate;
                }
                int shared = fastest;
                int leftOutCount = 0;
                if (TuningDefaults.SharedFollowsSlower)
                    shared = MedianCalculator.ComputeMedian(rates, out leftOutCount);
                target = Math.Min(requested, shared);
                UpdateSharedRateNote(named, rates, shared, leftOutCount, fastest);
            }

            int beforeUploadCap = target;
            bool uploadPressured = false;
            bool calculatorCapped = false;
            // Exactly one upload policy applies: per-viewer sending resets the meter and clears
            // pressure, the upload share mode caps through the rate calculator, and otherwise the
            // computed upload cap applies when it is positive.
            if (perViewer)
            {
                lock (uplinkMeter)
                    uplinkMeter.Reset();
                ClearUploadPressure();
            }
            else if (TuningDefaults.HostUploadShare)
            {
                lock (uplinkMeter)
                    uplinkMeter.Reset();
                target = Math.Min(target, ApplyRateCalculatorCap(target, out calculatorCapped));
            }
            else
            {
                ClearUploadPressure();
                int cap = ComputeUploadCap(sessions.Length, target, out uploadPressured);
                if (cap > 0)
                    target = Math.Min(target, FrameIntervalThrottle.ComputeIntervalMs(cap, TotalViewerBudgetKbps(), sessions.Length));
            }
            // Both flags compare against the target before upload capping, and the share mode
            // decides which cap gets the blame.
            bool limitedByUpload = !TuningDefaults.HostUploadShare && target < beforeUploadCap;
            bool limitedByShare = TuningDefaults.HostUploadShare && target < beforeUploadCap;

            int fps = ceiling.ThreadCount;
            int beforeFrameCap = target;
            // The frame-size cap is measured against the mode's base bitrate at the current frame
            // rate, and limitedByFrameSize notes whether it lowered the target.
            if (!TuningDefaults.FrameSizeCeilingDisabled())
                target = FrameBudget.CapWidth(target, GetModeBitrateKbps(settingsService.Current.Mode), fps);
            bool limitedByFrameSize = target < beforeFrameCap;

            // Per-viewer mode and the no-recent-reconnect case both pass long.MaxValue, so there
            // is no reconnect hold and the clamp leaves the target unchanged.
            long sinceSettle = perViewer || !HasRecentReconnect() ? long.MaxValue : Environment.TickCount64 - lastSettleTime;
            bool reconnectHold = ConnectionStability.IsHolding(sinceSettle);
            target = ConnectionStability.Clamp(sinceSettle, target);

            int current;
            lock (encoderLock)
            {
                // Disposal may have happened during the work above, so it is checked again under
                // the lock before the current target is read.
                if (disposed)
                    return;
                current = ceiling.TargetBitrateKbps;
            }
            if (current == target)
            {
                // No encoder change, but per-viewer rates may still have moved, so they are
                // published with the unchanged target.
                PublishViewerRates(named, rates, current);
                return;
            }

            bool urgent = reactive && sessions.Any(DelegateCache.Instance.HasNetworkStats);
            if (reactive && limitedByFrameSize && !reconnectHold && target < current && FrameBudget.ExceedsTolerance(current, target))
                urgent = true;
            if (reactive && limitedByUpload && uploadPressured && target < current)
                urgent = true;
            // Short-circuit order matters: ConsumePressureChange, which records the viewer count
            // it sees, runs only for a reactive, share-limited decrease that the calculator did
            // not cap.
            if (reactive && limitedByShare && target < current && (calculatorCapped || ConsumePressureChange()))
                urgent = true;

            bool stalled;
            lock (encoderLock)
                stalled = !disposed && ceiling.IsStalled;

            long adjustTick = Environment.TickCount64;
            // Non-reactive changes always go through. Reactive ones go through RateStepper when
            // per-viewer sending has stalled, and through the gate controller otherwise.
            bool allowed = perViewer && stalled
                ? !reactive || RateStepper.Allows(current, target, adjustTick - lastAdjustTick)
                : !reactive || gateController.TryAccept(current, target, adjustTick, urgent);
            if (!allowed)
            {
                PublishViewerRates(named, rates, current);
                return;
            }
            // Only accepted changes reset the gap that RateStepper measures.
            lastAdjustTick = adjustTick;

            lock (encoderLock)
            {
                if (disposed)
                    return;
                ceiling.TargetBitrateKbps = target;
                // Speed 2 when overloaded, or when the estimate lifted the target above the
                // slowest viewer or the encoder was already fast. hostHoldSinceTick is stamped
                // only on the step up to 2, left alone while staying at 2, and cleared below 2.
                int speed = overloaded || (useEstimate && lowest != int.MaxValue && (target > lowest || fastSpeed)) ? 2 : 1;
                if (speed >= 2 && ceiling.Speed < 2)
                    hostHoldSinceTick = now;
                else if (speed < 2)
                    hostHoldSinceTick = 0L;
                ceiling.Speed = speed;
            }
            PublishViewerRates(named, rates, target);

            // The order of the checks sets precedence: a reconnect hold wins over the requested
            // target being met, then frame size, upload and share caps, and 2 means the measured
            // link limited it.
            int reason = reconnectHold && target < requested ? 1
                : target == requested ? 0
                : limitedByFrameSize ? 3
                : limitedByUpload ? 4
                : limitedByShare ? 5
                : 2;
            // Counts as a change when the reason differs or the target moved by at least a quarter
            // of the last logged value: from 2000, a target of 2400 (400 times 4 = 1600, under
            // 2000) stays at Debug, while 2500 (2000, not under 2000) logs at Information.
            bool changed = reason != lastPressureKind
                || !(Math.Abs(target - lastTargetKbps) * 4 < Math.Max(lastTargetKbps, 1));
            if (changed)
            {
                lastPressureKind = reason;
                // The baseline moves only on logged changes, so several small drifts add up until
                // one crosses the quarter threshold.
                lastTargetKbps = target;
            }
            LogLevel level = changed ? LogLevel.Information : LogLevel.Debug;
            string levelList = levels.Length == 0 ? "none" : string.Join(", ", levels);

            if (reconnectHold && target < requested)
                logger.Log(level, "Viewing quality: encoder target held to {Kbps} kbps for the first {Sec} s after reconnect ({Requested} kbps requested) — the path has not been measured yet",
                    target, 5, requested);
            else if (target == requested)
                logger.Log(level, "Viewing quality: encoder target now {Kbps} kbps (host mode {Mode}, viewer requests: {Levels})",
                    target, settingsService.Current.Mode, levelList);
            else if (reason == 4)
                logger.Log(level, "Viewing quality: encoder target held to {Kbps} kbps - {Requested} kbps was requested, but every viewer lost packets at once, which points at the host's own upload: the total is capped at {Cap} kbps across {Viewers} viewer(s) of this encoder and the lanes (3.5.34 C1)",
                    target, requested, uplinkMeter.IntervalMs, sessions.Length);
            else if (reason == 5)
                logger.Log(level, "Viewing quality: encoder target held to {Kbps} kbps - {Requested} kbps was requested, but {Viewers} viewer(s) share this host's upload of about {Upload} kbps ({Basis}), and each gets {Share}% of it divided between them (3.5.47)",
                    target, requested, shareViewerCount, uploadKbps, uploadBasisNote, 75);
            else if (reason == 3)
                logger.Log(level, "Viewing quality: encoder target held to {Kbps} kbps — {Requested} kbps was requested, but at {Fps} fps that is {FrameKb} KB a frame, and frames past the paced-send threshold slow the picture for every viewer (frame-size ceiling, 3.5.28; viewer requests: {Levels})",
                    target, requested, fps, beforeFrameCap / 8 / Math.Max(fps, 1), levelList);
            else
                logger.Log(level, "Viewing quality: encoder target held to {Kbps} kbps — {Requested} kbps was requested but the measured link will not carry it (host mode {Mode}, viewer requests: {Levels})",
                    target, requested, settingsService.Current.Mode, levelList);

            string note;
            if (reconnectHold && target < requested)
                note = $"viewing quality — encoder target {target}kbps (post-reconnect hold, {requested}kbps requested)";
            else if (target == requested)
                note = $"viewing quality — encoder target {target}kbps";
            else if (reason == 5)
                note = $"viewing quality — encoder target {target}kbps (host upload share: {shareViewerCount} viewers of {uploadKbps}kbps, {requested}kbps requested)";
            else if (reason == 4)
                note = $"viewing quality — encoder target {target}kbps (host upload cap {uplinkMeter.IntervalMs}kbps total, {requested}kbps requested)";
            else if (reason == 3)
                note = $"viewing quality — encoder target {target}kbps (frame-size ceiling at {fps}fps, {requested}kbps requested)";
            else if (!perViewer)
                note = $"viewing quality — encoder target {target}kbps (limited from {requested}kbps by congestion feedback)";
            else
                note = $"viewing quality — encoder target {target}kbps (viewer rates {string.Join("/", rates.Where(DelegateCache.Instance.IsPositive))}kbps, {requested}kbps requested) (3.8.0 B172)";
            diagnostics.Note(note);
            // The third argument tells ReportTargetChange whether the host upload share was what
            // limited the target.
            ReportTargetChange(requested, target, reason == 5);
        }

        /// <summary>
        /// Lists each viewer whose positive rate is under the shared rate, as "id at N kbps", and
        /// writes a diagnostics note only when that list text changes. It relies on named and rates
        /// sharing indices.
        /// </summary>
        private void UpdateSharedRateNote(KeyValuePair<string, WebRtcSession>[] named, int[] rates, int sharedKbps, int leftOutCount, int fastestKbps)
        {
            string leftOut = "";
            if (leftOutCount > 0)
            {
                var parts = new List<string>();
                for (int i = 0; i < named.Length; i++)
                {
                    if (rates[i] > 0 && rates[i] < sharedKbps)
                        parts.Add($"{named[i].Key} at {rates[i]}kbps");
                }
                leftOut = string.Join(", ", parts);
            }
            if (leftOut == lastSharedRateNote)
                return;
            lastSharedRateNote = leftOut;
            diagnostics.Note(leftOut.Length == 0
                ? $"shared rate: follows the slowest viewer, {sharedKbps}kbps (fastest {fastestKbps}kbps) - nobody left out (3.9.9)"
                : $"shared rate: follows {sharedKbps}kbps (fastest {fastestKbps}kbps), leaving out {leftOut} - under half the next slowest, to the lane on its own rate (3.9.9)");
        }

        /// <summary>
        /// Returns 0 when no host pace budget is configured. In upload share mode it divides the
        /// calculator's current rate across the viewers; otherwise it scales the budget by the
        /// meter's interval. Each source is read under its own lock.
        /// </summary>
        private int GetUploadLimitKbps(int viewerCount, int targetKbps)
        {
            if (TuningDefaults.HostPaceBudgetKbps <= 0)
                return 0;
            if (TuningDefaults.HostUploadShare)
            {
                int currentKbps;
                lock (rateCalculator)
                    currentKbps = rateCalculator.CurrentKbps();
                return RateCalculator.Limit(currentKbps, viewerCount, targetKbps);
            }
            int interval;
            lock (uplinkMeter)
                interval = uplinkMeter.IntervalMs;
            return ModeBudget.Compute(TuningDefaults.HostPaceBudgetKbps, interval);
        }

        /// <summary>
        /// Adds up the lane bitrate of viewers whose IsCancelled flag is set, counting a negative
        /// lane value as zero.
        /// </summary>
        private int TotalViewerBudgetKbps()
        {
            int total = 0;
            foreach (WebRtcSession viewer in viewers.Values)
            {
                if (viewer.IsCancelled)
                    total += Math.Max(0, LaneEncoderFor(viewer).LaneKbps());
            }
            return total;
        }

        /// <summary>
        /// True only when boosting is enabled, the case is eligible, and it is neither blocked nor
        /// paused.
        /// </summary>
        internal static bool AllowsBoost(bool enabled, bool eligible, bool blocked, bool paused)
            => enabled && eligible && !blocked && !paused;

        public string UploadShareNote => uploadShareNote;

        /// <summary>
        /// Same lock-free compare-exchange subscription as OnViewerSwitchedMonitor.
        /// </summary>
        public event Action<string>? OnUploadShareNoteChanged
        {
            add
            {
                Action<string>? current = uploadShareNoteHandlers;
                Action<string>? seen;
                do
                {
                    seen = current;
                    var combined = (Action<string>?)Delegate.Combine(seen, value);
                    current = Interlocked.CompareExchange(ref uploadShareNoteHandlers, combined, seen);
                } while (!ReferenceEquals(current, seen));
            }
            remove
            {
                Action<string>? current = uploadShareNoteHandlers;
                Action<string>? seen;
                do
                {
                    seen = current;
                    var reduced = (Action<string>?)Delegate.Remove(seen, value);
                    current = Interlocked.CompareExchange(ref uploadShareNoteHandlers, reduced, seen);
                } while (!ReferenceEquals(current, seen));
            }
        }

        /// <summary>
        /// Stores and announces the note only when its text differs. An exception from a handler is
        /// logged at Debug and not rethrown; as with any multicast delegate, handlers after the one
        /// that threw are not called for that note.
        /// </summary>
        private void SetUploadShareNote(string note)
        {
            if (note == uploadShareNote)
                return;
            uploadShareNote = note;
            try
            {
                uploadShareNoteHandlers?.Invoke(note);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Upload share note handler failed");
            }
        }

        /// <summary>
        /// Value1 and Value2 get their own wording; any other state, including the default, is
        /// described as assumed.
        /// </summary>
        internal static string DescribeRateSource(StreamState source) => source switch
        {
            StreamState.Value1 => "remembered for this network",
            StreamState.Value2 => "learned this session",
            _ => "assumed",
        };

        /// <summary>
        /// A viewer without a codec also counts as non-direct, because null?.Kind() gives null,
        /// which differs from StreamOutcome.Value1.
        /// </summary>
        private static bool HasNonDirectPath(WebRtcSession viewer)
            => viewer.Codec?.Kind() != StreamOutcome.Value1;

        /// <summary>
        /// Reports true once for each new shared-viewer count and records it: going from 2 to 3
        /// viewers returns true, and a second call at 3 returns false.
        /// </summary>
        private bool ConsumePressureChange()
        {
            int count = shareViewerCount;
            if (count == lastPressureLevel)
                return false;
            lastPressureLevel = count;
            return true;
        }
    }
}
