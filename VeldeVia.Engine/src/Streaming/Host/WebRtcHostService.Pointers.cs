using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace Streaming.Host;

internal partial class WebRtcHostService : VeldeVia.Engine.Abstractions.IWebRtcHostService, System.IAsyncDisposable
{
    public void RefreshSharedPointers()
    {
        SyncPointerState();
    }
    private void SyncPointerState()
    {
        lock (encodeLock)
        {
            // After dispose, pointers are always stopped, whatever the settings say.
            if (disposed)
            {
                StopPointers();
                return;
            }
            bool wanted = settingsService.Current.ShowSharedPointers && !viewers.IsEmpty;
            // Nothing to do when the timer's running state already matches what is wanted.
            if (wanted == (pumpTimer != null))
            {
                return;
            }
            if (!wanted)
            {
                StopPointers();
                return;
            }
            if (pointerOverlay == null)
                pointerOverlay = new PointerOverlay();
            // A new coordinator is built on each start, so no borrow state survives a stop.
            borrowState = new PointerCoordinator(TuningDefaults.PointerHostHoldMs, TuningDefaults.PointerHandoffMs, TuningDefaults.PointerHostIdleHideMs);
            lock (overlayLock)
            {
                lastGeometry = null;
                geometryMismatchReported = false;
                diagonalWarned = false;
                readingCount = readingIndex = 0;
                lastReading = null;
            }
            foreach (var (viewerId, session) in viewers)
            {
                inputRules.UpsertViewer(viewerId, session.RemoteAddress, session.ErrorMessage);
            }
            this.BroadcastRoster(true);
            // The timer fires every 33 ms, about 30 ticks per second, starting after 33 ms.
            pumpTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnPointerTimer), null, 33, 33);
            logger.LogInformation("Shared pointers started for {Count} viewer(s): host hold {Hold} ms, viewer handoff {Handoff} ms, host pointer hidden after {IdleHide} ms without host mouse movement (0 = never)", viewers.Count, TuningDefaults.PointerHostHoldMs, TuningDefaults.PointerHandoffMs, TuningDefaults.PointerHostIdleHideMs);
        }
    }
    private void StopPointers()
    {
        if (pumpTimer == null)
        {
            return;
        }
        try
        {
            pumpTimer.Dispose();
        }
        catch
        {
        }
        pumpTimer = null;
        borrowState = null;
        lock (overlayLock)
        {
            try
            {
                pointerOverlay?.Dispose();
            }
            catch
            {
            }
            pointerOverlay = null;
            System.Action<ViewerPointerUpdate> handler = pointerUpdateHandler;
            // Every pointer still on screen is reported hidden before the map is cleared, so the
            // overlay drops it.
            foreach (ViewerPointerUpdate shown in shownPointers.Values)
            {
                try
                {
                    if (handler != null)
                    {
                        System.Action<ViewerPointerUpdate> callback = handler;
                        ViewerPointerUpdate hidden = shown with { Visible = false }; callback(hidden);
                    }
                }
                catch
                {
                }
            }
            shownPointers.Clear();
        }
        // Viewers get an empty roster so they stop drawing pointers.
        this.BroadcastRoster(false);
        inputRules.ClearViewers();
        logger.LogInformation("Shared pointers stopped");
    }
    public void ReportLocalInput()
    {
        // Interlocked makes the 64-bit timestamp write atomic for readers on other threads.
        System.Threading.Interlocked.Exchange(ref lastFeedTime, System.Environment.TickCount64);
    }
    public void ReportHostCursor(int x, int y, bool visible)
    {
        lock (cursorLock)
            hostCursor = new HostCursorReading(x, y, visible, 0);
    }
    private void PumpPointerTick()
    {
        // Timer ticks can overlap. A tick that cannot get the lock is skipped, not queued behind
        // the running one.
        if (!System.Threading.Monitor.TryEnter(overlayLock))
        {
            return;
        }
        try
        {
            // Pointers may have stopped or the service been disposed between ticks. Both
            // references are read once, so a concurrent StopPointers cannot null them mid-tick.
            PointerOverlay overlay = pointerOverlay; PointerCoordinator coordinator = borrowState; if (overlay == null || coordinator == null || disposed) return;
            System.Nullable<HostCursorReading> reported; object gate = cursorLock; bool taken = false;
            try { System.Threading.Monitor.Enter(gate, ref taken); reported = hostCursor; } finally { if (taken) System.Threading.Monitor.Exit(gate); }
            // The reading reported through ReportHostCursor wins. The overlay's own read is used
            // only when none has arrived.
            HostCursorReading reading = reported ?? overlay.ReadCursor();
            long now = System.Environment.TickCount64;
            CaptureRect geometry = screenCapture.PointerGeometry;
            // A zero-size rect would divide by zero in the tolerance below, so the tick is
            // dropped.
            int width = geometry.Width, height = geometry.Height; if (width <= 0 || height <= 0) return;
            this.UpdateCaptureRect(coordinator, geometry, reported.HasValue);
            this.RecordReading(reading.X(), reading.Y());
            System.ValueTuple<double, double> normalized = geometry.Normalize(reading.X(), reading.Y());
            double normX = normalized.Item1, normY = normalized.Item2;
            System.Nullable<PointerCoordinator.NormPoint> warp;
            gate = injectLock; taken = false;
            try { System.Threading.Monitor.Enter(gate, ref taken);
                // The 3-pixel tolerance per axis is expressed in normalized units. On a 1920-wide
                // rect that is 3/1920 ≈ 0.0016. A returned point means the host took the cursor
                // back, and the cursor is moved there.
                warp = coordinator.SubmitSample(normX, normY, 3d / width, 3d / height, now);
                if (warp.HasValue) { var target = warp.GetValueOrDefault(); this.EnqueueInjection(new InputEventDto { EventType = InputEventType.MouseMove, X = target.X, Y = target.Y }); }
            } finally { if (taken) System.Threading.Monitor.Exit(gate); }
            this.ReportCoordinateMismatch(coordinator, geometry);
            if (warp.HasValue) { PointerCoordinator.NormPoint returnedTo = warp.GetValueOrDefault();
                // Borrow take-back messages are logged at most once every 5 s.
                if (now - lastBorrowLogTicks >= 5000L)
                {
                    lastBorrowLogTicks = now;
                    System.Nullable<PointerCoordinator.TakeBack> takeBackValue = coordinator.ActiveTakeBack;
                    if (takeBackValue.HasValue) { PointerCoordinator.TakeBack takeBack = takeBackValue.GetValueOrDefault(); System.Nullable<PointerCoordinator.NormPoint> injectedValue = takeBack.Injected;
                        if (injectedValue.HasValue) { PointerCoordinator.NormPoint injected = injectedValue.GetValueOrDefault();
                            logger.LogInformation("Shared pointers: cursor taken back from a viewer - we put it at ({IX:F3}, {IY:F3}), the OS reports ({RX:F3}, {RY:F3}) = pixel ({PX},{PY}): off by ({DX}, {DY}) px on a {W}x{H} capture rect ({OX},{OY},{W2},{H2}) [{Source}] (tolerance {Tol} px per axis). Returned to the host at ({X:F3}, {Y:F3}).", injected.X, injected.Y, takeBack.Reading.X, takeBack.Reading.Y, reading.X(), reading.Y(), (int)System.Math.Round((takeBack.Reading.X - injected.X) * width), (int)System.Math.Round((takeBack.Reading.Y - injected.Y) * height), width, height, geometry.X, geometry.Y, width, height, geometry.Source, 3d, returnedTo.X, returnedTo.Y);
                        } else logger.LogInformation("Shared pointers: host moved the mouse during a viewer borrow; cursor returned to the host at ({X:F3}, {Y:F3})", returnedTo.X, returnedTo.Y);
                    } else logger.LogInformation("Shared pointers: host moved the mouse during a viewer borrow; cursor returned to the host at ({X:F3}, {Y:F3})", returnedTo.X, returnedTo.Y);
                }
            }
            PointerCoordinator.PointerSnapshot snapshot = coordinator.GetSnapshot(now);
            PointerFrameDto frame = inputRules.BuildFrame(snapshot);
            // The cursor is hidden and no viewer owns it, so the host pointer (entry 0) is sent as
            // invisible.
            if (!reading.IsVisible() && snapshot.OwnerKey == null) frame.Pointers[0].Visible = false;
            // When TryPublish refuses the frame, neither viewers nor the local overlay get it this
            // tick.
            if (!inputRules.TryPublish(frame, now)) return;
            foreach (WebRtcSession session in viewers.Values)
            {
                if (session.IsAnswered)
                {
                    ControlChannel channel = session.ControlChannel;
                    if (channel != null && channel.IsOpen)
                        channel.Post(ControlMessageKind.PointerUpdate, frame);
                }
            }
            this.PublishPointerFrame(frame);
        }
        catch (System.Exception ex)
        {
            logger.LogTrace(ex, "Pointer pump tick failed");
        }
        finally
        {
            System.Threading.Monitor.Exit(overlayLock);
        }
    }
    private void UpdateCaptureRect(PointerCoordinator coordinator, CaptureRect geometry, bool agentReading)
    {
        System.Nullable<System.ValueTuple<CaptureRect, bool>> current = lastGeometry;
        // The geometry and reading source are unchanged, so nothing is reset or logged.
        if (current.HasValue && current.GetValueOrDefault().Item1 == geometry && current.GetValueOrDefault().Item2 == agentReading)
        {
            return;
        }
        System.Nullable<System.ValueTuple<CaptureRect, bool>> previous = lastGeometry;
        System.Nullable<System.ValueTuple<CaptureRect, bool>> next = new System.ValueTuple<CaptureRect, bool>(geometry, agentReading);
        // The first geometry never counts as a change. A change of reading source alone is logged
        // but does not reset the coordinator.
        bool rectChanged = previous.HasValue && (previous.GetValueOrDefault().Item1.X != geometry.X || previous.GetValueOrDefault().Item1.Y != geometry.Y || previous.GetValueOrDefault().Item1.Width != geometry.Width || previous.GetValueOrDefault().Item1.Height != geometry.Height);
        lastGeometry = next;
        if (rectChanged)
        {
            // Normalized history from the old rect no longer matches, so the coordinator state is
            // dropped and the mismatch warning may fire again.
            coordinator.Reset();
            geometryMismatchReported = false;
        }
        logger.LogInformation("Pointer geometry: capture rect ({X},{Y},{W},{H}) on {Device} [{Source}], cursor space {Space}", geometry.X, geometry.Y, geometry.Width, geometry.Height, (geometry.DeviceName.Length == 0) ? "the primary" : geometry.DeviceName, geometry.Source, agentReading ? "virtual-desktop physical pixels read by the session agent (GetCursorInfo)" : "virtual-desktop pixels read by this process (no agent reading)");
    }
    private void ReportCoordinateMismatch(PointerCoordinator coordinator, CaptureRect geometry)
    {
        // Warns once per pointer session. The flag is cleared on start and when the capture rect
        // changes.
        if (geometryMismatchReported || !(coordinator.ActiveMismatch is PointerCoordinator.Mismatch mismatch)) return;
        geometryMismatchReported = true;
        logger.LogWarning("Shared pointers: pointer coordinate mismatch: {N} consecutive take-backs showed the same gap - we put the cursor at pixel ({IX},{IY}), the OS reports ({RX},{RY}) on capture rect ({OX},{OY},{W},{H}) [{Source}]. That is a geometry error, not the host's hand: readings taken while a viewer has the cursor are no longer treated as host movement for this session, and viewer clicks are not blocked.", mismatch.TakeBacks, geometry.X + (int)System.Math.Round(mismatch.Injected.X * geometry.Width), geometry.Y + (int)System.Math.Round(mismatch.Injected.Y * geometry.Height), geometry.X + (int)System.Math.Round(mismatch.Reading.X * geometry.Width), geometry.Y + (int)System.Math.Round(mismatch.Reading.Y * geometry.Height), geometry.X, geometry.Y, geometry.Width, geometry.Height, geometry.Source);
    }
    private void RecordReading(int x, int y)
    {
        if (diagonalWarned)
        {
            return;
        }
        System.Nullable<System.ValueTuple<int, int>> previous = lastReading;
        // Repeated identical readings are ignored, so a still cursor does not fill the window.
        if (previous.HasValue && previous.GetValueOrDefault().Item1 == x && previous.GetValueOrDefault().Item2 == y)
        {
            return;
        }
        lastReading = new System.ValueTuple<int, int>(x, y);
        // A ring of the last 12 distinct readings, noting whether each sits within 1 px of x == y
        // and its x value.
        this.diagonalHits[readingIndex] = System.Math.Abs(x - y) <= 1;
        this.pacedSlots[readingIndex] = x;
        readingIndex = (readingIndex + 1) % 12;
        if (readingCount < 12)
        {
            readingCount++;
        }
        if (readingCount < 12)
        {
            return;
        }
        int onDiagonal = 0, minX = 0x7fffffff, maxX = -0x80000000;
        for (int index = 0; index < 12; index++)
        {
            if (this.diagonalHits[index])
            {
                onDiagonal++;
                minX = System.Math.Min(minX, this.pacedSlots[index]);
                maxX = System.Math.Max(maxX, this.pacedSlots[index]);
            }
        }
        // Needs at least 10 of 12 readings on the diagonal spread over more than 20 px of x, so a
        // cursor resting near (100,100) does not trigger it. After it fires, readings are no
        // longer recorded.
        if (onDiagonal < 10 || maxX - minX <= 20)
        {
            return;
        }
        diagonalWarned = true;
        logger.LogWarning("Shared pointers: cursor readings sit on the x==y diagonal - something on this machine may be moving the cursor ({On} of the last {N} readings had |x-y| <= 1 px, x from {MinX} to {MaxX}). Our injections do not produce this; look for another remote-control tool, a test harness or a driver positioning the pointer.", onDiagonal, 12, minX, maxX);
    }
    private void EnqueueInjection(InputEventDto input)
    {
        // The injection loop is started exactly once, by the first caller to swap the flag from 0
        // to 1.
        if (System.Threading.Interlocked.Exchange(ref injectionLoopStarted, 1) == 0)
        {
            System.Threading.Tasks.Task.Run(new System.Func<System.Threading.Tasks.Task>(RunInjectionLoop));
        }
        // TryWrite fails only once the queue is closed. The event is then dropped with a debug
        // note.
        if (!injectionQueue.Writer.TryWrite(input))
        {
            debugLogger.LogDebug("Injection queue closed; dropped {Type}", input.EventType);
        }
    }

    private void PublishPointerFrame(PointerFrameDto frame)
    {
        System.Action<ViewerPointerUpdate> handler = pointerUpdateHandler;
        string device = screenCapture.CurrentMonitorDevice;
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (PointerPositionDto pointer in frame.Pointers)
        {
            bool isHost = pointer.Id == "host";
            string label;
            int colorIndex;
            if (isHost)
            {
                label = "You";
                colorIndex = 0;
            }
            else
            {
                System.Nullable<System.ValueTuple<string, int>> known = inputRules.FindViewer(pointer.Id);
                if (!known.HasValue)
                {
                    // A viewer unknown to the input rules is not drawn.
                    continue;
                }
                label = known.GetValueOrDefault().Item1;
                colorIndex = known.GetValueOrDefault().Item2;
            }
            ViewerPointerUpdate update = new ViewerPointerUpdate(pointer.Id, pointer.X, pointer.Y, pointer.Visible && (!isHost || pointer.State == PointerState.Active), device) { Label = label, ColorIndex = colorIndex, IsHost = isHost, State = pointer.State };
            seen.Add(pointer.Id);
            ViewerPointerUpdate shown;
            // The overlay handler is called only when a pointer's update differs from what was
            // last shown.
            if (!shownPointers.TryGetValue(pointer.Id, out shown) || !(shown == update))
            {
                shownPointers[pointer.Id] = update;
                try
                {
                    handler?.Invoke(update);
                }
                catch (System.Exception ex)
                {
                    logger.LogTrace(ex, "Pointer overlay update failed");
                }
            }
        }
        // `seen` holds only ids that were also stored in `shownPointers`. Equal counts therefore
        // mean no stale entries remain.
        if (shownPointers.Count == seen.Count)
        {
            return;
        }
        {
            // Keys are copied to a list first because entries are removed inside the loop.
            foreach (string staleId in global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(shownPointers.Keys, (string k) => !seen.Contains(k))))
            {
                ViewerPointerUpdate removed = shownPointers[staleId];
                shownPointers.Remove(staleId);
                try
                {
                    if (handler != null)
                    {
                        ViewerPointerUpdate hidden = removed with { Visible = false }; handler(hidden);
                    }
                }
                catch
                {
                }
            }
        }
    }
    private void SendRoster(string viewerId, WebRtcSession session, bool active)
    {
        var channel = session.ControlChannel;
        if (!session.IsAnswered || channel == null || !channel.IsOpen)
        {
            return;
        }
        try
        {
            channel.Post(ControlMessageKind.PointerRoster, active ? inputRules.BuildRoster(viewerId) : PointerRegistry.CreateEmptyRoster(viewerId));
        }
        catch (System.Exception ex)
        {
            logger.LogTrace(ex, "Sending pointer roster to {ViewerId} failed", viewerId);
        }
    }
    private void BroadcastRoster(bool active)
    {
        foreach (var (viewerId, session) in viewers)
        {
            this.SendRoster(viewerId, session, active);
        }
        inputRules.ResetFrame();
    }
    private void AddViewer(string viewerId, WebRtcSession session)
    {
        // Syncing first may start pointers. A null `borrowState` afterwards means shared pointers
        // are off, and no roster is sent.
        SyncPointerState();
        if (borrowState == null) return;
        // When UpsertViewer returns true, the roster is rebroadcast to everyone. Otherwise only
        // the new viewer needs it.
        if (inputRules.UpsertViewer(viewerId, session.RemoteAddress, session.ErrorMessage)) this.BroadcastRoster(true);
        else this.SendRoster(viewerId, session, true);
    }
    private void RemoveViewer(string viewerId)
    {
        PointerCoordinator coordinator = borrowState;
        if (coordinator != null)
        {
            PointerCoordinator.ViewerCounters counters = coordinator.ReleaseViewer(viewerId);
            if (counters.Borrows > 0 || counters.BlockedInputs > 0)
            {
                debugLogger.LogInformation("Viewer {ViewerId} shared-pointer summary: borrowed the cursor {Borrows} time(s), {Taken} taken back by the host, {Blocked} click(s)/scroll(s) blocked while the host was using the mouse", viewerId, counters.Borrows, counters.TakenBack, counters.BlockedInputs);
            }
        }
        // The roster is rebroadcast only if a viewer was removed and pointers are still running.
        if (inputRules.RemoveViewer(viewerId) && borrowState != null)
        {
            this.BroadcastRoster(true);
        }
    }
    private void ApplyInput(PointerCoordinator coordinator, InputEventDto input, string viewerId, WebRtcSession session, bool canControl)
    {
        if (input.EventType == InputEventType.MouseMove)
        {
            // For moves, the viewer's normalized X/Y are kept in these session fields.
            // ViewerPointerPosition reads them back as the viewer's last pointer position.
            session.BitrateEstimate = input.X; session.FrameRate = input.Y; session.IsKeyFrameRequested = true;
        }
        lock (injectLock)
        {
            PointerCoordinator.InputPlan plan = coordinator.ProcessInput(viewerId, input.EventType, input.X, input.Y, canControl, System.Environment.TickCount64);
            switch (plan.Kind)
            {
                case PointerCoordinator.InputPlanKind.Block:
                    // A Block plan only holds back the warp: the input itself is injected as sent.
                    this.EnqueueInjection(input);
                    return;
                case PointerCoordinator.InputPlanKind.Warp:
                    System.Nullable<PointerCoordinator.NormPoint> warpTo = plan.WarpTo;
                    if (warpTo.HasValue)
                    {
                        PointerCoordinator.NormPoint target = warpTo.GetValueOrDefault();
                        this.EnqueueInjection(new InputEventDto
                        {
                            EventType = InputEventType.MouseMove,
                            X = target.X,
                            Y = target.Y
                        });
                        // The cursor is first moved to the coordinator's target, then the viewer's
                        // own event is injected.
                        this.EnqueueInjection(input);
                    }
                    return;
            }
            // Ignored input is dropped, so nothing is injected.
        }
    }
    private TaskKind ViewerPointerPosition(WebRtcSession session)
    {
        CaptureRect geometry = screenCapture.PointerGeometry;
        if (geometry.Width <= 0 || geometry.Height <= 0)
        {
            return PointerPositionFactory.Unknown();
        }
        // Viewer coordinates are clamped to 0..1 and then floored to pixels. The Min keeps 1.0
        // inside the rect: on a 1920-wide rect, 1.0 gives 1920, which becomes 1919.
        return PointerPositionFactory.At(geometry.X + System.Math.Min(geometry.Width - 1, (int)System.Math.Floor(System.Math.Clamp(session.BitrateEstimate, 0d, 1d) * geometry.Width)), geometry.Y + System.Math.Min(geometry.Height - 1, (int)System.Math.Floor(System.Math.Clamp(session.FrameRate, 0d, 1d) * geometry.Height)));
    }
    private void ResendRepairs(WebRtcSession session, string viewerId, PacketNackDto nack)
    {
        if (nack.Count <= 0)
        {
            return;
        }
        SIPSorcery.Net.RTCPeerConnection peer = session.PeerConnection;
        // Repairs are sent only on a connected peer.
        if (peer == null || peer.connectionState != SIPSorcery.Net.RTCPeerConnectionState.connected)
        {
            return;
        }
        bool[] onVideo = null;
        int sentOnVideo = this.ResendFromCache(session, nack, out onVideo);
        // The video path covered every packet this request may serve (the smaller of the asked
        // count and the band limit), so the control channel is skipped.
        if (onVideo != null && sentOnVideo >= System.Math.Min(nack.Count, CaptureSizing.GetBandCount(TuningDefaults.MaxRepairPackets())))
        {
            this.diagnostics.Note($"repair for {viewerId}: asked for {nack.Count} from seq {nack.FromSequence}, " + $"sent 0 in 0 messages ({(nack.AcceptBatch ? "batched" : "single")}), {sentOnVideo} on video (3.8.0 B174)");
            return;
        }
        ControlChannel channel = session.ControlChannel;
        if (channel == null || !channel.IsOpen)
        {
            this.diagnostics.Note($"repair for {viewerId}: asked for {nack.Count} from seq {nack.FromSequence}, " + "control channel not open — none sent" + ((sentOnVideo > 0) ? $" on it, {sentOnVideo} on video (3.8.0 B174)" : ""));
            return;
        }
        // Item1 of SendQueue is the number of bytes already queued.
        long queuedBytes = channel.SendQueue.Item1;
        if (CaptureSizing.IsLargeFrame(queuedBytes))
        {
            // Repairs queued behind a large backlog would arrive too late to help, so none are
            // sent.
            this.diagnostics.Note($"repair for {viewerId}: asked for {nack.Count} from seq {nack.FromSequence}, " + $"none sent - {queuedBytes / 1024L} KB already waiting in the control channel's send queue, " + $"so they would land after the {150} ms window" + ((sentOnVideo > 0) ? $"; {sentOnVideo} on video (3.8.0 B174)" : ""));
            return;
        }
        int limit = System.Math.Min(nack.Count, CaptureSizing.GetBandCount(TuningDefaults.MaxRepairPackets()));
        long now = System.Environment.TickCount64;
        int served = 0, agedOut = 0, messages = 0;
        bool batched = nack.AcceptBatch;
        var batch = batched ? new System.Collections.Generic.List<PacketRepairDto>(16) : null;
        for (int index = 0; index < limit; index++)
        {
            if (onVideo != null && onVideo[index])
            {
                continue;
            }
            // Sequence numbers wrap at 16 bits. For example, FromSequence 65534 plus index 3 gives
            // 1.
            ushort sequence = unchecked((ushort)(nack.FromSequence + index));
            byte[] payload;
            uint timestamp;
            int marker;
            if (!session.GetQualityMonitor().TryGetPacket(sequence, now, out payload, out timestamp, out marker))
            {
                agedOut++;
                continue;
            }
            PacketRepairDto repair = new PacketRepairDto
            {
                Sequence = (int)sequence,
                Timestamp = timestamp,
                Marker = marker,
                Payload = System.Convert.ToBase64String(payload)
            };
            if (batch != null)
            {
                batch.Add(repair);
                if (batch.Count >= 16)
                {
                    // A failed batch stops the loop. Packets already counted as served stay
                    // counted.
                    if (!SendRepairBatch(channel, batch, viewerId, ref messages, ref served)) break;
                }
            }
            else
            {
                try
                {
                    channel.Post(ControlMessageKind.PacketRepair, repair);
                    served++;
                    messages++;
                }
                catch (System.Exception ex)
                {
                    logger.LogTrace(ex, "Repair send failed for viewer {ViewerId}", viewerId);
                    break;
                }
            }
        }
        // Sends the final partial batch of fewer than 16 repairs.
        if (batch != null && batch.Count > 0)
        {
            SendRepairBatch(channel, batch, viewerId, ref messages, ref served);
        }
        if (agedOut > 0)
        {
            // Some requested packets had aged out of the cache, so the session's FirstSeenTicks is
            // reset to now.
            System.Threading.Interlocked.Exchange(ref session.FirstSeenTicks, now);
        }
        this.diagnostics.Note($"repair for {viewerId}: asked for {nack.Count} from seq {nack.FromSequence}, " + $"sent {served} in {messages} messages ({(batched ? "batched" : "single")})" + ((sentOnVideo > 0) ? $", {sentOnVideo} on video (3.8.0 B174)" : "") + ((agedOut > 0) ? $", {agedOut} aged out of the {1500} ms cache" : ""));
        if (served < limit)
        {
            logger.LogDebug("Viewer {ViewerId} asked for {Asked} packets from seq {Seq}; {Served} were still cached (the rest had aged out — that path's round trip exceeds the {Retention} ms cache)", viewerId, nack.Count, nack.FromSequence, served, 1500);
        }
    }
    private int ResendFromCache(WebRtcSession session, PacketNackDto nack, out bool[] onVideo)
    {
        onVideo = null;
        PacedSendQueue queue = System.Threading.Volatile.Read(ref session.StreamState);
        int epoch;
        if (queue == null || !SequenceMath.AllOf(TuningDefaults.RepairOnVideo, TuningDefaults.VideoRepairSupported(), nack.AcceptVideoRepair))
        {
            return 0;
        }
        int limit = global::System.Math.Min(nack.Count, CaptureSizing.GetBandCount(TuningDefaults.MaxRepairPackets()));
        epoch = queue.Epoch;
        long now = global::System.Environment.TickCount64;
        // Index i stands for FromSequence + i. ResendRepairs reads the same array to skip packets
        // already sent on video.
        bool[] marked = new bool[limit];
        global::System.Collections.Generic.List<PacedSendQueue.RepairPacket> packets = new global::System.Collections.Generic.List<PacedSendQueue.RepairPacket>();
        int accepted;
        for (int index = 0; index < limit; index++)
        {
            // Wraps at 16 bits the same way as in ResendRepairs, so indexes line up with the
            // `marked` array.
            ushort sequence = unchecked((ushort)(nack.FromSequence + index));
            // Only packets within 48 of the queue epoch are offered on video. The rest are left
            // unmarked and go through the control channel.
            if (!SequenceMath.IsInWindow(epoch, sequence, 48))
            {
                continue;
            }
            byte[] payload;
            uint timestamp;
            int marker;
            if (!session.GetQualityMonitor().TryGetPacket(sequence, now, out payload, out timestamp, out marker))
            {
                continue;
            }
            packets.Add(new PacedSendQueue.RepairPacket(sequence, payload, timestamp, marker));
            marked[index] = true;
        }
        // Set before the empty check, so the caller sees a non-null array even when nothing was
        // sent on video.
        onVideo = marked;
        if (packets.Count == 0)
        {
            return 0;
        }
        accepted = queue.EnqueueRepairs(packets);
        // Walks back from the last index and clears as many marks as the queue rejected, so the
        // number still marked equals `accepted`. Only the cleared indexes fall through to the
        // control channel in ResendRepairs.
        for (int index = limit - 1, rejected = packets.Count - accepted; index >= 0 && rejected > 0; index--)
        {
            if (marked[index])
            {
                marked[index] = false;
                rejected--;
            }
        }
        if (accepted > 0)
            repairLedger.Schedule(queue);
        return accepted;
    }
    private bool SendRtpPacket(PacedSendQueue queue, PacedSendQueue.RepairPacket packet)
    {
        WebRtcSession session = queue.Source;
        SIPSorcery.Net.RTCPeerConnection peer = session?.PeerConnection;
        if (session == null || peer == null || peer.connectionState != SIPSorcery.Net.RTCPeerConnectionState.connected)
        {
            return false;
        }
        // Checked again at send time with a wider window of 60, since the epoch may have moved
        // after queuing.
        if (!SequenceMath.IsInWindow(queue.Epoch, packet.Seq, 60))
        {
            return false;
        }
        long started = global::System.Diagnostics.Stopwatch.GetTimestamp();
        ((SIPSorcery.Net.RTPSession)peer).SendRtpRaw(SIPSorcery.Net.SDPMediaTypesEnum.video, packet.Payload, packet.Timestamp, packet.MarkerBit, 96, packet.Seq);
        this.diagnostics.RecordRepairSend(session.GetSessionKey(), global::System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        return true;
    }
    private bool SendRepairBatch(ControlChannel channel, global::System.Collections.Generic.List<PacketRepairDto> batch, string viewerId, ref int messages, ref int served)
    {
        try
        {
            // The list is copied because `batch` is cleared and reused right after posting.
            channel.Post(ControlMessageKind.PacketRepairBatch, new PacketRepairBatchDto { Packets = new global::System.Collections.Generic.List<PacketRepairDto>(batch) });
            messages++;
            served += batch.Count;
            batch.Clear();
            return true;
        }
        catch (System.Exception ex)
        {
            logger.LogTrace(ex, "Repair batch send failed for viewer {ViewerId}", viewerId);
            // Cleared on failure too, so the final flush does not resend the failed packets.
            batch.Clear();
            return false;
        }
    }
    private bool AnyViewerHasControl(WebRtcSession[] sessions)
    {
        // With shared pointers off, no viewer counts as having control.
        if (borrowState == null)
        {
            return false;
        }
        foreach (WebRtcSession session in sessions)
        {
            if (session.IsAnswered)
            {
                return true;
            }
        }
        return false;
    }
    private void BroadcastDegradationTier(ProbeMode tier)
    {
        DegradationTierDto message = new DegradationTierDto
        {
            Tier = (int)tier,
            Description = DegradationTierText.Describe(tier)
        };
        foreach (WebRtcSession session in viewers.Values)
        {
            ControlChannel channel = session.ControlChannel;
            if (channel != null && channel.IsOpen)
            {
                channel.Post(ControlMessageKind.Degradation, message);
            }
        }
    }
    private bool RefreshBatteryState()
    {
        long now = System.Environment.TickCount64;
        // The battery status is read at most every 10 s. In between, the cached value is returned.
        if (now - lastBatteryCheckTicks < 10000L)
        {
            return onBattery;
        }
        lastBatteryCheckTicks = now;
        bool wasOnBattery = onBattery;
        bool saverWasOn = batterySaverOn;
        System.ValueTuple<bool, bool> status = BatteryStatusReader.Read();
        onBattery = status.Item1;
        batterySaverOn = status.Item2;
        if (batterySaverOn != saverWasOn)
        {
            logger.LogInformation(batterySaverOn ? "Windows battery saver is ON on this host — the machine may run slower; the viewer is told (B78)" : "Windows battery saver is off on this host (B78)");
            diagnostics.Note(batterySaverOn ? "host battery saver on (B78)" : "host battery saver off (B78)");
        }
        bool battery = onBattery;
        // Being on battery with no cap applied yet also counts, so the first check already on
        // battery logs its state.
        if (battery != wasOnBattery || battery && !batteryCapApplied)
        {
            batteryCapApplied = battery;
            if (battery && !FrameRatePolicy.CapsOnBattery(true, settingsService.Current.ReduceFrameRateOnBattery))
            {
                logger.LogInformation("Host is on battery — frame rate NOT capped; it runs as on AC power (3.5.42)");
                diagnostics.Note("host on battery — fps not capped (3.5.42)");
            }
            else if (battery)
            {
                logger.LogInformation("Host is on battery — frame rate capped at {Fps} fps to avoid thermal throttling (Settings: reduce frame rate on battery)", TuningDefaults.BatteryFpsCap);
                diagnostics.Note($"host on battery — fps capped at {TuningDefaults.BatteryFpsCap}");
            }
            else if (!battery && wasOnBattery && FrameRatePolicy.CapsOnBattery(true, settingsService.Current.ReduceFrameRateOnBattery))
            {
                logger.LogInformation("Host is back on AC power — battery frame-rate cap lifted");
                diagnostics.Note("host on AC — battery fps cap lifted");
            }
            else if (!battery && wasOnBattery)
            {
                logger.LogInformation("Host is back on AC power");
                diagnostics.Note("host on AC");
            }
        }
        return battery;
    }
}
