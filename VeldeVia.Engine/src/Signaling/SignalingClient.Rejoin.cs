/*
 * Recovers the signaling session after the hub connection changes, drops or nears its token's
 * expiry, either by re-joining as host or by resuming or rebuilding a viewer slot. A
 * network-change probe and a pre-expiry timer both feed ReconnectWithReasonAsync, which either
 * folds into a reconnect already running or runs HandleRejoinAsync and then ReconnectAfterAsync.
 * ResumeSessionAsync picks the host path (RejoinWithTokenAsync) or the viewer path
 * (SendNotificationAsync) from directWebSocketFirst. The reconnectPending flag links the two
 * halves: setting it to 1 before a reconnect makes the next resume skip the peer probe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AgentPipeClient;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace Signaling;

internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
{
    /// <summary>
    /// Asks the server to allow new connections to the current session again.
    /// Returns whether a block was actually lifted.
    /// </summary>
    public async Task<bool> LiftJoinGuardAsync()
    {
        // The field is read once into a local so the log lines and the hub call all name the same
        // session. With no session there is nothing to unblock, so the method returns false.
        var currentSession = sessionId;
        if (currentSession == null)
        {
            return false;
        }

        try
        {
            bool lifted = await hubConnection.InvokeAsync<bool>("LiftJoinGuard", currentSession);
            logger.LogWarning("{Outcome} on session {SessionId}",
                lifted ? "New connections allowed again" : "The server had no block to lift", currentSession);
            return lifted;
        }
        catch (HubException ex)
        {
            logger.LogWarning("This server does not support lifting the join guard ({Reason})", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to lift the join guard on session {SessionId}", currentSession);
            return false;
        }
    }

    private async Task ProbeAfterNetworkChangeAsync()
    {
        // Once stopping has begun, a network change must not start any new recovery.
        if (stopSource.IsCancellationRequested)
        {
            return;
        }

        // When not connected, the method first tries to recover an abandoned connection. Otherwise
        // it leaves the change to the reconnect that is already under way and starts no second
        // one.
        if (hubConnection.State != HubConnectionState.Connected)
        {
            if (TryRecoverAbandoned("a network change"))
            {
                return;
            }
            logger.LogInformation("Network changed while connection is {State} — the reconnect in flight covers it", hubConnection.State);
            return;
        }

        logger.LogInformation("Network change detected — probing signaling connection liveness");
        LogAdapterSnapshot();
        long startedTicks = Environment.TickCount64;
        // PrepareJoinAsync returns null when the connection answered, or a failure reason. The
        // elapsed time, for example 2400 ticks minus 2100 ticks giving 300 ms, goes into the
        // recorded step.
        string? failure = await PrepareJoinAsync();
        if (failure == null)
        {
            connectionState.RecordStep($"signaling survived the network change (probe {Environment.TickCount64 - startedTicks} ms)");
            if (directWebSocketFirst)
            {
                connectionState.Complete("signaling alive");
            }
            routeChangedHandlers?.Invoke();
            TryNotifyNetworkChanged("signaling survived the network change");
            return;
        }

        logger.LogWarning("Signaling connection is dead after the network change ({Reason}) — recycling now instead of waiting out the server timeout", failure);
        // The recovery is started in the state before reconnecting, so its steps are recorded
        // under this cause instead of waiting out the server's own timeout.
        connectionState.Begin("the network change killed the signaling connection");
        await ReconnectWithReasonAsync("after a network change", true);
    }

    private async Task RecycleBeforeTokenExpiryAsync()
    {
        if (hubConnection.State != HubConnectionState.Connected)
        {
            return;
        }

        // lastActivityTicks is read here as the token's expiry in DateTime ticks, and 0 means none
        // is known. An expiry no later than recoveryStartTicks has already been recycled for,
        // which stops repeat recycles for the same token.
        long expiryTicks = Interlocked.Read(ref lastActivityTicks);
        if (expiryTicks == 0L || expiryTicks <= Interlocked.Read(ref recoveryStartTicks))
        {
            return;
        }

        var expiresUtc = new DateTime(expiryTicks, DateTimeKind.Utc);
        bool viewerConnected = ApprovalCheck?.Invoke() ?? false;
        if (!IsDueForRecycle(DateTime.UtcNow, expiresUtc, viewerConnected))
        {
            return;
        }

        // Only the caller that moves recycleScheduled from 0 to 1 goes on, so overlapping timer
        // calls cannot start two recycles.
        if (Interlocked.CompareExchange(ref recycleScheduled, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // The expiry is recorded first, so any check made during or after this recycle sees
            // the same expiry as already handled.
            Interlocked.Exchange(ref recoveryStartTicks, expiryTicks);
            logger.LogInformation(
                "Recycling the signaling connection ahead of its token's expiry at {ExpiresUtc:O} ({Why}). The server cuts a connection shortly after its token expires, and a cut connection does not reconnect by itself.",
                expiresUtc,
                viewerConnected
                    ? "a viewer is connected, but being cut would interrupt them for longer"
                    : "nobody is being served, so this interrupts no one");
            await ReconnectWithReasonAsync("ahead of its token's expiry", true);
        }
        finally
        {
            // The flag is cleared even if the reconnect throws, so later expiries can still be
            // recycled.
            Interlocked.Exchange(ref recycleScheduled, 0);
        }
    }

    private async Task ReconnectWithReasonAsync(string cause, bool fromNetworkChange)
    {
        // While a reconnect is running, this request only sets the pending flag (when the cause is
        // not a network change) and touches the gate with the current tick count.
        if (reconnectGate.IsRunning())
        {
            if (!fromNetworkChange)
            {
                Interlocked.Exchange(ref reconnectPending, 1);
            }
            reconnectGate.Touch(Environment.TickCount64);
            logger.LogInformation("Recycle {Cause} folded into the reconnect already running", cause);
            return;
        }

        await HandleRejoinAsync(cause);
        // Setting reconnectPending to 1 means the next ResumeSessionAsync reads it as non-zero and
        // passes probePeer = false.
        if (!fromNetworkChange)
        {
            Interlocked.Exchange(ref reconnectPending, 1);
        }
        await ReconnectAfterAsync("the signaling connection was recycled " + cause);
    }

    private async Task RejoinWithTokenAsync(string sessionId, string cause)
    {
        logger.LogInformation("Re-joining session {SessionId} after {Cause} as Host", sessionId, cause);
        // The join completion is created before joining so a refusal that arrives during the join
        // is not missed. isDisposed is cleared so that only a refusal from this attempt counts.
        var rejoinTask = CreateJoinCompletion();
        isDisposed = false;
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token);
        // The join is cancelled either on shutdown or after ReconnectTimeout. The catch filters
        // below handle only the timeout case, so a cancellation caused by shutdown propagates.
        linkedCancellation.CancelAfter(Timeouts.ReconnectTimeout);

        try
        {
            await JoinSessionInternalAsync(sessionId, peerId, roomCode, linkedCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stopSource.IsCancellationRequested)
        {
            RecycleAfterUnansweredRejoin(sessionId, cause);
            return;
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            logger.LogError(ex, "Failed to re-join session {SessionId} after {Cause}", sessionId, cause);
            return;
        }

        // The second task never completes, so the race is decided by rejoinTask or by the 1500 ms
        // timeout. A false result, or isDisposed set during the wait, is treated as a refusal.
        bool settled = await TaskRace.WaitForEitherOrTimeout(rejoinTask, new TaskCompletionSource().Task, 1500, stopSource.Token).ConfigureAwait(false);
        if (!settled || isDisposed)
        {
            logger.LogWarning("Re-join of session {SessionId} after {Cause} was refused - not reporting it as re-joined; the takeover retry owns it now", sessionId, cause);
            connectionState.RecordStep("host re-join refused");
            return;
        }

        logger.LogInformation("Successfully re-joined session {SessionId} after {Cause} (no refusal within {Settle} ms)", sessionId, cause, 1500);
        // The handler, the state completion and the network notice run only after viewer resume is
        // enabled and the path is set to host-rejoin.
        await EnableViewerResumeAsync().ConfigureAwait(false);
        connectionState.RecordStep("host re-joined");
        connectionState.SetPath("host-rejoin");
        hostDisconnectedHandler?.Invoke(cause);
        connectionState.Complete("signaling back");
        TryNotifyNetworkChanged("the host re-joined");
    }

    private async Task SendNotificationAsync(string sessionId, string cause, bool probePeer)
    {
        string? previousToken = hostConnectionId;
        // The old token is cleared at once, so it becomes current again only if the server hands
        // back a new one.
        hostConnectionId = null;
        long lossTicks = Interlocked.Read(ref lastNetworkLossTicks);
        // For example, a loss at tick 100000 read at tick 130000 gives 30000 ms, which is under
        // 60000, so the network counts as changed.
        bool networkChanged = lossTicks != 0L && Environment.TickCount64 - lossTicks < 60000L;

        // isResuming becomes true once the server has rejected the resume call, so later
        // reconnects go straight to a full re-join.
        if (previousToken != null && !isResuming)
        {
            // If the peer is not kept, the call still runs and hands the old slot back before the
            // full re-join below.
            bool peerKept = probePeer && (ResumablePeerProbe?.Invoke() ?? false);
            try
            {
                var result = await hubConnection.InvokeAsync<ViewerResumeResultDto>(
                    "ResumeViewerSession", sessionId, peerId, ViewerDisplayName, AppVersion.Current, previousToken, peerKept,
                    stopSource.Token).ConfigureAwait(false);
                if (peerKept && result.Accepted)
                {
                    hostConnectionId = result.ResumeToken;
                    logger.LogInformation("Viewer session {SessionId} resumed after {Cause}: the host kept the peer{Network}",
                        sessionId, cause, networkChanged ? " (the network changed, so the peer's path is re-checked)" : "");
                    connectionState.RecordStep("viewer slot resumed, host kept the peer");
                    viewerResumedHandlers?.Invoke(new SignalingResumeInfo(cause, networkChanged));
                    return;
                }

                logger.LogInformation(
                    peerKept
                        ? "Viewer resume of session {SessionId} was not accepted ({Outcome}) - re-joining from scratch"
                        : "Handed this viewer's previous slot in session {SessionId} back ({Outcome}) - re-joining from scratch",
                    sessionId, result.Outcome);
                connectionState.RecordStep(peerKept ? "resume not accepted: " + result.Outcome : "previous slot released");
                // When the peer was kept but the outcome does not allow falling back, the method
                // stops here and sends no fresh join.
                if (peerKept && !ViewerResumeOutcomes.ShouldFallBackToJoin(result.Outcome))
                {
                    return;
                }
            }
            catch (HubException ex)
            {
                isResuming = true;
                logger.LogInformation("This server cannot resume a viewer session ({Reason}) - re-joining from scratch, as before 3.5.11", ex.Message);
            }
            catch (Exception ex) when (!stopSource.IsCancellationRequested)
            {
                logger.LogWarning("Viewer resume of session {SessionId} failed to send ({Reason}) - re-joining from scratch", sessionId, ex.Message);
            }
        }

        logger.LogInformation("Re-joining session {SessionId} after {Cause} as Viewer", sessionId, cause);
        connectionState.SetPath("rebuild");
        connectionState.RecordStep("viewer re-join, peer rebuilt");

        try
        {
            // Listeners are told the host link dropped before the join is sent, because the peer
            // is rebuilt from scratch on this path.
            hostDisconnectedHandler?.Invoke(cause);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token);
            cancellation.CancelAfter(Timeouts.ReconnectTimeout);
            await JoinSessionInternalAsync(sessionId, peerId, roomCode, cancellation.Token).ConfigureAwait(false);
            logger.LogInformation("Re-join of session {SessionId} sent after {Cause}; waiting for Session ready", sessionId, cause);
        }
        catch (OperationCanceledException) when (!stopSource.IsCancellationRequested)
        {
            RecycleAfterUnansweredRejoin(sessionId, cause);
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            logger.LogError(ex, "Failed to re-join session {SessionId} after {Cause}", sessionId, cause);
        }
    }

    private async Task ResumeSessionAsync(string cause)
    {
        var currentSession = sessionId;
        if (currentSession == null)
        {
            connectionState.Complete("signaling back (not in a session)");
            return;
        }

        // Swapping reconnectPending back to 0 consumes the flag. The peer is probed only when no
        // recycle had marked a reconnect as pending.
        isStopped = true;
        bool probePeer = Interlocked.Exchange(ref reconnectPending, 0) == 0;
        if (directWebSocketFirst)
        {
            await RejoinWithTokenAsync(currentSession, cause).ConfigureAwait(false);
        }
        else
        {
            await SendNotificationAsync(currentSession, cause, probePeer).ConfigureAwait(false);
        }
    }
}
