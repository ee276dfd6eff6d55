/*
 * Holds the helper objects WebRtcHostService uses around each viewer connection. Timed checks
 * remove a viewer whose peer never connects or does not recover, and handlers route data-channel
 * and control-channel events back to host methods. Small filter objects carry one captured value
 * (a time, an id, a session, a device name) into a predicate. None of these helpers owns state of
 * its own: each keeps a reference to the host and reads or changes its viewers map and per-viewer
 * dictionaries. The timed checks compare the session in the map with the one they were created for
 * by reference, so a newer session under the same viewer id is left alone.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;

namespace Streaming.Host;

internal partial class WebRtcHostService : IWebRtcHostService, IAsyncDisposable
{
    /// <summary>
    /// Gives a closed or failed peer ten seconds to recover before the viewer is removed.
    /// </summary>
    private sealed partial class DisconnectGraceState
    {
        /// <summary>
        /// Waits ten seconds on the Cancellation token, then removes the viewer only if its id
        /// still maps to this same Viewer object and that peer is absent or not connected. For
        /// example, if a new session was registered under the same id within the ten seconds,
        /// ReferenceEquals fails and nothing is removed.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                // Cancelling the token during the wait throws OperationCanceledException, which is
                // caught below, so the recovery check never runs.
                await Task.Delay(10000, Cancellation.Token);
                if (Host.viewers.TryGetValue(ViewerId, out WebRtcSession? current) && ReferenceEquals(current, Viewer))
                {
                    RTCPeerConnection? peerConnection = Viewer.PeerConnection;
                    if (peerConnection == null || peerConnection.connectionState != RTCPeerConnectionState.connected)
                    {
                        Host.debugLogger.LogInformation("Viewer {ViewerId} did not recover within the {Grace}s disconnect grace window — cleaning up", ViewerId, 10);
                        Host.RemoveViewerAsync(ViewerId, false, Viewer);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Retires a peer that has not reached connected within 25 seconds, rather than
    /// holding it until SIPSorcery's own timeout.
    /// </summary>
    private sealed class ConnectWatchdogContext
    {
        /// <summary>
        /// Cancelling this source ends the wait early without any check or removal.
        /// </summary>
        public CancellationTokenSource StopSource;
        /// <summary>
        /// Polled once, after the delay; the watchdog does not follow state changes while it waits.
        /// </summary>
        public RTCPeerConnection Connection;
        public WebRtcHostService Host;
        public string ViewerId;
        /// <summary>
        /// Compared by reference with the map entry, so only the session this watchdog was started
        /// for can be retired.
        /// </summary>
        public WebRtcSession Session;
        public ConnectionTracker StallReporter;

        /// <summary>
        /// After 25 seconds, returns without action if the peer is connected or the viewer id no
        /// longer maps to this session. Otherwise it logs why the peer stalled, notes it in
        /// diagnostics and removes the viewer.
        /// </summary>
        internal async Task RunWatchdog()
        {
            try
            {
                await Task.Delay(25000, StopSource.Token);
                if (Connection.connectionState == RTCPeerConnectionState.connected)
                {
                    return;
                }
                if (!Host.viewers.TryGetValue(ViewerId, out WebRtcSession? current) || !ReferenceEquals(current, Session))
                {
                    return;
                }
                // Builds the stall description from the connection state, the ICE state and the
                // milliseconds since the last ping, because TickCount64 counts milliseconds. For
                // example, a last ping at tick 40,000 read at tick 70,000 gives 30000.
                string stalledAt = StallReporter.DescribeStall(
                    Connection.connectionState.ToString(),
                    Connection.iceConnectionState.ToString(),
                    Environment.TickCount64 - Session.LastPingTicks);
                // The reporter is marked finished once the stall has been described, before the
                // viewer is removed.
                StallReporter.MarkFinished();
                // Falls back to fixed text when the session has no transport monitor.
                string wire = Session.Transport?.BuildReport() ?? "wire: not counted";
                Host.logger.LogWarning("Viewer {ViewerId} never reached 'connected' within {Sec}s — retiring the peer here rather than holding it until SIPSorcery's own timeout. {Stall} {Wire}", ViewerId, 25, stalledAt, wire);
                MediaPathMonitor? monitor = Session.Transport;
                if (monitor != null)
                {
                    // The monitor's statistics are logged only when a monitor exists, as a second
                    // warning under the "watchdog" label.
                    Host.logger.LogWarning("Viewer {ViewerId} {Trace}", ViewerId, monitor.FormatStatistics("watchdog"));
                }
                Host.diagnostics.Note($"host connect watchdog: {stalledAt} {wire} (viewer {ViewerId})");
                Host.RemoveViewerAsync(ViewerId, false, Session);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure is logged at debug level, so the returned task completes
                // without a fault.
                Host.debugLogger.LogDebug(ex, "Host connect watchdog ended early for {ViewerId}", ViewerId);
            }
        }
    }

    /// <summary>
    /// Binds one viewer id and its session to the input data-channel callbacks; each handler
    /// forwards to the host with that id.
    /// </summary>
    private sealed class ChannelState
    {
        public WebRtcSession Session;
        public WebRtcHostService Host;
        public string ViewerId;

        internal void MarkInputReady()
        {
            // IsVerified is what ConnectionPredicates passes to ResolutionRules.IsDue, so setting
            // it changes how the liveness checks judge this session.
            Session.IsVerified = true;
        }

        internal void RefreshViewer()
        {
            // Registers the same session object again under its viewer id through AddViewer.
            Host.AddViewer(ViewerId, Session);
        }

        internal void OnInputMessage(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
        {
            // The channel and protocol arguments are ignored; only the raw bytes and the viewer id
            // reach HandleInputMessage.
            Host.HandleInputMessage(data, ViewerId);
        }

        internal void OnInputOpen()
        {
            Host.debugLogger.LogInformation("Input channel OPEN for viewer {ViewerId}", ViewerId);
        }

        internal void OnInputClosed()
        {
            Host.debugLogger.LogInformation("Input channel closed for viewer {ViewerId}", ViewerId);
        }

        internal void OnInputError(string error)
        {
            Host.debugLogger.LogWarning("Input channel error for viewer {ViewerId}: {Error}", ViewerId, error);
        }
    }

    /// <summary>
    /// Pairs a control channel with the ChannelState, reaching the host, session and viewer id
    /// through Handlers.
    /// </summary>
    private sealed class ControlChannelState
    {
        public ControlChannel Channel;
        public ChannelState Handlers;

        internal void ApplyDefaults()
        {
            Handlers.Host.SendViewerSettings(Channel, Handlers.Session, null, null);
        }

        internal void SendHostStatus()
        {
            Handlers.Host.SendHostStatus(Channel, Handlers.ViewerId);
        }

        internal void SendRoster()
        {
            // The roster call carries whether the host's borrowState is set.
            Handlers.Host.SendRoster(Handlers.ViewerId, Handlers.Session, Handlers.Host.borrowState != null);
        }

        internal void SendSnapshot()
        {
            Handlers.Host.SendSnapshot(Channel);
        }

        /// <summary>
        /// Decodes the envelope's JSON payload according to its kind and applies it to this
        /// viewer's session or the host. Kinds without a case fall out of the switch with no
        /// effect.
        /// </summary>
        internal void DispatchControl(ControlEnvelope envelope)
        {
            WebRtcHostService host = Handlers.Host;
            WebRtcSession session = Handlers.Session;
            string viewerId = Handlers.ViewerId;
            string? payload = envelope.PayloadJson;

            switch (envelope.Kind)
            {
                case ControlMessageKind.LatencyProbe:
                {
                    try
                    {
                        // An empty payload gives a null probe and no echo. A readable probe is
                        // posted back unchanged under LatencyProbeEcho, and parse failures are
                        // only traced.
                        LatencyProbeDto? probe = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<LatencyProbeDto>(payload, GetJsonOptions());
                        if (probe != null)
                        {
                            Channel.Post(ControlMessageKind.LatencyProbeEcho, probe);
                        }
                    }
                    catch (Exception ex)
                    {
                        host.logger.LogTrace(ex, "Latency probe from viewer {ViewerId} not echoed", viewerId);
                    }
                    break;
                }
                case ControlMessageKind.RequestKeyFrame:
                {
                    // A parse error is held rather than thrown, so the keyframe request below
                    // still goes out when the payload is unreadable; the error is rethrown later
                    // inside the second try and logged there.
                    KeyFrameDemandDto? demand = null;
                    Exception? parseError = null;
                    if (!string.IsNullOrEmpty(payload))
                    {
                        try
                        {
                            demand = JsonSerializer.Deserialize<KeyFrameDemandDto>(payload, GetJsonOptions());
                        }
                        catch (Exception ex)
                        {
                            parseError = ex;
                        }
                    }
                    // The flag is only ever set here, never cleared.
                    if (demand != null && demand.GoldenAware)
                    {
                        session.IsDisposed = true;
                    }
                    // Both lists are overwritten on every request and become null when there is no
                    // payload or it failed to parse.
                    session.ChannelIndexes = demand?.HeldGoldens;
                    session.SsrcList = demand?.HeldGoldenStamps;
                    // Stamps WindowStart atomically with the current tick, before the keyframe is
                    // requested.
                    Interlocked.Exchange(ref session.WindowStart, Environment.TickCount64);
                    // The result of TryRequestKeyframe only decides whether the debug line is
                    // logged.
                    if (host.TryRequestKeyframe(session, viewerId, "control channel"))
                    {
                        host.logger.LogDebug("Keyframe requested by viewer {ViewerId}", viewerId);
                    }
                    if (!string.IsNullOrEmpty(payload))
                    {
                        try
                        {
                            if (parseError != null)
                            {
                                throw parseError;
                            }
                            // Counters are recorded only when Suppressed, Queued or Undelivered is
                            // positive. For example, Suppressed 0, Queued 0, Undelivered 0 with
                            // Unanswered 3 records nothing.
                            if (demand != null && (demand.Suppressed > 0 || demand.Queued > 0 || demand.Undelivered > 0))
                            {
                                host.diagnostics.RecordKeyframeDemand(demand.Suppressed, demand.Queued, demand.Unanswered, demand.Undelivered);
                                // The quantizer stepper receives the queued count only for
                                // sessions whose IsAuthenticated flag is false.
                                if (!session.IsAuthenticated)
                                {
                                    host.quantizerStepper.RecordCount(Environment.TickCount64, demand.Queued);
                                }
                                host.logger.LogDebug("Viewer {ViewerId} held back {Queued} keyframe request(s) in {Suppressed} suppression(s) before this one, with {Unanswered} still unanswered", viewerId, demand.Queued, demand.Suppressed, demand.Unanswered);
                            }
                            if (demand != null && demand.Undelivered > 0)
                            {
                                // Receives both the undelivered count and its byte total.
                                host.HandleHoledReport(viewerId, demand.Undelivered, demand.UndeliveredBytes);
                            }
                        }
                        catch (Exception ex)
                        {
                            host.logger.LogTrace(ex, "Keyframe demand payload from viewer {ViewerId} not read", viewerId);
                        }
                    }
                    break;
                }
                case ControlMessageKind.ViewerIdentity:
                {
                    // This deserialisation is not wrapped in a try, so malformed JSON throws out
                    // of DispatchControl.
                    ViewerIdentityDto? identity = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<ViewerIdentityDto>(payload, GetJsonOptions());
                    // A missing or blank App ID ends the case before anything is stored or logged.
                    if (string.IsNullOrWhiteSpace(identity?.AppId))
                    {
                        break;
                    }
                    string appId = identity.AppId.Trim();
                    // The first App ID declared for a viewer id stands. A later, different one
                    // (ordinal compare after trimming) is replaced by the stored value; for
                    // example, "abc" first and " xyz " later leaves appId as "abc".
                    if (host.viewerAppIds.TryGetValue(viewerId, out string? declared) && !string.Equals(declared, appId, StringComparison.Ordinal))
                    {
                        host.debugLogger.LogWarning("Viewer {ViewerId} declared App ID '{New}' after already declaring '{Old}' on the same connection. The first one stands. A legitimate client declares its identity once, so this is either a client defect or an attempt to find an App ID that is on the Wake-on-LAN allow-list (G36).", viewerId, appId, declared);
                        appId = declared;
                    }
                    else
                    {
                        host.viewerAppIds[viewerId] = appId;
                    }
                    // Session fields and duration tracking are updated only while the viewer is
                    // still in the map.
                    if (host.viewers.TryGetValue(viewerId, out WebRtcSession? identified))
                    {
                        identified.RemoteAddress = appId;
                        identified.ErrorMessage = identity.DisplayName;
                        host.AddViewer(viewerId, identified);
                        // viewerTracks is keyed by App ID. A new entry records this session's
                        // start. An existing entry keeps its older timestamp when the session
                        // counts as continuing, and is reset to this session's start otherwise.
                        FirstSeenRecord record = host.viewerTracks.AddOrUpdate(
                            appId,
                            _ => new FirstSeenRecord { Timestamp = identified.GetStartedAt() },
                            (_, existing) =>
                            {
                                // The client's IsAutoReconnect decides when present. Otherwise the
                                // session continues if the record has no ExpiresAt, or expired no
                                // longer than staleViewerTimeout ago. For example, with a
                                // five-minute timeout, an expiry two minutes ago continues and one
                                // ten minutes ago restarts.
                                bool continuesSession = identity.IsAutoReconnect
                                    ?? (existing.ExpiresAt is DateTime expiredAt
                                        ? DateTime.UtcNow - expiredAt <= staleViewerTimeout
                                        : true);
                                if (!continuesSession)
                                {
                                    existing.Timestamp = identified.GetStartedAt();
                                }
                                // Clearing ExpiresAt marks the App ID as active again.
                                existing.ExpiresAt = null;
                                return existing;
                            });
                        // When the stored timestamp is earlier, the session's start is moved back
                        // to it, so the reported duration spans the reconnect.
                        if (record.Timestamp < identified.GetStartedAt())
                        {
                            identified.SetStartedAt(record.Timestamp);
                            host.debugLogger.LogInformation("Viewer {ViewerId} (App ID {AppId}) reconnected — session duration continues from {FirstSeen:HH:mm:ss}Z rather than restarting", viewerId, appId, record.Timestamp);
                        }
                        else
                        {
                            host.debugLogger.LogInformation("Viewer {ViewerId} (App ID {AppId}) is starting a new session — duration counts from now", viewerId, appId);
                        }
                    }
                    host.debugLogger.LogInformation("Viewer {ViewerId} identifies as App ID {AppId} ('{Name}'), running VeldeVia {Version}",
                        viewerId,
                        identity.AppId.Trim(),
                        string.IsNullOrWhiteSpace(identity.DisplayName) ? "no name" : identity.DisplayName.Trim(),
                        string.IsNullOrWhiteSpace(identity.Version) ? "an unreported version (pre-2.5.0)" : identity.Version.Trim());
                    host.diagnostics.RecordViewerIdentity(
                        string.IsNullOrWhiteSpace(identity.DisplayName) ? identity.AppId.Trim() : identity.DisplayName.Trim(),
                        identity.Version,
                        identity.AppId?.Trim(),
                        viewerId,
                        null);
                    // Host status is resent after an identity only when the Wake-on-LAN allow-list
                    // has entries.
                    if (host.settingsService.Current.WakeOnLanAllowedViewerIds.Count > 0)
                    {
                        host.SendHostStatus(Channel, viewerId);
                    }
                    break;
                }
                case ControlMessageKind.RecordingState:
                {
                    RecordingStateDto? recording = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<RecordingStateDto>(payload, GetJsonOptions());
                    if (recording != null)
                    {
                        // The name comes from the payload, then from viewerNames, then falls back
                        // to the viewer id itself.
                        string who = !string.IsNullOrWhiteSpace(recording.ViewerName)
                            ? recording.ViewerName.Trim()
                            : host.viewerNames.TryGetValue(viewerId, out string? knownName) ? knownName : viewerId;
                        host.debugLogger.LogInformation("Viewer {ViewerId} ('{Who}') {State} recording this session", viewerId, who, recording.Recording ? "STARTED" : "stopped");
                        // The session's IsConnected flag takes the recording state before the
                        // event is raised.
                        session.IsConnected = recording.Recording;
                        host.RecordingStateChanged?.Invoke(viewerId, who, recording.Recording);
                    }
                    break;
                }
                case ControlMessageKind.SelectMonitor:
                {
                    SelectMonitorDto? selection = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<SelectMonitorDto>(payload, GetJsonOptions());
                    if (selection != null)
                    {
                        // The device name is passed on as received, even if null.
                        host.HandleViewerMonitorRequest(viewerId, session, selection.DeviceName);
                    }
                    break;
                }
                case ControlMessageKind.ViewportSize:
                {
                    ViewportRequest? viewport = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<ViewportRequest>(payload, GetJsonOptions());
                    if (viewport != null)
                    {
                        // Non-positive width or height is stored as 0 and noted as " (native)".
                        // For example, 0x1080 stores 0 and 1080 and adds the native note.
                        session.PacketLoss = viewport.Width > 0 ? viewport.Width : 0;
                        session.JitterMs = viewport.Height > 0 ? viewport.Height : 0;
                        session.IsIceComplete = viewport.AllowStretch;
                        // IsSending becomes true once any viewport arrives; ConnectionPredicates
                        // reads this flag.
                        session.IsSending = true;
                        host.logger.LogDebug("Viewer {ViewerId} viewport is {W}x{H} ({Aspect})", viewerId, viewport.Width, viewport.Height, viewport.AllowStretch ? "stretch allowed" : "aspect preserved");
                        string nativeNote = viewport.Width <= 0 || viewport.Height <= 0 ? " (native)" : "";
                        host.diagnostics.Note($"viewport from {viewerId}: {viewport.Width}x{viewport.Height}" + nativeNote + (viewport.AllowStretch ? " stretch-allowed" : " aspect-preserved"));
                    }
                    break;
                }
                case ControlMessageKind.ViewingQuality:
                {
                    ViewingQualityDto? quality = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<ViewingQualityDto>(payload, GetJsonOptions());
                    if (quality != null)
                    {
                        host.logger.LogInformation("Viewer {ViewerId} requests viewing quality {Level}", viewerId, quality.Level);
                        host.diagnostics.Note($"viewer {viewerId} requests viewing quality {quality.Level}");
                        // The level is stored before the rate recalculation is requested, so the
                        // recalculation can read it.
                        session.QualityLevel = quality.Level;
                        host.RequestRateRecalc();
                    }
                    break;
                }
                case ControlMessageKind.TransportFeedback:
                    // The raw payload string is passed on; any parsing is left to
                    // HandleTransportFeedback.
                    host.HandleTransportFeedback(session, viewerId, payload);
                    break;
                case ControlMessageKind.PacketNack:
                {
                    PacketNackDto? nack = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<PacketNackDto>(payload, GetJsonOptions());
                    if (nack != null)
                    {
                        host.ResendRepairs(session, viewerId, nack);
                    }
                    break;
                }
                case ControlMessageKind.ViewerCapabilities:
                {
                    ViewerCapabilitiesDto? capabilities = string.IsNullOrEmpty(payload) ? null : JsonSerializer.Deserialize<ViewerCapabilitiesDto>(payload, GetJsonOptions());
                    if (capabilities != null)
                    {
                        // The session is registered again after the pointer capability is stored.
                        session.IsAnswered = capabilities.RendersPointers;
                        host.logger.LogInformation("Viewer {ViewerId} capabilities: shared pointers {Pointers}", viewerId, capabilities.RendersPointers ? "yes" : "no");
                        host.AddViewer(viewerId, session);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// NowTicks is set once, so every session tested in one pass is judged against the same moment.
    /// </summary>
    private sealed class ConnectionPredicates
    {
        public long NowTicks;

        internal bool IsAlive(WebRtcSession session)
        {
            // Delegates to ResolutionRules.IsDue with the sending flag, the milliseconds since the
            // last ping and the verified flag.
            return ResolutionRules.IsDue(session.IsSending, NowTicks - session.LastPingTicks, session.IsVerified);
        }

        internal bool IsPendingAndAlive(WebRtcSession session)
        {
            // The same test as IsAlive, limited to sessions whose IsSending is false.
            return !session.IsSending && ResolutionRules.IsDue(session.IsSending, NowTicks - session.LastPingTicks, session.IsVerified);
        }

        internal bool IsWithinGrace(WebRtcSession session)
        {
            // Within grace means under 8000 ms since the last ping. For example, NowTicks 20,000
            // and LastPingTicks 13,000 give 7,000, which is true.
            return NowTicks - session.LastPingTicks < 8000L;
        }
    }

    private sealed class DirectPairState
    {
        public WebRtcSession Target;

        /// <summary>
        /// Matches a map entry by object identity with Target, not by viewer id.
        /// </summary>
        internal bool MatchesSession(KeyValuePair<string, WebRtcSession> entry)
        {
            return ReferenceEquals(entry.Value, Target);
        }
    }

    private sealed class ExcludedViewerFilter
    {
        public HashSet<string> Excluded;
        public Func<string, bool> Predicate;

        internal bool IsNotExcluded(string viewerId)
        {
            // True for any id not in the set; with an empty set every id passes.
            return !Excluded.Contains(viewerId);
        }
    }

    private sealed class StaleViewerFilter
    {
        public string ExcludedId;
        public long NowTicks;

        /// <summary>
        /// An entry is stale when it is not the excluded id and is not cancelled, and
        /// ConnectionStability.IsStale judges it from its received and sent counts, pause flag and
        /// milliseconds since the last ping.
        /// </summary>
        internal bool IsStaleEntry(KeyValuePair<string, WebRtcSession> entry)
        {
            return entry.Key != ExcludedId
                && !entry.Value.IsCancelled
                && ConnectionStability.IsStale(
                    entry.Value.GetMetrics().GetReceivedCount(),
                    entry.Value.GetMetrics().GetSentCount(),
                    entry.Value.IsPaused,
                    NowTicks - entry.Value.LastPingTicks);
        }
    }

    /// <summary>
    /// Shared by RemoteLockRequest and RemoteLockInvoker, so both report against the same host and
    /// viewer id.
    /// </summary>
    private sealed class RemoteLockContext
    {
        public WebRtcHostService Host;
        public string ViewerId;
    }

    private sealed class RemoteLockRequest
    {
        public Func<Task<bool>> Request;
        public RemoteLockContext Context;

        internal async Task RunRequestAsync()
        {
            // Only a false result is logged; a true result ends silently.
            if (!await Request())
            {
                Context.Host.debugLogger.LogWarning("Lock-remote: the session agent could not be asked to lock (pipe down or agent too old); the host was NOT locked");
            }
        }
    }

    private sealed class RemoteLockInvoker
    {
        public int Primary;
        public int Secondary;
        public RemoteLockContext Context;

        internal void Invoke()
        {
            // Forwards Primary, Secondary and the viewer id to ApplyRemoteLock unchanged.
            Context.Host.ApplyRemoteLock(Primary, Secondary, Context.ViewerId);
        }
    }

    private sealed class MonitorNameMatcher
    {
        public string DeviceName;

        internal bool MatchesDevice(MonitorInfo monitor)
        {
            // Name comparison is left to MonitorSwitchHelper.DeviceNamesEqual.
            return MonitorSwitchHelper.DeviceNamesEqual(monitor.DeviceName, DeviceName);
        }
    }

    /// <summary>
    /// One desktop state object, which several senders can reference.
    /// </summary>
    private sealed class DesktopStateContext
    {
        public HostDesktopStateDto DesktopState;
        public WebRtcHostService Host;
    }

    private sealed class DesktopStateSender
    {
        public ControlChannel Channel;
        public DesktopStateContext Context;

        /// <summary>
        /// Sends the shared desktop state under HostDesktopState. Any failure is logged at debug
        /// level and swallowed, so one viewer's send failure does not reach the caller.
        /// </summary>
        internal async Task SendDesktopStateAsync()
        {
            try
            {
                await Channel.SendControlAsync(ControlMessageKind.HostDesktopState, Context.DesktopState);
            }
            catch (Exception ex)
            {
                Context.Host.logger.LogDebug(ex, "Failed to send the desktop state to a viewer");
            }
        }
    }
}
