/*
 * Tears down one viewer's peer or the whole host service, and holds the helpers that pace RTP
 * packets and describe frames, along with the value types that send lanes pass around.
 * ReplaceViewerPeer removes a session only while the dictionary still maps the viewer to that
 * exact session. It then clears the session's codec, tokens and control channel and passes the
 * peer to DisposePeerConnection, which disposes it, waits for its local port and aborts any
 * pending DTLS handshake. DisposeAsync first unhooks capture, signaling and network events, then
 * stops work and disposes every viewer, lane runner, the ceiling and diagnostics, taking the lock
 * that guards each one. SendPacedPacket and WaitUntil share a PacingState passed by reference, so
 * bytes sent and per-viewer failure flags carry from one packet of a frame to the next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using SIPSorcery.Net;

namespace Streaming.Host
{
    /// <summary>
    /// Hosts the WebRTC peer connections of the connected viewers and sends them the encoded screen over RTP.
    /// </summary>
    internal partial class WebRtcHostService : VeldeVia.Engine.Abstractions.IWebRtcHostService, System.IAsyncDisposable
    {
        /// <summary>
        /// Used when a viewer offers from a new peer. It keeps the viewer's name, App ID and
        /// grants, and tears down only the old peer and the state tied to it.
        /// </summary>
        private void ReplaceViewerPeer(string viewerId, WebRtcSession session)
        {
            // The pair overload removes the entry only if its value is this same session. If
            // another caller already removed or replaced it, this returns at once and leaves the
            // newer session untouched.
            if (!viewers.TryRemove(new KeyValuePair<string, WebRtcSession>(viewerId, session)))
            {
                return;
            }
            // Null-conditional because a session may have no stream state yet.
            session.StreamState?.Shutdown();
            RTCPeerConnection peer = session.PeerConnection;
            // The previous state is only text for the log. A missing peer, or a null ToString
            // result, becomes "absent"; a peer in the failed state logs as "failed".
            string stateText;
            if ((object)peer == null)
            {
                stateText = null;
            }
            else
            {
                stateText = peer.connectionState.ToString();
            }
            if (stateText == null)
            {
                stateText = "absent";
            }
            string previousState = stateText;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((global::Microsoft.Extensions.Logging.ILogger)logger, "Viewer {ViewerId} offered from a NEW peer (its DTLS certificate changed) while its previous peer was {State} - replacing its peer under the same connection, without a signaling recycle; name, App ID and grants are kept", new object[]{viewerId, previousState});
            diagnostics.AddNote(string.Format(null, "viewer {0} rebuilt its peer - host peer replaced (was {1})", new object[]{viewerId, previousState}));
            // The old codec is described in the diagnostics before it is dropped, so the notes
            // keep what the replaced peer negotiated.
            if (session.Codec != null)
            {
                diagnostics.AddNote(session.Codec.Describe());
                session.Codec = null;
            }
            // Zeroing StartTicks, along with the token cancellations below, clears the send state
            // the old peer had built up.
            session.StartTicks = 0L;
            CancelSendToken(session);
            CancelWatchToken(session);
            // Subscribers hear of the closure before the channel is disposed. Each step has its
            // own empty catch, so a throwing subscriber or a failing Dispose cannot stop the rest
            // of the teardown.
            if (session.ControlChannel != null)
            {
                try
                {
                    controlChannelClosed?.Invoke(viewerId);
                }
                catch
                {
                }
                try
                {
                    session.ControlChannel.Dispose();
                }
                catch
                {
                }
                session.ControlChannel = null;
            }
            // The viewer is removed and the pointer state synced before the peer is disposed,
            // which keeps the slow peer teardown for last.
            this.RemoveViewer(viewerId);
            SyncPointerState();
            this.DisposePeerConnection(viewerId, session);
        }
        /// <summary>
        /// The peer is detached from the session first, so a second call, or any reader of the
        /// session, sees null and does nothing more.
        /// </summary>
        private void DisposePeerConnection(string viewerId, WebRtcSession session)
        {
            RTCPeerConnection peer = session.PeerConnection;
            session.PeerConnection = null;
            if ((object)peer == null)
            {
                return;
            }
            // The pending transport and local port are read while the peer is still intact, before
            // Dispose runs.
            DtlsSrtpTransport transport = DtlsHandleAccess.GetPendingTransport(peer);
            int localPort = LocalPortProbe.GetLocalPort(peer);
            try
            {
                ((RTPSession)peer).Dispose();
            }
            catch (System.Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Error disposing PC for {ViewerId}", new object[]{viewerId});
            }
            session.Transport?.Close();
            // Waits for the local port taken from the peer to be released, within the bounds given
            // by the two arguments.
            LocalPortProbe.WaitForRelease(localPort, 10, 20);
            // TryPrimeRecvStream returns true only when it found a transport to act on, so the log
            // line appears only when a handshake was actually aborted.
            if (DtlsHandleAccess.TryPrimeRecvStream(transport))
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((global::Microsoft.Extensions.Logging.ILogger)logger, "Viewer {ViewerId}: aborted the abandoned DTLS handshake of the disposed peer (it would otherwise hold a thread until SIPSorcery's 20 s timeout)", new object[]{viewerId});
            }
        }
        /// <summary>
        /// Maps the SIPSorcery state onto the engine's enum. Any value without its own case,
        /// including new, becomes New; for example, failed maps to Failed.
        /// </summary>
        private static VeldeVia.Engine.Abstractions.RtcConnectionState ToConnectionState(RTCPeerConnectionState state)
        {
            VeldeVia.Engine.Abstractions.RtcConnectionState result;
            switch (state)
            {
                case RTCPeerConnectionState.connecting:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.Connecting;
                    break;
                case RTCPeerConnectionState.connected:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.Connected;
                    break;
                case RTCPeerConnectionState.disconnected:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.Disconnected;
                    break;
                case RTCPeerConnectionState.failed:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.Failed;
                    break;
                case RTCPeerConnectionState.closed:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.Closed;
                    break;
                default:
                    result = VeldeVia.Engine.Abstractions.RtcConnectionState.New;
                    break;
            }
            return result;
        }
        public System.Threading.Tasks.ValueTask DisposeAsync()
        {
            // Even the opening log call sits in a catch, so a failing logger cannot block
            // disposal.
            try
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation((global::Microsoft.Extensions.Logging.ILogger)logger, "Disposing WebRTC host service ({Count} viewers)", new object[]{viewers.Count});
            }
            catch
            {
            }
            // Capture events are unhooked first, so no new frame enters the pipeline while the
            // rest is torn down.
            screenCapture.FrameCaptured -= OnFrameCaptured;
            screenCapture.CaptureMonitorChanged -= ReKeyframeOnMonitorChange;
            // TryComplete does not throw on an already completed writer, so disposing twice is
            // tolerated at this step.
            injectionQueue.Writer.TryComplete();
            // Each removal builds a new delegate over the same method and target. That compares
            // equal to the subscribed one, so the handler really is removed.
            signaling.OnOfferReceived -= new System.Action<VeldeVia.Engine.Models.SessionDescriptionDto, string>(this.HandleOffer);
            signaling.OnIceCandidateReceived -= new System.Action<VeldeVia.Shared.Models.IceCandidateDto, string>(this.QueueRemoteIce);
            signaling.OnPeerDisconnected -= new System.Action<string>(this.HandlePeerDisconnected);
            signaling.OnViewerJoined -= new System.Action<string>(this.LogViewerJoined);
            signaling.OnViewerJoinedInfo -= new System.Action<string, string>(this.SetViewerName);
            try
            {
                // StopCapture is called only while capturing, and any error is swallowed.
                if (screenCapture.IsCapturing)
                {
                    screenCapture.StopCapture();
                }
            }
            catch
            {
            }
            StopBackgroundTasks();
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(this.OnNetworkAddressChanged);
            try
            {
                // Releases the lanes at the current tick; the second argument is passed as true.
                ReleaseLanes(System.Environment.TickCount64, true);
            }
            catch
            {
            }
            // For each viewer, the tokens are cancelled first, then the channel and peer are
            // disposed, each in its own catch so one failure does not skip the rest. The peer is
            // disposed directly here, without the port wait and handshake abort that
            // DisposePeerConnection adds.
            foreach (KeyValuePair<string, WebRtcSession> entry in viewers)
            {
                CancelSendToken(entry.Value);
                CancelWatchToken(entry.Value);
                try
                {
                    entry.Value.ControlChannel?.Dispose();
                }
                catch
                {
                }
                try
                {
                    entry.Value.PeerConnection?.Dispose();
                }
                catch
                {
                }
            }
            // The maps are cleared only after every session in them has been disposed.
            viewers.Clear();
            viewerNames.Clear();
            inputGrants.Clear();
            try
            {
                StopTimers();
            }
            catch
            {
            }
            // The disposed flag and the ceiling disposal share one encoderLock section, so any
            // holder of that lock sees both changes or neither.
            lock (encoderLock)
            {
                disposed = true;
                try
                {
                    ceiling.Dispose();
                }
                catch
                {
                }
            }
            // Each lane runner is disposed while holding that lane's own lock.
            SendLane[] lanes = sendLanes;
            foreach (SendLane lane in lanes)
            {
                lock (lane.GetLock())
                {
                    try
                    {
                        lane.GetRunner().Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            // Pointers are stopped under overlayLock.
            lock (overlayLock)
            {
                StopPointers();
            }
            try
            {
                // Diagnostics are disposed last, after every earlier step has run.
                diagnostics.Dispose();
            }
            catch
            {
            }
            // Returns an already completed ValueTask, since every step above runs synchronously.
            return default;
        }
        /// <summary>
        /// Error callback for the paced queue; failures are logged at debug level only, and sending
        /// goes on.
        /// </summary>
        private void OnPacedSendError(System.Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Paced send failed", System.Array.Empty<object>());
        }
        /// <summary>
        /// Logs a delay cut with the abandoned frame's flags. If the queue has no source session,
        /// nothing is logged.
        /// </summary>
        private void OnPacedFrameAbandoned(PacedSendQueue queue, EncodedFrame frame)
        {
            WebRtcSession session = queue.Source;
            if (session != null)
            {
                this.LogDelayCut(session, frame.Flags);
            }
        }
        /// <summary>
        /// Error callback for per-viewer sends; failures are logged at debug level only.
        /// </summary>
        private void OnViewerSendError(System.Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Viewer send failed", System.Array.Empty<object>());
        }
        /// <summary>
        /// Error callback for the lean isolation lane; failures are logged at debug level only.
        /// </summary>
        private void OnLeanLaneError(System.Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Isolation lane (lean) frame failed", System.Array.Empty<object>());
        }
        /// <summary>
        /// Error callback for the fuller isolation lane; failures are logged at debug level only.
        /// </summary>
        private void OnFullerLaneError(System.Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Isolation lane (fuller) frame failed", System.Array.Empty<object>());
        }
        /// <summary>
        /// 420 seconds, which is seven minutes.
        /// </summary>
        private static readonly System.TimeSpan ViewerRetention = System.TimeSpan.FromSeconds(420.0);
        /// <summary>
        /// Gives "WxH" only when both sides are positive. For example, (1920, 1080) gives
        /// "1920x1080", while (0, 1080) or (-1, 720) gives "native".
        /// </summary>
        internal static string FormatResolution(int width, int height)
        {
            if (width > 0 && height > 0)
            {
                return $"{width}x{height}";
            }
            return "native";
        }
        /// <summary>
        /// Returns the same text as FormatResolution for every input.
        /// </summary>
        internal static string FormatResolutionText(int width, int height)
        {
            if (width > 0 && height > 0)
            {
                return $"{width}x{height}";
            }
            return "native";
        }
        /// <summary>
        /// Passes the value and format string straight to FormatHelper.Format.
        /// </summary>
        internal static string FormatNumber(double value, string format)
        {
            return FormatHelper.Format(value, format);
        }
        /// <summary>
        /// Builds the diagnostic suffix for one frame from the frame state, rateBudget,
        /// bandwidthEstimator and ceiling. Fill is FrameBytes.Length divided by TimeStamp, or 0
        /// when TimeStamp is not positive. For example, 30720 bytes against a TimeStamp of 20480
        /// gives "fill 1.50x of intent 20KB".
        /// </summary>
        private string DescribeFrame(ref FrameState frame)
        {
            double fill = (frame.TimeStamp > 0.0) ? (frame.FrameBytes.Length / frame.TimeStamp) : 0.0;
            // ByteCount and Width are divided by 1024 with integer division, and Scale is divided
            // by 8 and then by 1024, so a Scale of 819200 shows as "100KB avail". The
            // rcBufferModel figure is rateBudget.Scale at the current tick, times 100.
            string summary = $" | q={frame.State}, fill {FormatNumber(fill, "F2")}x of intent {FormatNumber(frame.TimeStamp / 1024.0, "F0")}KB"
                + $" (= cap {frame.ByteCount / 1024}KB x{FormatNumber(frame.Duration, "F2")})"
                + $", budget {frame.Width / 1024}KB, {frame.Stride}kbps @ {frame.Height}fps"
                + $", maxIntraRate {frame.Bitrate}%, rcBufferModel {FormatNumber(rateBudget.Scale(frame.Stride, System.Environment.TickCount64) * 100.0, "F0")}% ({FormatNumber(frame.Scale / 8.0 / 1024.0, "F0")}KB avail)"
                + $", overshoot {FormatNumber(bandwidthEstimator.CurrentRatio, "F2")}x from {bandwidthEstimator.SampleCount} ({bandwidthEstimator.SkippedHigh} at qmax, {bandwidthEstimator.SkippedInvalid} unreadable"
                + $", {bandwidthEstimator.LowCount} pinnedLow, {bandwidthEstimator.HighCount} pinnedHigh";
            // The wanted-low and wanted-high parts appear only when their counts are above zero.
            // The parenthesis opened after "from" is closed by the ")" in the final concatenation,
            // after these parts.
            string wantedLow = (bandwidthEstimator.LowCount > 0) ? $", wantedLow {FormatNumber(bandwidthEstimator.AverageLow, "F2")}x(min {FormatNumber(bandwidthEstimator.LowMin, "F2")}x)" : "";
            string wantedHigh = (bandwidthEstimator.HighCount > 0) ? $", wantedHigh {FormatNumber(bandwidthEstimator.AverageHigh, "F2")}x(max {FormatNumber(bandwidthEstimator.HighMax, "F2")}x)" : "";
            // "NOT SAMPLED" is added for frames that are not key frames, and "BITSTREAM SAYS
            // INTER-FRAME" for frames that are not dirty.
            string notSampled = frame.IsKeyFrame ? "" : ", NOT SAMPLED";
            string interFrame = frame.IsDirty ? "" : ", BITSTREAM SAYS INTER-FRAME";
            // The ceiling note appears only for a dirty frame when the ceiling's DroppedFrames is
            // above zero.
            string ownCeiling = (!frame.IsDirty || ceiling.DroppedFrames <= 0) ? "" : $", ownCeiling q{ceiling.DroppedFrames}";
            return string.Concat(new string[] { summary, wantedLow, wantedHigh, ")", notSampled, interFrame, ownCeiling });
        }
        /// <summary>
        /// Timer callback; the state argument is ignored.
        /// </summary>
        private void OnPointerTimer(object state)
        {
            PumpPointerTick();
        }
        /// <summary>
        /// A session is skipped only when it is below the quality floor and also not enabled. An
        /// enabled session is never skipped here, whatever its quality level.
        /// </summary>
        private bool IsSkippedForQuality(WebRtcSession session)
        {
            return !QualityGate.MeetsQualityFloor(session.QualityLevel, qualityFloor) && !session.IsEnabled;
        }
        /// <summary>
        /// Sends one packet to the viewer at the given index. When Flags is set, a viewer that
        /// failed earlier is skipped, and a new failure marks it so later packets of the same job
        /// skip it too. When Flags is null, the connection state is checked for every packet and
        /// failures are only logged.
        /// </summary>
        private void SendPacedPacket(int index, byte[] payload, int markerBit, long frameTicks, ref PacingState pacing)
        {
            WebRtcSession session = pacing.Viewers[index];
            if (pacing.Flags != null && pacing.Flags[index])
            {
                return;
            }
            try
            {
                if (pacing.Flags == null && session.PeerConnection.connectionState != RTCPeerConnectionState.connected)
                {
                    return;
                }
                // Whether to measure protection time, and its start tick, are taken before the
                // send so the timing covers the whole SendRtpRaw call.
                bool measureProtect = TuningDefaults.WireSplitTiming && this.CanUseSrtpTiming(session);
                long protectStart = SrtpProtectTimer.GetProtectTicks;
                long sendStart = System.Diagnostics.Stopwatch.GetTimestamp();
                ((RTPSession)session.PeerConnection).SendRtpRaw(SDPMediaTypesEnum.video, payload, pacing.Index, markerBit, 96);
                // Start accumulates the bytes sent across every call that shares this PacingState.
                pacing.Start = pacing.Start + payload.Length;
                double sendMs = System.Diagnostics.Stopwatch.GetElapsedTime(sendStart).TotalMilliseconds;
                diagnostics.RecordSendTime(session.GetSessionKey(), sendMs);
                if (measureProtect)
                {
                    diagnostics.RecordProtectTime(SrtpProtectTimer.ElapsedMs(protectStart), sendMs);
                }
                ushort sequence;
                // The last sequence number is read from the video stream's RTCP session. A missing
                // stream, a missing RTCP session and a value of 0 all skip the quality and pacer
                // records.
                ushort? lastSequence = ((MediaStream)((RTPSession)session.PeerConnection).VideoStream)?.RtcpSession?.LastSeqNum;
                sequence = ((ushort?)lastSequence).GetValueOrDefault();
                if (sequence != 0)
                {
                    session.GetQualityMonitor().RecordPacket(sequence, payload, pacing.Index, markerBit, pacing.Deadline);
                    session.GetPacer().RecordSent(sequence, frameTicks, payload.Length);
                }
            }
            catch (System.Exception ex)
            {
                if (pacing.Flags != null)
                {
                    pacing.Flags[index] = true;
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogTrace((global::Microsoft.Extensions.Logging.ILogger)logger, ex, "Paced RTP send failed for a viewer", System.Array.Empty<object>());
            }
        }
        /// <summary>
        /// Waits until the pacing clock reaches targetMs. With a waiter, it waits only when more
        /// than 1 ms remains, rounded down to whole milliseconds: a target of 12.0 at an elapsed
        /// 9.4 waits 2 ms, while 0.8 remaining returns false at once. It returns the waiter's
        /// result and falls back to the paced queue's stop handle when Handle is null.
        /// </summary>
        private bool WaitUntil(double targetMs, ref PacingState pacing)
        {
            double remainingMs = targetMs - pacing.Clock.Elapsed.TotalMilliseconds;
            if ((object)pacing.Waiter != null)
            {
                if (remainingMs > 1.0)
                {
                    return pacing.Waiter.Wait((int)System.Math.Floor(remainingMs), pacing.Handle ?? pacedSendQueue.GetStopHandle());
                }
                return false;
            }
            // With no waiter, it spins in steps of SpinWait(50) until the target passes and always
            // returns false.
            while (pacing.Clock.Elapsed.TotalMilliseconds < targetMs)
            {
                System.Threading.Thread.SpinWait(50);
            }
            return false;
        }
        /// <summary>
        /// Builds the public view of one viewer. Input grants are looked up by remote address, not
        /// by viewer id, so sessions from the same address show the same grant.
        /// </summary>
        private VeldeVia.Engine.Models.ConnectedViewerInfo ToViewerInfo(KeyValuePair<string, WebRtcSession> entry)
        {
            VeldeVia.Engine.Services.ViewerInputGrant grant = inputGrants.ForDisplay(entry.Value.RemoteAddress);
            string viewerId = entry.Key;
            System.DateTime startedAt = entry.Value.GetStartedAt();
            RTCPeerConnection peer = entry.Value.PeerConnection;
            bool connected;
            // Connected is false when there is no peer, and otherwise true only in the connected
            // state. IsConnected is passed on separately, unchanged.
            if ((object)peer == null)
            {
                connected = false;
            }
            else
            {
                connected = peer.connectionState == RTCPeerConnectionState.connected;
            }
            string name;
            return new VeldeVia.Engine.Models.ConnectedViewerInfo(viewerId, startedAt, connected, viewerNames.TryGetValue(entry.Key, out name) ? name : null, entry.Value.IsConnected, grant.Keyboard, grant.Mouse);
        }

        private sealed class FirstSeenRecord
        {
            public System.DateTime Timestamp;

            public System.DateTime? ExpiresAt;
        }

        /// <summary>
        /// Record-style job with value equality over all eight fields. Arrays compare by reference
        /// under EqualityComparer's default, so two states holding equal contents in different
        /// arrays are unequal.
        /// </summary>
        private sealed class LaneState : System.IEquatable<LaneState>
        {
            private WebRtcSession[] viewers;
            private byte[] frame;
            private uint timestamp;
            private QualityTier? temporalLayer;
            private int spreadFactor;
            private int targetKbps;
            private bool lane;
            private bool paced;
            public LaneState(WebRtcSession[] viewers, byte[] frame, uint timestamp, QualityTier? temporalLayer, int spreadFactor, int targetKbps, bool lane, bool paced = true)
            {
                this.viewers = viewers;
                this.frame = frame;
                this.timestamp = timestamp;
                this.temporalLayer = temporalLayer;
                this.spreadFactor = spreadFactor;
                this.targetKbps = targetKbps;
                this.lane = lane;
                this.paced = paced;
            }
            private System.Type EqualityContract
            {
                get
                {
                    return typeof(LaneState);
                }
            }

            public WebRtcSession[] GetViewers()
            {
                return viewers;
            }

            public void SetViewers(WebRtcSession[] value)
            {
                viewers = value;
            }

            public byte[] GetFrame()
            {
                return frame;
            }

            public void SetFrame(byte[] value)
            {
                frame = value;
            }

            public uint GetTimestamp()
            {
                return timestamp;
            }

            public void SetTimestamp(uint value)
            {
                timestamp = value;
            }

            public QualityTier? GetTemporalLayer()
            {
                return temporalLayer;
            }

            public void SetTemporalLayer(QualityTier? value)
            {
                temporalLayer = value;
            }

            public int GetSpreadFactor()
            {
                return spreadFactor;
            }

            public void SetSpreadFactor(int value)
            {
                spreadFactor = value;
            }

            public int GetTargetKbps()
            {
                return targetKbps;
            }

            public void SetTargetKbps(int value)
            {
                targetKbps = value;
            }

            public bool GetLane()
            {
                return lane;
            }

            public void SetLane(bool value)
            {
                lane = value;
            }

            public bool GetPaced()
            {
                return paced;
            }

            public void SetPaced(bool value)
            {
                paced = value;
            }

            /// <summary>
            /// Prints as "PacedSendJob { ... }". The array fields print their type name, not their
            /// contents.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("PacedSendJob");
                builder.Append(" { ");
                if (AppendMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendMembers(StringBuilder builder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append("Viewers = ");
                builder.Append((object)GetViewers());
                builder.Append(", Frame = ");
                builder.Append((object)GetFrame());
                builder.Append(", Timestamp = ");
                builder.Append(GetTimestamp().ToString());
                builder.Append(", Temporal = ");
                builder.Append(GetTemporalLayer().ToString());
                builder.Append(", SpreadFactor = ");
                builder.Append(GetSpreadFactor().ToString());
                builder.Append(", TargetKbps = ");
                builder.Append(GetTargetKbps().ToString());
                builder.Append(", Lane = ");
                builder.Append(GetLane().ToString());
                builder.Append(", Paced = ");
                builder.Append(GetPaced().ToString());
                return true;
            }

            /// <summary>
            /// Inequality is defined as the negation of ==.
            /// </summary>
            public static bool operator !=(LaneState left, LaneState right) => !(left == right);

            /// <summary>
            /// Equal when both refer to the same object or both are null; otherwise a non-null left
            /// operand decides through Equals.
            /// </summary>
            public static bool operator ==(LaneState left, LaneState right) => (object)left == right || (object)left != null && left.Equals(right);

            public override int GetHashCode()
            {
                // Combines the type and then each field, in declaration order, with the multiplier
                // -1521134295, consistent with the fields that Equals compares.
                return (((((((EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<WebRtcSession[]>.Default.GetHashCode(viewers)) * -1521134295 + EqualityComparer<byte[]>.Default.GetHashCode(frame)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(timestamp)) * -1521134295 + EqualityComparer<QualityTier?>.Default.GetHashCode(temporalLayer)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(spreadFactor)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(targetKbps)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(lane)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(paced);
            }

            public override bool Equals(object obj) => Equals(obj as LaneState);

            public bool Equals(LaneState other) => (object)this == other || (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<WebRtcSession[]>.Default.Equals(viewers, other.viewers) && EqualityComparer<byte[]>.Default.Equals(frame, other.frame) && EqualityComparer<uint>.Default.Equals(timestamp, other.timestamp) && EqualityComparer<QualityTier?>.Default.Equals(temporalLayer, other.temporalLayer) && EqualityComparer<int>.Default.Equals(spreadFactor, other.spreadFactor) && EqualityComparer<int>.Default.Equals(targetKbps, other.targetKbps) && EqualityComparer<bool>.Default.Equals(lane, other.lane) && EqualityComparer<bool>.Default.Equals(paced, other.paced);
            /// <summary>
            /// Shallow copy: the clone shares the viewers and frame arrays with the original.
            /// </summary>
            public LaneState Clone() => new LaneState(this);
            private LaneState(LaneState original)
            {
                viewers = original.viewers;
                frame = original.frame;
                timestamp = original.timestamp;
                temporalLayer = original.temporalLayer;
                spreadFactor = original.spreadFactor;
                targetKbps = original.targetKbps;
                lane = original.lane;
                paced = original.paced;
            }

            /// <summary>
            /// Outputs the fields in the same order as the constructor's parameters.
            /// </summary>
            public void Deconstruct(out WebRtcSession[] viewers, out byte[] frame, out uint timestamp, out QualityTier? temporalLayer, out int spreadFactor, out int targetKbps, out bool lane, out bool paced)
            {
                viewers = GetViewers();
                frame = GetFrame();
                timestamp = GetTimestamp();
                temporalLayer = GetTemporalLayer();
                spreadFactor = GetSpreadFactor();
                targetKbps = GetTargetKbps();
                lane = GetLane();
                paced = GetPaced();
            }
        }

        /// <summary>
        /// Bundles one send lane: its index, its encoder runner, a named worker queue built from
        /// the handler and error callback, a lock that DisposeAsync holds while disposing the
        /// runner, a reusable frame buffer, and a gate created as EncoderSession(1).
        /// </summary>
        private sealed class SendLane
        {
            private readonly int index;

            private readonly IsolationLaneEncoder runner;

            private readonly WorkerQueue<FrameBatch> queue;

            private readonly object laneLock = new object();

            /// <summary>
            /// Starts as an empty array, not null, so readers can use its length before any frame
            /// is copied in.
            /// </summary>
            public byte[] FrameCopy = System.Array.Empty<byte>();

            private readonly EncoderSession gate = new EncoderSession(1);

            public SendLane(int index, IsolationLaneEncoder runner, string name, System.Action<FrameBatch, VeldeVia.Shared.Helpers.PrecisionWaiter, System.Threading.WaitHandle> handler, System.Action<System.Exception> onError)
            {
                this.index = index;
                this.runner = runner;
                queue = new WorkerQueue<FrameBatch>(name, handler, onError);
            }

            public int GetIndex()
            {
                return index;
            }

            public IsolationLaneEncoder GetRunner()
            {
                return runner;
            }

            public WorkerQueue<FrameBatch> GetQueue()
            {
                return queue;
            }

            public object GetLock()
            {
                return laneLock;
            }

            public EncoderSession GetGate()
            {
                return gate;
            }
        }

        private sealed partial class FrameBatch : System.IEquatable<FrameBatch>
        {
            /// <summary>
            /// FrameBatch carries one lane job. Every field except Encoded can be changed through
            /// its setter; Encoded is init-only, so it is fixed once construction finishes.
            /// </summary>
            private SendLane lane;
            private WebRtcSession[] members;
            private VeldeVia.Engine.Abstractions.CapturedFrame frame;
            private IsolationLaneEncoder.EncodeParameters meta;
            private int slowestKbps;
            private bool unchanged;
            private long frameSeq;
            private long tick;
            private int tier;
            private IsolationLaneEncoder.EncodedFrame encoded;
            public FrameBatch(SendLane lane, WebRtcSession[] members, VeldeVia.Engine.Abstractions.CapturedFrame Frame, IsolationLaneEncoder.EncodeParameters meta, int slowestKbps, bool unchanged, long frameSeq, long tick, int tier, IsolationLaneEncoder.EncodedFrame Encoded)
            {
                this.lane = lane;
                this.members = members;
                frame = Frame;
                this.meta = meta;
                this.slowestKbps = slowestKbps;
                this.unchanged = unchanged;
                this.frameSeq = frameSeq;
                this.tick = tick;
                this.tier = tier;
                encoded = Encoded;
            }
            private System.Type EqualityContract
            {
                get
                {
                    return typeof(FrameBatch);
                }
            }

            public SendLane GetLane()
            {
                return lane;
            }

            public void SetLane(SendLane value)
            {
                lane = value;
            }

            public WebRtcSession[] GetMembers()
            {
                return members;
            }

            public void SetMembers(WebRtcSession[] value)
            {
                members = value;
            }

            public VeldeVia.Engine.Abstractions.CapturedFrame Frame
            {
                get
                {
                    return frame;
                }
                set
                {
                    frame = value;
                }
            }

            public IsolationLaneEncoder.EncodeParameters GetMeta()
            {
                return meta;
            }

            public void SetMeta(IsolationLaneEncoder.EncodeParameters value)
            {
                meta = value;
            }

            public int GetSlowestKbps()
            {
                return slowestKbps;
            }

            public void SetSlowestKbps(int value)
            {
                slowestKbps = value;
            }

            public bool IsUnchanged()
            {
                return unchanged;
            }

            public void SetUnchanged(bool value)
            {
                unchanged = value;
            }

            public long GetFrameSeq()
            {
                return frameSeq;
            }

            public void SetFrameSeq(long value)
            {
                frameSeq = value;
            }

            public long GetTick()
            {
                return tick;
            }

            public void SetTick(long value)
            {
                tick = value;
            }

            public int GetTier()
            {
                return tier;
            }

            public void SetTier(int value)
            {
                tier = value;
            }

            public IsolationLaneEncoder.EncodedFrame Encoded
            {
                get
                {
                    return encoded;
                }
                init
                {
                    encoded = value;
                }
            }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                // Prints as "LaneJob { ... }", with the lane labelled "Runner" and the parameters
                // labelled "Main".
                builder.Append("LaneJob");
                builder.Append(" { ");
                if (AppendMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            private bool AppendMembers(StringBuilder builder)
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append("Runner = ");
                builder.Append((object)GetLane());
                builder.Append(", Members = ");
                builder.Append((object)GetMembers());
                builder.Append(", Frame = ");
                builder.Append((object)Frame);
                builder.Append(", Main = ");
                builder.Append(GetMeta().ToString());
                builder.Append(", SlowestKbps = ");
                builder.Append(GetSlowestKbps().ToString());
                builder.Append(", Unchanged = ");
                builder.Append(IsUnchanged().ToString());
                builder.Append(", FrameSeq = ");
                builder.Append(GetFrameSeq().ToString());
                builder.Append(", Tick = ");
                builder.Append(GetTick().ToString());
                builder.Append(", Tier = ");
                builder.Append(GetTier().ToString());
                builder.Append(", Encoded = ");
                builder.Append((object)Encoded);
                return true;
            }

            /// <summary>
            /// Inequality is defined as the negation of ==.
            /// </summary>
            public static bool operator !=(FrameBatch left, FrameBatch right) => !(left == right);
            /// <summary>
            /// Equal when both refer to the same object or both are null; otherwise a non-null left
            /// operand decides through Equals.
            /// </summary>
            public static bool operator ==(FrameBatch left, FrameBatch right) => (object)left == right || (object)left != null && left.Equals(right);
        }
    }
}
