/*
 * Each nested class here is a one-shot watcher that polls shared WebRtcViewerService state after a
 * recovery event and then either keeps the current peer or escalates. The polling watchers stop
 * early once the service is disposed or the peer they hold is no longer host.peerConnection, so a
 * watcher started for a replaced peer never acts on the new one. Video arrival is judged by
 * comparing a volatile read of lastVideoTicks with the watcher's own start tick. A policy class
 * rechecks the situation before any escalation through RestartIce, RecoverTransport,
 * RebuildPeerOnly or StartConnection. Exceptions are logged at debug level and swallowed, so a
 * failed watcher simply ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using AgentPipeClient;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using SIPSorcery.Net;

namespace Streaming.Host
{
    internal partial class WebRtcViewerService : IWebRtcViewerService, IAsyncDisposable
    {
        /// <summary>
        /// Verifies that a kept peer carries video again after a keyframe request, restarting ICE otherwise.
        /// </summary>
        private sealed partial class DelayedRecoveryStep
        {
            /// <summary>
            /// Polls every 250 ms for up to 4500 ms from startedTicks, giving roughly 18 checks. It
            /// returns quietly once video shows up, and only asks for an ICE restart if the whole
            /// window passes without video.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    // TickCount64 is a monotonic millisecond counter, so the subtraction gives
                    // elapsed milliseconds and cannot go negative from a wall-clock change.
                    while (Environment.TickCount64 - startedTicks < 4500L)
                    {
                        await Task.Delay(250);
                        // A disposed service or a different current peer means this check no
                        // longer applies. Returning here keeps a stale watcher from restarting ICE
                        // on a newer peer.
                        if (host.disposed || peer != host.peerConnection)
                        {
                            return;
                        }
                        // A lastVideoTicks later than the start shows that video arrived after
                        // the keyframe request. The kept peer then stays and nothing is restarted.
                        if (Volatile.Read(ref host.lastVideoTicks) > startedTicks)
                        {
                            return;
                        }
                    }
                    // The video flag is passed as false because the loop only ends without
                    // returning when no video was seen. Disposal, peer identity and connection
                    // state are sampled again here because they may have changed during the last
                    // 250 ms delay.
                    if (!KeepPeerPolicy.ShouldRebuild(host.disposed, peer == host.peerConnection, peer.connectionState == RTCPeerConnectionState.connected, false))
                    {
                        return;
                    }
                    host.logger.LogWarning("[host {Host}] The kept peer carried no video within {Ms} ms of a keyframe request - its path is gone", host.hostId, 4500);
                    host.signaling.NoteRecoveryStep("kept peer carried no video");
                    host.RestartIce("the kept peer carried no video");
                }
                catch (Exception ex)
                {
                    // Swallowed on purpose: this runs detached, and an exception here must not
                    // surface as an unobserved task fault.
                    host.logger.LogDebug(ex, "Kept-peer verification ended early");
                }
            }
        }

        /// <summary>
        /// Waits for video after an ICE restart and rebuilds the peer when it does not come back in time.
        /// </summary>
        private sealed class IceRestartState
        {
            /// <summary>
            /// The creator sets Host, Peer and StartedAt before RunAsync starts. StartedAt is the
            /// TickCount64 value when the restart began.
            /// </summary>
            public WebRtcViewerService Host;
            public RTCPeerConnection Peer;
            public long StartedAt;

            internal async Task RunAsync()
            {
                try
                {
                    // Makes sure the keyframe request below is sent at most once per watcher, on
                    // the first poll that finds the peer connected.
                    bool restartRequested = false;
                    while (Environment.TickCount64 - StartedAt < 4500L)
                    {
                        await Task.Delay(250);
                        if (Host.disposed || Peer != Host.peerConnection)
                        {
                            return;
                        }
                        bool connected = Peer.connectionState == RTCPeerConnectionState.connected;
                        if (connected && !restartRequested)
                        {
                            restartRequested = true;
                            // The request waits until the peer reports connected, so that a fresh
                            // frame can reach lastVideoTicks before the 4500 ms window closes.
                            Host.RequestKeyFrame(false);
                        }
                        // Both conditions must hold. For example, with StartedAt 10000 and a frame
                        // stamped 11200, the poll at about 11250 keeps the peer. A frame that
                        // arrives while the peer is not connected does not count here.
                        if (connected && Volatile.Read(ref Host.lastVideoTicks) > StartedAt)
                        {
                            Host.logger.LogInformation("[host {Host}] ICE restart carried video after {Ms} ms - the peer was kept", Host.hostId, Environment.TickCount64 - StartedAt);
                            Host.signaling.NoteRecoveryStep("ICE restart carried video");
                            Host.nackScheduler.Reset();
                            return;
                        }
                    }
                    bool connectedNow = Peer.connectionState == RTCPeerConnectionState.connected;
                    // Here the real video flag is passed, because video may have arrived while the
                    // peer was not connected, and the loop above ignores that case.
                    if (!KeepPeerPolicy.ShouldRebuild(Host.disposed, Peer == Host.peerConnection, connectedNow, Volatile.Read(ref Host.lastVideoTicks) > StartedAt))
                    {
                        return;
                    }
                    Host.logger.LogWarning("[host {Host}] ICE restart did not bring video back within {Ms} ms (peer {State}) - rebuilding the peer", Host.hostId, 4500, Peer.connectionState);
                    Host.diagnosticLog.Append("ice restart: no video in time - rebuilding the peer");
                    Host.signaling.NoteRecoveryStep("ICE restart gave no video; rebuilding");
                    Host.signaling.SetRecoveryPath("rebuild");
                    Host.RecoverTransport(true, false, "ICE restart gave no video", null);
                    // pendingConnection is cleared only after RecoverTransport has returned.
                    Host.pendingConnection = null;
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "ICE restart fallback check ended early");
                }
            }
        }

        /// <summary>
        /// Watches the DTLS handshake after ICE connected and rebuilds the peer when it stalls.
        /// </summary>
        private sealed class DtlsStallWatcher
        {
            /// <summary>
            /// StartedAt is the tick at which ICE connected, and every elapsed time in this watcher
            /// is measured from it.
            /// </summary>
            public long StartedAt;
            /// <summary>
            /// May be null. Every read of it is guarded, and when it is missing the progress time
            /// falls back to StartedAt.
            /// </summary>
            public MediaPathMonitor Handshake;
            public WebRtcViewerService Host;
            public RTCPeerConnection Peer;
            /// <summary>
            /// Fed into FallbackPolicy.Decide, and when set it selects the "next peer goes direct"
            /// wording in the stall log.
            /// </summary>
            public bool relayStalled;

            internal async Task RunAsync()
            {
                try
                {
                    // Set when RTP bytes are counted while the peer is still not connected. This
                    // case breaks the wait at once instead of running out the cap.
                    bool deadlocked = false;
                    bool loggedSlow = false;
                    while (true)
                    {
                        long now = Environment.TickCount64;
                        long sinceConnected = now - StartedAt;
                        // The value from GetDtlsBytes is used as a tick timestamp of the latest
                        // handshake progress. With now 5000, StartedAt 3000 and a value of 4600,
                        // sinceConnected is 2000 and sinceProgress is 400. With no Handshake, the
                        // ?? 0 makes Max return StartedAt, so both values match.
                        long sinceProgress = now - Math.Max(StartedAt, Handshake?.GetDtlsBytes() ?? 0L);
                        int capMs = TuningDefaults.DtlsProgressCapMs;
                        // FallbackPolicy decides from total time and time since progress against
                        // the cap, so a handshake that keeps advancing can wait longer than one
                        // that stalled.
                        if (!FallbackPolicy.ShouldKeepWaiting(sinceConnected, sinceProgress, capMs))
                        {
                            break;
                        }
                        // Logged only once, the first time 2000 ms have passed, so a slow
                        // handshake does not repeat the message every 50 ms.
                        if (sinceConnected >= 2000L && !loggedSlow)
                        {
                            loggedSlow = true;
                            Host.logger.LogInformation("[host {Host}] DTLS handshake still advancing {Ms} ms after ICE connected (last new handshake message {Since} ms ago) - waiting up to {Cap} ms rather than rebuilding (3.8.4)", Host.hostId, sinceConnected, sinceProgress, capMs);
                            Host.diagnosticLog.Append($"dtls: still advancing {sinceConnected}ms after ice connected (last new message {sinceProgress}ms ago) - waiting up to {capMs}ms (3.8.4)");
                        }
                        await Task.Delay(50);
                        // Reaching connected means the handshake finished, so there is nothing to
                        // recover. The check comes after the delay so that each wait is followed
                        // by a fresh look at the peer.
                        if (Host.disposed || Peer != Host.peerConnection || Peer.connectionState == RTCPeerConnectionState.connected)
                        {
                            return;
                        }
                        if (Handshake != null && Handshake.GetRtpBytes() != 0L)
                        {
                            deadlocked = true;
                            break;
                        }
                    }

                    // Value0 means no action, Value2 hands the peer to the connect watchdog, and
                    // any other result leads to a rebuild below. Value1 also selects the
                    // relay-only wording and sets iceGatheringDone.
                    ProbeScope decision = FallbackPolicy.Decide(Host.disposed, Peer == Host.peerConnection, Peer.connectionState == RTCPeerConnectionState.connected, Host.relayAvailable, relayStalled, Volatile.Read(ref Host.iceRestartCount), deadlocked);
                    if (decision == ProbeScope.Value0)
                    {
                        return;
                    }
                    long elapsed = Environment.TickCount64 - StartedAt;
                    PathInfo pair = PathProber.Probe(Peer);
                    MediaPathMonitor window = Host.sampleWindow;
                    // The wire report is only built while Peer is still current. Otherwise the
                    // fixed text stands in, so the sample window is not described against a
                    // replaced peer.
                    string wire = window != null && Peer == Host.peerConnection ? window.BuildReport() : "wire: not counted";
                    MediaPathMonitor traceWindow = Host.sampleWindow;
                    if (traceWindow != null && Peer == Host.peerConnection)
                    {
                        Host.logger.LogWarning("[host {Host}] {Trace}", Host.hostId, traceWindow.FormatStatistics("stalled"));
                    }
                    if (decision == ProbeScope.Value2)
                    {
                        // The 6 here is a fixed count in the message, not a read of
                        // iceRestartCount.
                        Host.logger.LogWarning("[host {Host}] DTLS has not completed {Ms} ms after ICE connected (pair kind={Kind} local={Local} remote={Remote}) after {Count} quick rebuild(s) with no connect - leaving the peer to the connect watchdog, whose recovery also recycles signaling. {Wire}", Host.hostId, elapsed, pair.Kind(), pair.Local(), pair.Remote(), 6, wire);
                        Host.diagnosticLog.Append($"dtls stall: {elapsed}ms after ice connected, kind={pair.Kind()} - {FallbackPolicy.Describe(decision)}; {wire}");
                        // The counter is reset to 0 on handover, so a later stall starts counting
                        // quick rebuilds from zero again.
                        Volatile.Write(ref Host.iceRestartCount, 0);
                        return;
                    }
                    // The increment happens before the warning, so the logged "quick rebuild N"
                    // already includes this attempt.
                    Interlocked.Increment(ref Host.iceRestartCount);
                    // The flag is written on every rebuild: true only for Value1, false for every
                    // other outcome that reaches this line.
                    Host.iceGatheringDone = decision == ProbeScope.Value1;
                    // Whether an ICE restart is in progress decides the branch below:
                    // RebuildPeerOnly when set, and a full RecoverTransport otherwise.
                    bool peerOnly = Host.iceRestarting;
                    string stall = Host.transportMonitor.DescribeStall(Peer.connectionState.ToString(), Peer.iceConnectionState.ToString(), elapsed);
                    // The stall description is captured before MarkFinished is called on the
                    // transport monitor.
                    Host.transportMonitor.MarkFinished();
                    Host.logger.LogWarning(
                        "[host {Host}] DTLS stall: ICE connected {Ms} ms ago on pair kind={Kind} local={Local} remote={Remote} and the DTLS handshake has not completed (healthy is under 150 ms) - {Next}, {How} (quick rebuild {N} of {Max}). {Stall} {Wire}",
                        Host.hostId,
                        elapsed,
                        pair.Kind(),
                        pair.Local(),
                        pair.Remote(),
                        deadlocked ? "the host's ChangeCipherSpec arrived before its CertificateVerify, which this DTLS stack can never recover from - retrying at once with a fresh handshake"
                            : decision == ProbeScope.Value1 ? "the direct path stalled again, so the next peer tries RELAY-ONLY through TURN once"
                            : relayStalled ? "the relay path stalled too, so the next peer goes DIRECT"
                            : pair.Kind() == StreamOutcome.Value4 ? "retrying with a fresh handshake (ICE chose the TURN relay for this pair)"
                            : Host.relayAvailable ? "retrying the direct path with a fresh handshake"
                            : "retrying the direct path (no TURN server to relay through)",
                        peerOnly ? "peer-only" : "with a signaling recycle (this host predates peer replacement)",
                        Volatile.Read(ref Host.iceRestartCount),
                        6,
                        stall,
                        wire);
                    Host.diagnosticLog.Append(stall);
                    Host.diagnosticLog.Append($"dtls stall: {elapsed}ms after ice connected, kind={pair.Kind()} - {FallbackPolicy.Describe(decision)}{(peerOnly ? " (peer-only)" : "")}{(deadlocked ? " (deadlock: CCS before CV)" : "")}; {wire}");
                    Host.signaling.NoteRecoveryStep("DTLS stall; " + FallbackPolicy.Describe(decision));
                    Host.signaling.SetRecoveryPath("rebuild");
                    if (peerOnly)
                    {
                        Host.RebuildPeerOnly("DTLS stall");
                    }
                    else
                    {
                        Host.RecoverTransport(false, true, "DTLS stall", null);
                    }
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "DTLS stall watch ended early");
                }
            }
        }

        /// <summary>
        /// After the host's network changed, keeps the peer if video arrives, otherwise rebuilds it.
        /// </summary>
        private sealed class NetworkChangeState
        {
            public WebRtcViewerService Host;
            public RTCPeerConnection Peer;
            public long ChangedAt;

            internal async Task RunAsync()
            {
                try
                {
                    // Polls every 100 ms for MediaRecoveryPolicy.PathProofMs after the network
                    // change, and keeps the peer as soon as connected video newer than ChangedAt
                    // is seen.
                    while (Environment.TickCount64 - ChangedAt < MediaRecoveryPolicy.PathProofMs)
                    {
                        await Task.Delay(100);
                        if (Host.disposed || Peer != Host.peerConnection)
                        {
                            return;
                        }
                        if (Peer.connectionState == RTCPeerConnectionState.connected && Volatile.Read(ref Host.lastVideoTicks) > ChangedAt)
                        {
                            Host.logger.LogInformation("[host {Host}] Video arrived {Ms} ms after the host's network change - the peer's path survived, keeping it", Host.hostId, Environment.TickCount64 - ChangedAt);
                            Host.diagnosticLog.Append("host network changed: path survived");
                            return;
                        }
                    }
                    bool connected = Peer.connectionState == RTCPeerConnectionState.connected;
                    // The loop ran out without proof of video, and MediaRecoveryPolicy makes the
                    // final call from fresh samples. A rebuild only happens if it agrees.
                    if (!MediaRecoveryPolicy.ShouldRebuild(Host.disposed, Peer == Host.peerConnection, connected, Volatile.Read(ref Host.lastVideoTicks) > ChangedAt))
                    {
                        return;
                    }
                    Host.logger.LogWarning("[host {Host}] No video within {Ms} ms of the host's network change (peer {State}) - rebuilding the peer now", Host.hostId, MediaRecoveryPolicy.PathProofMs, Peer.connectionState);
                    Host.diagnosticLog.Append("host network changed: no video in time - rebuilding the peer");
                    Host.signaling.NoteRecoveryStep("host network changed; no video; rebuilding");
                    Host.signaling.SetRecoveryPath("rebuild");
                    Host.RecoverTransport(false, true, "the host's network changed", null);
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "Host network-change check ended early");
                }
            }
        }

        /// <summary>
        /// Completes the signaling recovery once media flows again on a connected peer.
        /// </summary>
        private sealed class MediaBackWatcher
        {
            public WebRtcViewerService Host;
            public long StartedAt;

            internal async Task RunAsync()
            {
                try
                {
                    // Runs for at most 90000 ms, or until the service is disposed, polling every
                    // 100 ms.
                    while (!Host.disposed && Environment.TickCount64 - StartedAt < 90000L)
                    {
                        await Task.Delay(100);
                        // Another path has already ended or finished the recovery, so there is
                        // nothing left to complete.
                        if (!Host.signaling.IsRecovering)
                        {
                            return;
                        }
                        // Video newer than StartedAt on a connected current peer is the signal
                        // that recovery succeeded. The null-conditional makes a missing peer count
                        // as not connected.
                        if (Volatile.Read(ref Host.lastVideoTicks) > StartedAt && Host.peerConnection?.connectionState == RTCPeerConnectionState.connected)
                        {
                            Host.signaling.CompleteRecovery("media back");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "Media-back watch ended early");
                }
                finally
                {
                    // Runs on every exit, including a return, a timeout and a swallowed exception,
                    // so spareCounter is always reset to 0 when the watcher ends.
                    Interlocked.Exchange(ref Host.spareCounter, 0);
                }
            }
        }

        /// <summary>
        /// Forces a fresh offer when a recovery did not negotiate within the expected time.
        /// </summary>
        private sealed class RecoveryCompletionWatcher
        {
            public WebRtcViewerService Host;
            public long StartedAt;

            internal async Task RunAsync()
            {
                try
                {
                    // A single check after 12000 ms, not a polling loop.
                    await Task.Delay(12000);
                    RTCPeerConnection peer = Host.peerConnection;
                    if (peer == null)
                    {
                        return;
                    }
                    // An offer counts only if it was sent after this watcher's StartedAt. This
                    // read of offerSentTicks does not use Volatile.Read.
                    bool offerSent = Host.offerSentTicks > StartedAt;
                    if (!ProbeGate.ShouldProbe(Host.disposed, peer == Host.peerConnection, peer.connectionState == RTCPeerConnectionState.connected, offerSent))
                    {
                        return;
                    }
                    Host.logger.LogWarning("[host {Host}] Recovery did not negotiate: peer is {State} and no offer was sent in {Delay}s (no usable SessionReady) — forcing a fresh offer instead of waiting for the user to reconnect manually.", Host.hostId, peer.connectionState, 12);
                    // reconnecting is cleared before StartConnection is called, so the new
                    // connection attempt starts with that flag already false.
                    Host.reconnecting = false;
                    Host.StartConnection();
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "Recovery completion check failed");
                }
            }
        }

        /// <summary>
        /// Forces transport recovery when a disconnected peer has not reconnected after the grace period.
        /// </summary>
        private sealed class DisconnectedGraceWatcher
        {
            public WebRtcViewerService Host;
            public RTCPeerConnection Peer;

            internal async Task RunAsync()
            {
                try
                {
                    // A single wait of RestartTimeoutMs. The log below reports the grace as a
                    // fixed 4 seconds, whatever that constant holds.
                    await Task.Delay(RestartTimeoutMs);
                    if (Host.disposed || Peer != Host.peerConnection)
                    {
                        return;
                    }
                    RTCPeerConnectionState state = Peer.connectionState;
                    // Any state other than connected counts as not recovered, including connecting
                    // as well as disconnected and failed.
                    if (state != RTCPeerConnectionState.connected)
                    {
                        Host.logger.LogWarning("Peer still {State} after {Grace}s grace — forcing transport recovery", state, 4);
                        // Called with false flags and no reason or extra argument, unlike the
                        // other watchers in this file, which pass a reason string.
                        Host.RecoverTransport(false, false, null, null);
                    }
                }
                catch (Exception ex)
                {
                    Host.logger.LogDebug(ex, "Disconnected-grace recovery check failed");
                }
            }
        }

        private sealed partial class ConnectStallReporter
        {
            /// <summary>
            /// The callbacks and generation are set by the creator. Only the two helpers below use
            /// the Host and Peer fields.
            /// </summary>
            public int generation;
            public WebRtcViewerService Host;
            public RTCPeerConnection Peer;
            public Func<bool> VideoCheck;
            public Func<bool> RecoveryCheck;
            public Action<int, int> ReportProgress;

            internal bool ShouldKeepPeer()
            {
                // PeerKeepPolicy gets the same three inputs the watchers above check: disposal,
                // whether Peer is still current, and whether it is connected.
                return PeerKeepPolicy.ShouldKeep(Host.disposed, Peer == Host.peerConnection, Peer.connectionState == RTCPeerConnectionState.connected);
            }

            internal bool IsDtlsStuck()
            {
                // Delegates directly to the shared transport monitor, so the answer reflects the
                // host's monitor, not anything tied to this reporter's Peer.
                return Host.transportMonitor.IsDtlsStuck();
            }
        }
    }
}
