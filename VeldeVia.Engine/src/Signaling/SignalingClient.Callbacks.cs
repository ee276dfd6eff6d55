/*
 * Handles the callbacks the signaling hub raises on this client and the recovery after a refused
 * host join. Viewer events that carry a connection id resolve it through joinTracker (or rebind it
 * on a resume), log it and forward it to whichever handler delegate is set; a null handler drops
 * the event. A refused join sets the shared isDisposed flag. RetryHostJoinAsync clears that flag
 * before each re-send and checks it three seconds later to tell acceptance from another refusal.
 * Join rejections are split into terminal (update required), retried (viewer re-join while
 * stopped) and reported cases.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using IceCandidates;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Sessions;
using VeldeVia.Shared.Models;

namespace Signaling;

/// <summary>
/// SignalR client for communicating with the signaling server.
/// </summary>
internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
{
    internal static readonly TimeSpan SessionTtl = TimeSpan.FromMinutes(60);
    internal static readonly TimeSpan ResumeTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Wait between host-join retries once the first twelve quick attempts have gone by.
    /// </summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Forwards a measured duration in milliseconds; nothing happens when no duration handler is
    /// set.
    /// </summary>
    private void ReportDuration(long ms) => durationHandler?.Invoke(ms);

    private void HandleHostJoinRefused(string reason)
    {
        // Remembered, so that whichever failure surfaces first (the refusal, the teardown it makes
        // WebRTC report, or the connection check) asks a connection that is waiting for the host
        // rather than one that has given up.
        isDisposed = true;

        // Without directWebSocketFirst or a session id there is nothing to retry, so the flag
        // stays set and the method returns.
        if (!directWebSocketFirst || sessionId == null)
        {
            return;
        }

        // A refused re-join says no quietly and keeps hosting. A reason the server marks
        // UpdateRequired is the exception: retrying it would never succeed, so it stops and
        // tells why.
        if (JoinRejectionReasons.IsUpdateRequired(reason))
        {
            logger.LogError(
                "Host join of session {SessionId} refused because this build is below the server's minimum supported version: {Reason}",
                sessionId, reason);
            return;
        }

        // In a per-user deployment the refusing client may be another user's session that holds
        // the machine's display. If the OS is already routing this machine's display elsewhere,
        // more retries only make it worse.
        var ownsDisplay = OwnsDisplayProbe?.Invoke() ?? true;
        // The policy gets display ownership, a fixed true, the stop state and a fixed false. Only
        // a WaitForConsole answer makes this client stand down. With no probe set, ownership
        // counts as true.
        var action = HostOwnershipPolicy.Decide(ownsDisplay, true, isStopped, false);

        if (action == HostOwnershipAction.WaitForConsole)
        {
            logger.LogWarning(
                "Host join of session {SessionId} refused and this Windows session does not own the display — another signed-in user's client holds the machine's session. Standing down instead of retrying, which would take a working session off their screen.",
                sessionId);
            // No reconnect loop starts on this path; the hostTaken handlers are the only signal of
            // it.
            hostTakenHandlers?.Invoke();
            return;
        }

        logger.LogInformation(
            "Host join of session {SessionId} refused, but this session owns the display (or is re-joining) — retrying the takeover.",
            sessionId);

        StartReconnectLoop();
    }

    /// <summary>
    /// Reconnects after a re-join went unanswered. A failure while stop has not been requested
    /// hands off to TriggerReconnect, which keeps trying. A failure after stop was requested is
    /// only logged at debug level.
    /// </summary>
    private async Task RecycleAfterRejoinAsync()
    {
        try
        {
            await ReconnectWithReasonAsync("after a re-join got no answer", true).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            logger.LogWarning(
                "Recycle after an unanswered re-join failed ({Reason}) - retrying until connected", ex.Message);

            TriggerReconnect("a recycle after an unanswered re-join failed", true);
        }
        catch (Exception ex)
        {
            logger.LogDebug(
                "Recycle after an unanswered re-join abandoned - shutting down ({Reason})", ex.Message);
        }
    }

    /// <summary>
    /// Keeps retrying a refused host join until it is accepted, the session goes away or the
    /// client stops: quickly at first, then every <see cref="RetryInterval"/>.
    /// </summary>
    private async Task RetryHostJoinAsync()
    {
        var startTicks = Environment.TickCount64;
        try
        {
            // Runs until stopSource is cancelled. Cancellation inside either Task.Delay throws
            // OperationCanceledException, caught below, so stopping ends the retry quietly.
            for (var attempt = 1; !stopSource.IsCancellationRequested; attempt++)
            {
                // Fires once, on the thirteenth attempt. The twelve delays before it (5, 10, 15,
                // then nine of 20 seconds) add up to 210 seconds, plus sending and waiting time.
                // The minutes shown are whole minutes, by integer division of elapsed
                // milliseconds, and the blocked notice is raised here.
                if (attempt == 13)
                {
                    logger.LogError(
                        "Host join of session {SessionId} is still refused after {Minutes} min (\"already being hosted\"), far longer than a stale connection lasts. Most likely the server has this App ID bound to a different host key (a reinstall that removed %ProgramData%\\VeldeVia). An administrator can clear it with DELETE /api/hosts/{SessionId}/host-key-binding. Retrying every {Interval} min until then.",
                        sessionId, (Environment.TickCount64 - startTicks) / 60000L, sessionId, RetryInterval.TotalMinutes);
                    NotifyHostJoinBlocked(true);
                }

                // Attempt 1 waits 5 s, 2 waits 10 s and 3 waits 15 s. Attempts 4 to 12 wait the 20
                // s cap, and every attempt from 13 on waits RetryInterval.
                await Task.Delay(
                    attempt <= 12 ? TimeSpan.FromSeconds(Math.Min(5 * attempt, 20)) : RetryInterval,
                    stopSource.Token);

                // The session id is copied before use, because OnHubSessionEnded can null the field
                // while this loop awaits. A missing session ends the retry and clears the blocked
                // notice.
                var retrySessionId = sessionId;
                // A null session (for example after OnHubSessionEnded) ends the loop rather than
                // skipping one attempt.
                if (retrySessionId == null)
                {
                    NotifyHostJoinBlocked(false);
                    return;
                }

                // While the hub is not connected the attempt is skipped, but the counter still
                // advances, so a long outage moves the loop onto the slow interval.
                if (hubConnection.State != HubConnectionState.Connected)
                {
                    continue;
                }

                // Cleared before sending, so that a refusal arriving during the wait below sets it
                // again; HandleHostJoinRefused and OnHubJoinRejected set it.
                isDisposed = false;
                logger.LogInformation(
                    "Retrying host join of session {SessionId} (attempt {Attempt})", retrySessionId, attempt);

                try
                {
                    await JoinSessionInternalAsync(retrySessionId, peerId, roomCode, stopSource.Token);
                }
                catch (Exception ex)
                {
                    // A send failure still counts as an attempt and goes round again after the
                    // next delay.
                    logger.LogWarning("Host join retry {Attempt} failed to send: {Reason}", attempt, ex.Message);
                    continue;
                }

                // Waits three seconds, the larger of 3000 and 1500 ms, for a refusal to come back;
                // silence over that window is taken as acceptance.
                await Task.Delay(Math.Max(3000, 1500), stopSource.Token);

                if (isDisposed)
                {
                    continue;
                }

                logger.LogInformation(
                    "Host re-join of session {SessionId} accepted after {Attempts} attempt(s)", retrySessionId, attempt);
                // On acceptance the blocked notice is cleared and viewer resume is re-enabled
                // before viewers are told. Signaling is then marked restored on the host-rejoin
                // path, and a network change is reported.
                NotifyHostJoinBlocked(false);
                await EnableViewerResumeAsync();
                hostDisconnectedHandler?.Invoke("the host re-joined the session");
                connectionState.SetPath("host-rejoin");
                connectionState.Complete("signaling back");
                TryNotifyNetworkChanged("the host re-join was accepted");
                return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // attemptCount is reset to zero with Interlocked however the loop ends: accepted,
            // session gone, cancelled or disposed.
            Interlocked.Exchange(ref attemptCount, 0);
        }
    }

    private void OnViewerOffer(string sdp, string connectionId)
    {
        // Handlers get the id joinTracker resolves, not the raw hub connection id; the viewer
        // callbacks below do the same.
        connectionId = joinTracker.ResolveAlias(connectionId);
        logger.LogInformation("Received offer from viewer {ConnectionId}", connectionId);
        offerReceivedHandler?.Invoke(new SessionDescriptionDto { Type = "offer", Sdp = sdp }, connectionId);
    }

    private void OnViewerAnswer(string sdp, string connectionId)
    {
        connectionId = joinTracker.ResolveAlias(connectionId);
        logger.LogInformation("Received answer from viewer {ConnectionId}", connectionId);
        answerReceivedHandler?.Invoke(new SessionDescriptionDto { Type = "answer", Sdp = sdp }, connectionId);
    }

    private void OnIceCandidateFromViewer(IceCandidateDto candidate, string connectionId)
    {
        connectionId = joinTracker.ResolveAlias(connectionId);
        logger.LogDebug("Received ICE candidate from viewer {ConnectionId}: {SdpMid}", connectionId, candidate.SdpMid);
        iceCandidateReceivedHandler?.Invoke(candidate, connectionId);
    }

    private void OnHubViewerJoined(string connectionId)
    {
        connectionId = joinTracker.ResolveAlias(connectionId);
        logger.LogInformation("New viewer joined: {ConnectionId}", connectionId);
        viewerJoinedHandler?.Invoke(connectionId);
    }

    private void OnViewerIdentity(string connectionId, string displayName)
    {
        connectionId = joinTracker.ResolveAlias(connectionId);
        logger.LogInformation("Viewer identity for {ConnectionId}: {DisplayName}", connectionId, displayName);
        viewerJoinedInfoHandler?.Invoke(connectionId, displayName);
    }

    /// <summary>
    /// Only logged: no handler runs, so the viewer's peer is left in place.
    /// </summary>
    private void OnViewerSignalingLost(string connectionId)
    {
        logger.LogInformation(
            "Viewer {ConnectionId} lost its signaling connection; keeping its peer while the server holds its slot for a resume",
            joinTracker.ResolveAlias(connectionId));
    }

    private void OnViewerResumed(string oldConnectionId, string newConnectionId)
    {
        // Rebind gives the viewer id used from here on. An acceptance recorded under that id
        // stays, so OnApprovalRequested can later re-admit this viewer without a prompt.
        var viewerId = joinTracker.Rebind(oldConnectionId, newConnectionId);
        logger.LogInformation(
            "Viewer {ViewerId} resumed on a new signaling connection ({OldId} -> {NewId}); keeping its peer",
            viewerId, oldConnectionId, newConnectionId);

        if (acceptedViewers.IsAccepted(viewerId))
        {
            logger.LogInformation(
                "Viewer {ViewerId} was accepted earlier in this session; the acceptance carries over to {NewId} without asking again",
                viewerId, newConnectionId);
        }
    }

    private void OnHubJoinAttemptFailed(JoinAttemptAlertDto alert)
    {
        // A null alert is dropped before logging or forwarding.
        if (alert == null)
        {
            return;
        }

        // The name is logged only as claimed. The lockout text appears only when LockoutMinutes is
        // above zero.
        logger.LogWarning(
            "Failed password attempt on this machine's session from {Source}{Who}: attempt {Count} of {Max}{Lockout}",
            alert.Source,
            string.IsNullOrWhiteSpace(alert.DisplayName) ? "" : $" claiming to be '{alert.DisplayName}'",
            alert.Failures,
            alert.MaxAttempts,
            alert.LockoutMinutes > 0 ? $" — now blocked for {alert.LockoutMinutes} minute(s)" : "");

        joinAttemptAlertHandler?.Invoke(alert);
    }

    private void OnJoinGuardEngaged(JoinGuardAlertDto alert)
    {
        // A null alert is ignored; otherwise it is logged and forwarded unchanged.
        if (alert == null)
        {
            return;
        }

        logger.LogWarning(
            "This machine's session is refusing new connections for {Minutes} minute(s): {Count} wrong passwords from {Sources} addresses. Viewers already connected and ones that joined before are not affected",
            alert.BlockMinutes, alert.Failures, alert.Sources);

        joinGuardAlertHandler?.Invoke(alert);
    }

    private void OnApprovalRequested(ConnectionApprovalRequestDto request)
    {
        if (request == null)
        {
            return;
        }

        // A re-admission short-circuit for this viewer instead of asking them to approve twice.
        // It is fire-and-forget: the signal handler must not block for the seconds an Accept
        // decision may take.
        if (!string.IsNullOrWhiteSpace(request.ViewerId) && acceptedViewers.Contains(request.ViewerId, joinTracker))
        {
            logger.LogInformation(
                "Connection request from {Source} is for viewer {ViewerId}, which resumed a slot accepted earlier in this session - accepting it without asking again",
                request.Source, joinTracker.ResolveAlias(request.ViewerId));

            // The resolved id is taken before Task.Run so the background work uses one fixed
            // value.
            var viewerId = joinTracker.ResolveAlias(request.ViewerId);
            _ = Task.Run(async () =>
            {
                try
                {
                    // A false result from the server call leads to ResumeOnReaccept instead.
                    // Exceptions are caught and logged at debug level, so the discarded task does
                    // not fault unobserved.
                    if (await RespondToConnectionRequestAsync(viewerId, true).ConfigureAwait(false))
                    {
                        return true;
                    }

                    await ResumeOnReaccept(viewerId).ConfigureAwait(false);
                    return false;
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Re-admitting viewer {ViewerId} failed before reaching the server", viewerId);
                    return false;
                }
            });
            return;
        }

        // Not a re-admission: the request is logged and passed to the approval handler, which has
        // ExpiresInSeconds to answer.
        logger.LogInformation(
            "Connection request from {Source}{Who} is waiting for approval ({Seconds}s to answer)",
            request.Source,
            string.IsNullOrWhiteSpace(request.DisplayName) ? "" : $" claiming to be '{request.DisplayName}'",
            request.ExpiresInSeconds);

        approvalRequestHandler?.Invoke(request);
    }

    private void OnHubPeerDisconnected(string connectionId)
    {
        var canonical = joinTracker.ResolveAlias(connectionId);
        logger.LogInformation("Peer disconnected: {ConnectionId}", canonical);
        // The handler runs with the canonical id before the alias and the acceptance are dropped.
        // After that, a viewer with this id is no longer re-admitted without approval.
        peerDisconnectedHandler?.Invoke(canonical);
        joinTracker.RemoveAlias(canonical);
        acceptedViewers.Forget(canonical);
    }

    private void OnHubAnswerReceived(string sdp)
    {
        // Viewer-mode events carry no connection id, so no alias is resolved here.
        logger.LogInformation("Received answer (viewer mode)");
        viewerAnswerHandler?.Invoke(new SessionDescriptionDto { Type = "answer", Sdp = sdp });
    }

    private void OnViewerIceCandidate(IceCandidateDto candidate)
    {
        logger.LogDebug("Received ICE candidate (viewer mode): {SdpMid}", candidate.SdpMid);
        viewerIceCandidateHandler?.Invoke(candidate);
    }

    private void OnHostDisconnected(string connectionId)
    {
        logger.LogInformation("Peer (host) disconnected: {ConnectionId}", connectionId);
        // Clears the stored host connection before both the peer-disconnected and
        // host-disconnected handlers run.
        hostConnectionId = null;
        peerDisconnectedHandler?.Invoke(connectionId);
        hostDisconnectedHandler?.Invoke("the host peer disconnected");
    }

    private void OnHostNetworkChanged(string hostSessionId)
    {
        logger.LogInformation(
            "The host of session {SessionId} reports that its network changed",
            hostSessionId);

        hostNetworkChangedHandler?.Invoke(hostSessionId);
    }

    private void OnHubSessionEnded(string reason)
    {
        logger.LogInformation("Session ended by host: {Reason}", reason);
        // Nulling sessionId is what ends RetryHostJoinAsync at its next check, which is why that
        // loop copies the field before use.
        sessionId = null;
        hostConnectionId = null;
        sessionEndedHandler?.Invoke(reason);
    }

    private void OnHubSessionReady()
    {
        logger.LogInformation("Session ready");
        // Counted with Interlocked before the ready handler runs.
        Interlocked.Increment(ref readyCount);
        sessionReadyHandler?.Invoke();

        // Without directWebSocketFirst, and only when no resume is under way, the viewer-resume
        // capability is queried on a background task so this callback returns at once.
        if (!directWebSocketFirst && !isResuming)
        {
            _ = Task.Run(QueryViewerResumeCapabilityAsync);
        }
    }

    private void OnApprovalWait(int seconds)
    {
        logger.LogInformation(
            "Waiting for the person at the host to accept this connection ({Seconds}s)",
            seconds);

        approvalWaitHandler?.Invoke(seconds);
    }

    /// <summary>
    /// Handle join rejection. A rejection because this build is too old is terminal; a viewer
    /// whose re-join is refused keeps retrying; anything else is reported as it is.
    /// </summary>
    private void OnHubJoinRejected(string reason)
    {
        logger.LogWarning("Join rejected by server: {Reason}", reason);

        // Any pending join wait is released first, whatever the reason; TrySetResult does nothing
        // if it already completed.
        joinCompletion?.TrySetResult();

        if (VeldeVia.Shared.Models.JoinRejectionReasons.IsUpdateRequired(reason))
        {
            // Setting the flag here also makes a pending RetryHostJoinAsync attempt count as
            // refused.
            isDisposed = true;
            logger.LogError(
                "Join refused because this build is below the server's minimum supported version: {Reason}", reason);
            joinRejectedHandler?.Invoke(reason);
            return;
        }

        // The host end is declining a re-join of the session. Retrying is the right answer.
        if (!directWebSocketFirst && isStopped)
        {
            // The rejection handler is not told; the flag is set and StartPendingRecycle takes
            // over.
            isDisposed = true;
            logger.LogInformation(
                "Viewer re-join refused ({Reason}) — the host is probably handing the session over or reconnecting. Retrying instead of giving up.", reason);
            StartPendingRecycle();
            return;
        }

        // Every other reason goes to the rejection handler unchanged, and the flag is left as it
        // was.
        joinRejectedHandler?.Invoke(reason);
    }
}
