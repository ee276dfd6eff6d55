/*
 * Supporting types for the WebRTC host service: a value-comparable batch that carries one captured
 * frame, its viewers and encode data through a send lane, and a note that is hidden from the
 * viewer who caused it. A stateless DelegateCache supplies small predicates and projections
 * through one shared Instance, with static fields that can hold the bound delegates for reuse. The
 * remaining classes hold the state that callbacks close over: seeding and logging the starting
 * upload rate, rechecking the network after a delay, reading sent-packet stats, matching lanes,
 * and turning peer connection events into host actions. Several of them write to fields of the
 * host they hold, such as currentNetworkKey and the rate calculator, or call its methods, such as
 * HandleViewerClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    private sealed partial class FrameBatch : IEquatable<FrameBatch>
    {
        /// <summary>
        /// Starts from RuntimeType and folds in each field in the same order that Equals compares
        /// them, so batches that are equal get equal hashes. Integer multiplication wraps on
        /// overflow in C#'s default unchecked context, so a large hash does not throw.
        /// </summary>
        public override int GetHashCode()
        {
            const int multiplier = -1521134295;
            int hash = EqualityComparer<Type>.Default.GetHashCode(RuntimeType);
            hash = hash * multiplier + EqualityComparer<SendLane>.Default.GetHashCode(key);
            // The default comparer for an array compares references, so two batches holding
            // different array instances with the same viewers hash and compare as different.
            hash = hash * multiplier + EqualityComparer<WebRtcSession[]>.Default.GetHashCode(viewers);
            hash = hash * multiplier + EqualityComparer<CapturedFrame>.Default.GetHashCode(frame2);
            hash = hash * multiplier + EqualityComparer<IsolationLaneEncoder.EncodeParameters>.Default.GetHashCode(encoder);
            hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(epoch);
            hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(keyframe2);
            hash = hash * multiplier + EqualityComparer<long>.Default.GetHashCode(timestamp);
            hash = hash * multiplier + EqualityComparer<long>.Default.GetHashCode(duration);
            hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(bitrate);
            hash = hash * multiplier + EqualityComparer<IsolationLaneEncoder.EncodedFrame>.Default.GetHashCode(encoded);
            return hash;
        }

        /// <summary>
        /// An argument of any other type becomes null through the "as" cast, so the typed Equals
        /// returns false for it.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as FrameBatch);

        public bool Equals(FrameBatch? other)
        {
            // The reference check comes first so that comparing a batch with itself skips the
            // field walk, and the null check follows it.
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;
            // Every field is compared with its default comparer. A mismatch on an early field
            // stops the chain before the later fields are read.
            return RuntimeType == other.RuntimeType
                && EqualityComparer<SendLane>.Default.Equals(key, other.key)
                && EqualityComparer<WebRtcSession[]>.Default.Equals(viewers, other.viewers)
                && EqualityComparer<CapturedFrame>.Default.Equals(frame2, other.frame2)
                && EqualityComparer<IsolationLaneEncoder.EncodeParameters>.Default.Equals(encoder, other.encoder)
                && EqualityComparer<int>.Default.Equals(epoch, other.epoch)
                && EqualityComparer<bool>.Default.Equals(keyframe2, other.keyframe2)
                && EqualityComparer<long>.Default.Equals(timestamp, other.timestamp)
                && EqualityComparer<long>.Default.Equals(duration, other.duration)
                && EqualityComparer<int>.Default.Equals(bitrate, other.bitrate)
                && EqualityComparer<IsolationLaneEncoder.EncodedFrame>.Default.Equals(encoded, other.encoded);
        }

        /// <summary>
        /// The copy is shallow: the viewers array, frame and encoded references are shared with the
        /// original, not duplicated.
        /// </summary>
        public FrameBatch Clone() => new FrameBatch(this);

        private FrameBatch(FrameBatch original)
        {
            key = original.key;
            viewers = original.viewers;
            frame2 = original.frame2;
            encoder = original.encoder;
            epoch = original.epoch;
            keyframe2 = original.keyframe2;
            timestamp = original.timestamp;
            duration = original.duration;
            bitrate = original.bitrate;
            encoded = original.encoded;
        }

        /// <summary>
        /// Supports positional deconstruction into ten variables in this order. Most values come
        /// from accessor methods rather than straight from fields, while Frame and Encoded are read
        /// through properties.
        /// </summary>
        public void Deconstruct(
            out SendLane lane,
            out WebRtcSession[] members,
            out CapturedFrame Frame,
            out IsolationLaneEncoder.EncodeParameters meta,
            out int slowestKbps,
            out bool unchanged,
            out long frameSeq,
            out long tick,
            out int tier,
            out IsolationLaneEncoder.EncodedFrame Encoded)
        {
            lane = GetLane();
            members = GetMembers();
            Frame = this.Frame;
            meta = GetMeta();
            slowestKbps = GetSlowestKbps();
            unchanged = IsUnchanged();
            frameSeq = GetFrameSeq();
            tick = GetTick();
            tier = GetTier();
            Encoded = this.Encoded;
        }
    }

    /// <summary>
    /// Record equality compares Text and ByViewerId by value, so two notes with the same text and
    /// originating viewer are equal.
    /// </summary>
    private sealed record MonitorNote(string Text, string ByViewerId)
    {
        /// <summary>The note text for the given viewer, or null when that viewer made the change itself.</summary>
        public string? TextFor(string viewerId)
        {
            // With a null ByViewerId every viewer receives the text. For example, with ByViewerId
            // "a", TextFor("a") returns null and TextFor("b") returns Text.
            if (ByViewerId != null && ByViewerId == viewerId)
                return null;
            return Text;
        }
    }

    /// <summary>
    /// Holds no instance state, so every delegate binds to the single Instance. A static Cached*
    /// field filled with ??= creates its delegate on first use and returns the same object
    /// afterwards, as HasTurnUrl shows.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static Func<bool>? CachedIsFeatureEnabled;
        public static Func<KeyValuePair<string, WebRtcSession>, bool>? CachedIsNotPausedEntry;
        public static Func<KeyValuePair<string, WebRtcSession>, WebRtcSession>? CachedEntryValue;
        public static Func<WebRtcSession, ViewingQualityLevel>? CachedQualityOf;
        public static Func<WebRtcSession, bool>? CachedHasNetworkStats;
        public static Func<int, bool>? CachedIsPositive;
        public static Func<int, bool>? CachedHasBitTwo;
        public static Func<int, bool>? CachedMatchesMaskFour;
        public static Func<TwccPacketReport, bool>? CachedHasMeasuredProbe;
        public static Converter<WebRtcSession, int>? CachedBitrateOf;
        public static Func<WebRtcSession, ViewingQualityLevel>? CachedViewerQuality;
        public static Func<string, bool>? CachedIsTurnUrl;
        public static Func<RtcIceServer, bool>? CachedHasTurnUrl;
        public static Func<string, bool>? CachedIsTurnUrlLower;
        public static Func<RtcIceServer, bool>? CachedHasTurnUrlLower;
        public static Func<WebRtcSession, bool>? CachedHasConnectedPeer;
        public static Func<string, List<IceCandidateDto>>? CachedEmptyCandidates;
        public static Func<WebRtcSession, ViewportRequest>? CachedViewportOf;
        public static Func<WebRtcSession, bool>? CachedIsEstablished;
        public static Func<ViewportRequest, bool>? CachedHasSize;
        public static Func<WebRtcSession, (string, string)>? CachedShareKeyOf;
        public static Func<(string, string), bool>? CachedHasKey;
        public static Func<(string, string), string>? CachedKeyName;
        public static Func<IGrouping<string, (string, string)>, bool>? CachedHasDuplicates;
        public static Func<(string, string), string>? CachedKeyValue;
        public static Func<string, string>? CachedIdentity;
        public static Func<WebRtcSession, bool>? CachedIsPaused;
        public static Func<WebRtcSession, bool>? CachedIsNotPaused;
        public static Func<WebRtcSession, bool>? CachedIsFlagged;
        public static Func<WebRtcSession, bool>? CachedHasNoBacklog;
        public static Func<WebRtcSession, string>? CachedResolutionOf;
        public static Func<WebRtcSession, ViewingQualityLevel>? CachedReportedQuality;
        public static Func<WebRtcSession, string>? CachedStatusLabel;
        public static Func<WebRtcSession, string>? CachedDisplayIdOf;
        public static Func<SendScheduler.SendSlot, int>? CachedPaceStepOf;
        public static Func<WebRtcSession, string>? CachedMonitorNameOf;
        public static Func<(string, int), string>? CachedSharedLinkSummary;
        public static Func<MonitorInfo, bool>? CachedIsPrimaryMonitor;
        public static Func<(int, int), DisplayModeDto>? CachedToDisplayMode;
        public static Func<WebRtcSession, bool>? CachedIsConnectionOpen;
        public static Func<ConnectedViewerInfo, DateTime>? CachedConnectedAtOf;

        /// <summary>
        /// The one object that the cached delegates bind to. Creating more instances would add
        /// nothing, because the methods read no instance fields.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        internal bool IsFeatureEnabled() => TuningDefaults.LayersAlwaysOn;

        /// <summary>
        /// An entry passes when the session's IsCancelled flag is false, whatever its key.
        /// </summary>
        internal bool IsNotPausedEntry(KeyValuePair<string, WebRtcSession> entry) => !entry.Value.IsCancelled;

        internal WebRtcSession EntryValue(KeyValuePair<string, WebRtcSession> entry) => entry.Value;

        internal ViewingQualityLevel QualityOf(WebRtcSession viewer) => viewer.QualityLevel;

        internal bool HasNetworkStats(WebRtcSession viewer) => viewer.GetMetrics().HasStats();

        internal bool IsPositive(int value) => value > 0;

        /// <summary>
        /// Tests bit 1 only. For example, 6 (binary 110) returns true and 5 (binary 101) returns
        /// false.
        /// </summary>
        internal bool HasBitTwo(int value) => (value & 2) != 0;

        /// <summary>
        /// Masks bits 1 and 2 and requires that only bit 2 is set. For example, 5 &amp; 6 = 4
        /// returns true, 6 &amp; 6 = 6 returns false, and 12 &amp; 6 = 4 returns true because bit 3
        /// is ignored.
        /// </summary>
        internal bool MatchesMaskFour(int value) => (value & 6) == 4;

        /// <summary>
        /// A report counts only when the packet was received and has an arrival time. A received
        /// report without ArrivalMicros and any lost packet both give false.
        /// </summary>
        internal bool HasMeasuredProbe(TwccPacketReport report)
        {
            if (report.Received)
                return report.ArrivalMicros.HasValue;
            return false;
        }

        /// <summary>
        /// Passes the viewer's target bitrate and LastState to ResizeRules.SizeBucket and returns
        /// that result, not the raw bitrate.
        /// </summary>
        internal int BitrateOf(WebRtcSession viewer) => ResizeRules.SizeBucket(GetTargetBitrate(viewer), viewer.LastState);

        internal ViewingQualityLevel ViewerQuality(WebRtcSession viewer) => viewer.QualityLevel;

        /// <summary>
        /// True when any of the server's URLs passes IsTurnUrl. The delegate is created once and
        /// stored in CachedIsTurnUrl.
        /// </summary>
        internal bool HasTurnUrl(RtcIceServer server)
            => server.Urls.Any(CachedIsTurnUrl ??= new Func<string, bool>(Instance.IsTurnUrl));

        /// <summary>
        /// The prefix test ignores case, so "turn:", "turns:" and "TURN:" all match, while "stun:"
        /// does not.
        /// </summary>
        internal bool IsTurnUrl(string url) => url.StartsWith("turn", StringComparison.OrdinalIgnoreCase);

        internal bool HasTurnUrlLower(RtcIceServer server)
            => server.Urls.Any(CachedIsTurnUrlLower ??= new Func<string, bool>(Instance.IsTurnUrlLower));

        internal bool IsTurnUrlLower(string url) => url.StartsWith("turn", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A viewer with no peer connection counts as not connected. Otherwise only the connected
        /// state passes.
        /// </summary>
        internal bool HasConnectedPeer(WebRtcSession viewer)
        {
            RTCPeerConnection? pc = viewer.PeerConnection;
            if (pc is null)
                return false;
            return pc.connectionState == RTCPeerConnectionState.connected;
        }

        /// <summary>
        /// Ignores its key and returns a new empty list on each call, so callers never share a
        /// list.
        /// </summary>
        internal List<IceCandidateDto> EmptyCandidates(string key) => new List<IceCandidateDto>();

        /// <summary>
        /// Fills the request positionally from PacketLoss, JitterMs and IsIceComplete, in that
        /// order.
        /// </summary>
        internal ViewportRequest ViewportOf(WebRtcSession viewer)
            => new ViewportRequest(viewer.PacketLoss, viewer.JitterMs, viewer.IsIceComplete);

        internal bool HasNoBacklog(WebRtcSession viewer) => !viewer.IsVerified;

        /// <summary>
        /// Both sides must be positive. For example, 0x720 and 1280x0 both fail.
        /// </summary>
        internal bool HasSize(ViewportRequest request) => request.Width > 0 && request.Height > 0;

        /// <summary>
        /// Item1 is the normalized remote address derived from Codec, and Item2 is the session key.
        /// HasKey and KeyName read Item1, KeyValue reads Item2, and HasDuplicates tests a group of
        /// such pairs.
        /// </summary>
        internal (string, string) ShareKeyOf(WebRtcSession viewer)
            => (SendScheduler.NormalizeRemoteAddress(viewer.Codec), viewer.GetSessionKey());

        internal bool HasKey((string, string) entry) => entry.Item1 != null;

        internal string KeyName((string, string) entry) => entry.Item1;

        /// <summary>
        /// Count() walks the group, so a group with one pair returns false and a group with two or
        /// more returns true.
        /// </summary>
        internal bool HasDuplicates(IGrouping<string, (string, string)> group) => group.Count() > 1;

        internal string KeyValue((string, string) entry) => entry.Item2;

        internal string Identity(string value) => value;

        internal bool IsEstablished(WebRtcSession viewer) => viewer.IsPaused && viewer.PeerConnection is not null;

        internal bool IsPaused(WebRtcSession viewer) => viewer.IsCancelled;

        internal bool IsNotPaused(WebRtcSession viewer) => !viewer.IsCancelled;

        internal bool IsFlagged(WebRtcSession viewer) => viewer.IsCancelled;

        /// <summary>
        /// Builds the text from PacketLoss and JitterMs through FormatResolutionText.
        /// </summary>
        internal string ResolutionOf(WebRtcSession viewer) => FormatResolutionText(viewer.PacketLoss, viewer.JitterMs);

        internal ViewingQualityLevel ReportedQuality(WebRtcSession viewer) => viewer.QualityLevel;

        internal string StatusLabel(WebRtcSession viewer)
        {
            return $"{viewer.QualityLevel}@"
                + (viewer.IsSending ? $"{viewer.PacketLoss}x{viewer.JitterMs}" : "pending")
                + (viewer.GetMetrics().IsMeasured() ? $"/{viewer.GetMetrics().EstimateKbps()}kbps" : "/unmeasured");
        }

        internal string DisplayIdOf(WebRtcSession viewer) => viewer.GetSessionKey();

        /// <summary>
        /// Returns the slot's Members count as the pace step.
        /// </summary>
        internal int PaceStepOf(SendScheduler.SendSlot slot) => slot.Members;

        internal string MonitorNameOf(WebRtcSession viewer) => SendScheduler.NormalizeRemoteAddress(viewer.Codec);

        /// <summary>
        /// Starts with a comma and a space so it can be appended to a longer line. For example,
        /// ("x", 3) produces ", shared link x: 3 viewers paced as one" followed by the trailing
        /// tag.
        /// </summary>
        internal string SharedLinkSummary((string, int) group)
            => $", shared link {group.Item1}: {group.Item2} viewers paced as one (3.5.41)";

        internal bool IsPrimaryMonitor(MonitorInfo monitor) => monitor.IsPrimary;

        /// <summary>
        /// Item1 becomes Width and Item2 becomes Height.
        /// </summary>
        internal DisplayModeDto ToDisplayMode((int, int) mode)
            => new DisplayModeDto { Width = mode.Item1, Height = mode.Item2 };

        /// <summary>
        /// An open control channel alone is enough. Without one, the check falls back to the peer
        /// connection's state, and a viewer with neither returns false.
        /// </summary>
        internal bool IsConnectionOpen(WebRtcSession viewer)
        {
            ControlChannel? channel = viewer.ControlChannel;
            if (channel != null && channel.IsOpen)
                return true;
            RTCPeerConnection? pc = viewer.PeerConnection;
            if (pc is null)
                return false;
            return pc.connectionState == RTCPeerConnectionState.connected;
        }

        internal DateTime ConnectedAtOf(ConnectedViewerInfo info) => info.ConnectedAtUtc;
    }

    /// <summary>
    /// Holds the target name that a delegate over MatchesDevice compares against. The comparison
    /// rules, including how null is treated, live in MonitorSwitchHelper.DeviceNamesEqual.
    /// </summary>
    private sealed class DeviceNameFilter
    {
        public string? TargetDeviceName;

        internal bool MatchesDevice(MonitorInfo monitor)
            => MonitorSwitchHelper.DeviceNamesEqual(monitor.DeviceName, TargetDeviceName);
    }

    /// <summary>
    /// Seeds the host's rate calculator from the rate remembered for the current network, then
    /// records and logs the upload rate it starts from.
    /// </summary>
    private sealed class UploadStartProbe
    {
        public NetworkProbe Network = null!;
        public WebRtcHostService Host = null!;

        internal void LogUploadStart()
        {
            try
            {
                // The key may be null when no network is identified. It is still passed to Lookup,
                // and the message below reports that case separately.
                string? networkKey = NetworkProbe.IdentifyNetwork();
                int rememberedKbps = Network.Lookup(networkKey);
                bool remembered = false;
                int startKbps;
                // Locking on the calculator makes the network key update and the seeding happen
                // together with respect to other code that locks the same object.
                lock (Host.rateCalculator)
                {
                    Host.currentNetworkKey = networkKey;
                    // Seeding happens only when the remembered rate is positive and RateSource()
                    // returns its default value. A calculator with any other source keeps its
                    // current rate.
                    if (rememberedKbps > 0 && Host.rateCalculator.RateSource() == default)
                    {
                        Host.rateCalculator.SeedKbps(rememberedKbps);
                        Host.startUploadKbps = Host.rateCalculator.CurrentKbps();
                        remembered = true;
                    }
                }
                // The starting rate is read again under a second lock. The logged value is
                // whatever the calculator holds at this point, whether or not it was seeded above.
                lock (Host.rateCalculator)
                {
                    startKbps = Host.rateCalculator.CurrentKbps();
                }

                // Picks one of three texts: remembered; no network identified because the key is
                // null; or assumed for any other non-seeded case.
                string note = remembered
                    ? $"host upload starts at {startKbps}kbps (remembered for this network) (3.5.47)"
                    : $"host upload starts at {startKbps}kbps ({(networkKey == null ? "no network identified" : "assumed, nothing remembered for this network")}) (3.5.47)";
                Host.diagnostics.Note(note);
                Host.logger.LogInformation(
                    remembered
                        ? "Host upload starts at {Kbps} kbps, remembered for this network (3.5.47)"
                        : "Host upload starts at {Kbps} kbps, assumed - nothing remembered for this network (3.5.47)",
                    startKbps);
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and swallowed, so reading the remembered
                // rate never stops upload from starting.
                Host.logger.LogDebug(ex, "Reading the remembered host upload failed");
            }
        }
    }

    /// <summary>
    /// Generation is captured when the recheck is scheduled and compared with the host's counter
    /// after the wait, so only the latest scheduled recheck can switch the network.
    /// </summary>
    private sealed class NetworkRecheck
    {
        public WebRtcHostService Host = null!;
        public int Generation;

        internal async Task StartRecheck()
        {
            try
            {
                // The fixed delay of 3000 ms runs before the network is identified.
                // ConfigureAwait(false) lets the rest continue on a pool thread.
                await Task.Delay(3000).ConfigureAwait(false);
                // Volatile.Read gets the current counter rather than a stale one. The recheck also
                // stops when capture is no longer running.
                if (Volatile.Read(ref Host.networkRecheckGeneration) != Generation || !Host.screenCapture.IsCapturing)
                    return;
                Host.SwitchNetwork(NetworkProbe.IdentifyNetwork());
            }
            catch (Exception ex)
            {
                Host.logger.LogDebug(ex, "Identifying the network after an address change failed");
            }
        }
    }

    private sealed class NetworkWindowCheck
    {
        public NetworkProbe Network = null!;
        public string? NetworkKey;
        public int TimeoutMs;

        /// <summary>
        /// Returns Network.Save's result for this key and timeout, stamped with the current UTC
        /// time.
        /// </summary>
        internal bool IsWithinWindow() => Network.Save(NetworkKey, TimeoutMs, DateTime.UtcNow);
    }

    private sealed class FeedbackContext
    {
        public WebRtcSession Viewer = null!;

        /// <summary>
        /// Looks the sequence number up in the viewer's pacer. An unknown number yields (false, 0,
        /// 0), so callers must check Item1 before using the ticks or size.
        /// </summary>
        internal (bool, long, int) ReadStats(ushort sequenceNumber)
        {
            if (!Viewer.GetPacer().TryGetSent(sequenceNumber, out long sentTicks, out int size))
                return (false, 0L, 0);
            return (true, sentTicks, size);
        }
    }

    private sealed class LaneFilter
    {
        public SendLane Key = null!;

        /// <summary>
        /// A negative LastState counts as 0. For example, LastState -1 matches the lane whose index
        /// is 0, and LastState 2 matches only index 2.
        /// </summary>
        internal bool MatchesKey(WebRtcSession viewer)
            => (viewer.LastState < 0 ? 0 : viewer.LastState) == Key.GetIndex();
    }

    private sealed class ViewerContext
    {
        public WebRtcHostService Host = null!;
        public string ViewerId = null!;

        /// <summary>
        /// The key argument is not used. Each call returns Host.CreateViewerSession for the
        /// captured ViewerId.
        /// </summary>
        internal WebRtcSession FindViewer(string key) => Host.CreateViewerSession(ViewerId);
    }

    /// <summary>
    /// Per-viewer state that the peer connection event handlers close over. Closed and
    /// ConnectStartTicks live here so that separate events can see each other's effects.
    /// </summary>
    private sealed class ViewerPeerCallbacks
    {
        public CandidateFilter Filter = null!;
        public CandidateTally Logger = null!;
        public WebRtcHostService Host = null!;
        public string ViewerId = null!;
        public ConnectionTracker Tracker = null!;
        public bool RelayRequired;
        public RTCPeerConnection PeerConnection = null!;
        public MediaPathMonitor Tracer = null!;
        public WebRtcSession Viewer = null!;
        public bool Closed;
        public long ConnectStartTicks;

        internal void OnIceCandidate(RTCIceCandidate candidate)
        {
            // A null candidate is ignored before anything is recorded.
            if (candidate is null)
                return;
            // Every non-null candidate is tallied together with the filter's verdict, including
            // rejected ones, before the filter decides whether it is forwarded.
            bool allowed = Filter.Allows(candidate.candidate);
            Logger.RecordCandidate(candidate.candidate, allowed);
            if (!allowed)
                return;
            // Only allowed candidates reach the host, converted to the DTO with their mid and line
            // index.
            Host.HandleRemoteIceAsync(ViewerId, new IceCandidateDto
            {
                Candidate = candidate.candidate,
                SdpMid = candidate.sdpMid,
                SdpMLineIndex = candidate.sdpMLineIndex
            });
        }

        internal void OnIceGatheringStateChanged(RTCIceGatheringState state)
        {
            if (state == RTCIceGatheringState.complete)
            {
                Tracker.MarkGatheringComplete();
                // A relay-missing report goes out only when gathering completes and the tally
                // returns Missing for this viewer.
                if (Logger.LogGatheringOutcome(RelayRequired, "viewer " + ViewerId, Host.logger, Host.diagnostics) == IceGatherOutcome.Missing)
                    Host.relayReporter?.ReportRelayMissing("viewer " + ViewerId);
            }
            // Every gathering state is logged and noted, including complete after the outcome
            // check above.
            Host.logger.LogInformation("Viewer {ViewerId} ICE gathering: {State}", ViewerId, state);
            Host.diagnostics.Note($"ice gathering: {state} (viewer {ViewerId})");
        }

        internal void OnIceConnectionStateChanged(RTCIceConnectionState state)
        {
            // On connected, the selected local and remote pair is recorded. If the peer connection
            // is not yet connected, DTLS attach tracing starts so the step after ICE is still
            // observed.
            if (state == RTCIceConnectionState.connected)
            {
                Tracker.MarkIceConnected();
                PathInfo path = PathProber.Probe(PeerConnection);
                Tracker.RecordPair(path.LocalKind(), path.Remote(), path.RemoteKind());
                if (PeerConnection.connectionState != RTCPeerConnectionState.connected)
                    Tracer.BeginDtlsAttach(PeerConnection);
            }
            Host.logger.LogInformation("Viewer {ViewerId} ICE connection: {State}", ViewerId, state);
            Host.diagnostics.Note($"ice connection: {state} (viewer {ViewerId})");
            // A disconnect records the viewer with the current tick time in changeGate, after the
            // state has been logged.
            if (state == RTCIceConnectionState.disconnected)
                Host.changeGate.Record(ViewerId, Environment.TickCount64);
        }

        internal void OnIceCandidateError(RTCIceCandidate candidate, string error)
        {
            Logger.RecordError(error);
            // A null candidate or an empty candidate string is logged as "(no candidate)". Errors
            // are tallied first in every case.
            Host.logger.LogWarning(
                "Viewer {ViewerId} ICE candidate error on {Candidate}: {Error}",
                ViewerId,
                string.IsNullOrEmpty(candidate?.candidate) ? "(no candidate)" : candidate.candidate,
                error);
            Host.diagnostics.Note($"ice candidate error: {error} (viewer {ViewerId})");
        }

        internal void OnDataChannelOpened(RTCDataChannel channel)
        {
            Host.AddDataChannel(Viewer, ViewerId, channel);
        }

        internal void OnRtcpFeedback(IPEndPoint remote, SDPMediaTypesEnum mediaType, RTCPCompoundPacket packet)
        {
            // Feedback on audio or other media is ignored, and so is a compound packet with no
            // feedback part.
            if (mediaType != SDPMediaTypesEnum.video)
                return;
            RTCPFeedback? feedback = packet?.Feedback;
            if (feedback is null)
                return;

            // Only PLI or FIR inside a payload-specific feedback packet counts as a keyframe
            // request. Any other feedback returns here.
            bool isKeyframeRequest = feedback.Header.PacketType == RTCPReportTypesEnum.PSFB
                && (feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI
                    || feedback.Header.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.FIR);
            if (!isKeyframeRequest)
                return;

            // With KeyFrameTurns set and the viewer's IsDisposed flag true, an RTCP request is
            // dropped while the viewer's control channel is open.
            if (TuningDefaults.KeyFrameTurns && Viewer.IsDisposed)
            {
                ControlChannel? channel = Viewer.ControlChannel;
                if (channel != null && channel.IsOpen)
                    return;
            }
            // TryRequestKeyframe can decline a request, and the debug line is written only when it
            // accepts.
            if (Host.TryRequestKeyframe(Viewer, ViewerId, $"RTCP {feedback.Header.PayloadFeedbackMessageType}"))
            {
                Host.logger.LogDebug("RTCP {Type} received from viewer {ViewerId} — forcing keyframe",
                    feedback.Header.PayloadFeedbackMessageType, ViewerId);
            }
        }

        internal void OnConnectionStateChanged(RTCPeerConnectionState state)
        {
            try
            {
                // The path is probed before logging so each state line carries the remote address.
                // A failed state after Closed gets the extra explanation text.
                string remote = PathProber.Probe(PeerConnection).Remote();
                Host.debugLogger.LogInformation(
                    "Viewer {ViewerId} connection state: {State} (remote {Remote}{Abandoned})",
                    ViewerId,
                    state,
                    remote,
                    Closed && state == RTCPeerConnectionState.failed
                        ? " — this peer was already CLOSED, so this is the host noticing a peer the viewer had abandoned, most often its own 9 s connect-watchdog rebuild; it is not a fifth participant and not a new fault"
                        : string.Empty);
                // Closed is set after the log line, so the explanation appears only for a failed
                // state that arrives after an earlier closed state.
                if (state == RTCPeerConnectionState.closed)
                    Closed = true;
                // Subscribers receive the mapped state for every transition, before the per-state
                // handling below.
                Host.connectionStateChanged?.Invoke(MapConnectionState(state));

                switch (state)
                {
                    // On connect, drop notices are flushed, tracing stops, phase timings are
                    // logged when available, both viewer tokens are cancelled and the viewer's
                    // flags are set before listeners hear about the connection and the new active
                    // count.
                    case RTCPeerConnectionState.connected:
                    {
                        SipLogCapture.FlushDropNotice(ConnectStartTicks);
                        Tracer.Detach();
                        Host.logger.LogInformation("Viewer {ViewerId} {Trace}", ViewerId, Tracer.FormatStatistics("connected"));
                        string? phases = Tracker.Summarize();
                        if (phases != null)
                        {
                            Host.logger.LogInformation("Viewer {ViewerId} {Phases}", ViewerId, phases);
                            Host.diagnostics.Note(phases + " (viewer " + ViewerId + ")");
                        }
                        CancelSendToken(Viewer);
                        CancelWatchToken(Viewer);
                        Viewer.IsClosing = true;
                        Viewer.IsPaused = true;
                        Viewer.DroppedFrames = Environment.TickCount64;
                        Host.viewerConnected?.Invoke();
                        Host.activeViewerCountChanged?.Invoke(Host.CountActiveViewers());
                        break;
                    }
                    // A disconnect restarts the viewer loop instead of closing the viewer.
                    case RTCPeerConnectionState.disconnected:
                        Host.StartViewerLoop(ViewerId, Viewer);
                        break;
                    // Closed and failed share one path. The stall and wire report is written only
                    // when ICE never selected a pair, and it measures the time since the viewer's
                    // last ping.
                    case RTCPeerConnectionState.closed:
                    case RTCPeerConnectionState.failed:
                    {
                        SipLogCapture.FlushDropNotice(ConnectStartTicks);
                        if (!Tracker.HasIceSelected)
                        {
                            string stall = Tracker.DescribeStall(
                                state.ToString(),
                                PeerConnection.iceConnectionState.ToString(),
                                Environment.TickCount64 - Viewer.LastPingTicks);
                            string wire = Tracer.BuildReport();
                            Host.logger.LogWarning("Viewer {ViewerId} {Stall} {Wire}", ViewerId, stall, wire);
                            Host.logger.LogWarning("Viewer {ViewerId} {Trace}", ViewerId, Tracer.FormatStatistics(state.ToString()));
                            Host.diagnostics.Note($"{stall} {wire} (viewer {ViewerId})");
                        }
                        Tracer.Detach();
                        // Tracing is detached before the host is told the viewer closed, with
                        // false as the second argument.
                        Host.HandleViewerClosed(ViewerId, false, Viewer);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown, so it never propagates back into the
                // peer connection's event dispatch.
                Host.debugLogger.LogError(ex, "Error handling connection state for viewer {ViewerId}", ViewerId);
            }
        }
    }

    private sealed partial class DisconnectGraceState
    {
        /// <summary>
        /// Cancellation is the token source for this grace period. Host, ViewerId and Viewer
        /// identify which viewer it belongs to.
        /// </summary>
        public CancellationTokenSource Cancellation = null!;
        public WebRtcHostService Host = null!;
        public string ViewerId = null!;
        public WebRtcSession Viewer = null!;
    }
}
