/*
 * Handles the session side of a SignalR signaling connection. It joins a session through a chain
 * of hub methods from newest to oldest, asks the server to block a join source, negotiates viewer
 * resume, forces a reconnect and tears everything down. JoinSessionAsync stores the session fields
 * before the hub call and puts them back if the call throws. For hosts it then starts enabling
 * viewer resume in the background. Boolean fields record each hub method the server rejected with
 * a HubException, so later calls skip it. The stopSource token ties background hub calls to
 * disposal, which cancels it before disposing the hub connection.
 */
using System.Net.NetworkInformation;
using AgentPipeClient;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Helpers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Signaling;

internal partial class SignalingClient : ISignalingClient, System.IAsyncDisposable
{
    /// <inheritdoc />
    public async Task<int> BlockJoinSourceAsync(string? reason)
    {
        // A blank reason returns 0 without contacting the server, and 0 is also what every caught
        // failure returns.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return 0;
        }

        // Copied once into a local so that the null check, the hub call and the success logs all
        // use the same value even if a join changes the field meanwhile.
        var sessionId = this.sessionId;
        if (sessionId is null)
        {
            return 0;
        }

        try
        {
            // The server's reply is taken as a block length in minutes. A value of 0 or less is
            // logged as a refusal, and in either case the value is returned unchanged.
            var minutes = await hubConnection.InvokeAsync<int>(
                "BlockJoinSource", sessionId, reason);
            if (minutes > 0)
            {
                logger.LogWarning(
                    "Blocked {Source} from session {SessionId} for {Minutes} minute(s)",
                    reason, sessionId, minutes);
            }
            else
            {
                logger.LogWarning(
                    "Server declined to block {Source} from session {SessionId}",
                    reason, sessionId);
            }

            return minutes;
        }
        catch (HubException ex)
        {
            // A HubException is treated as the server lacking this method and is logged without
            // the exception. Any other failure is logged with its details below.
            logger.LogWarning(
                "This server does not support blocking a join source ({Reason})",
                ex.Message);
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to block {Source} from session {SessionId}",
                reason, this.sessionId);
            return 0;
        }
    }

    public async Task JoinSessionAsync(string sessionId, bool isHost, string password, string viewerKey)
    {
        logger.LogInformation("Joining session {SessionId} as {Role}",
            sessionId, isHost ? "Host" : "Viewer");
        // The previous session id, peer id and room code are saved so that a failed join can
        // restore them. The new values are in place before the hub call starts.
        var oldSessionId = this.sessionId;
        var oldPeerId = peerId;
        var oldRoomCode = roomCode;
        this.sessionId = sessionId;
        peerId = password;
        roomCode = viewerKey;
        try
        {
            await JoinSessionInternalAsync(sessionId, password, viewerKey, CancellationToken.None);
        }
        catch
        {
            // Values are restored only if no later join has replaced sessionId in the meantime, so
            // a newer join's values are left alone. The exception is rethrown in both cases.
            if (this.sessionId == sessionId)
            {
                this.sessionId = oldSessionId;
                peerId = oldPeerId;
                roomCode = oldRoomCode;
            }

            throw;
        }
        if (isHost)
        {
            // Fire-and-forget: EnableViewerResumeAsync catches all of its own exceptions, so the
            // discarded task never faults.
            _ = Task.Run(EnableViewerResumeAsync);
        }
    }

    /// <summary>
    /// Tries JoinSessionV4 only when directWebSocketFirst and RequireConnectionApproval are both
    /// set, then V3, then V2, then the legacy JoinSession, and returns at the first success. For
    /// example, against a server that knows V2 but not V3 (outside the V4 case), the first join
    /// throws at V3, sets isJoined and succeeds at V2. The next join goes straight to V2.
    /// </summary>
    private async Task JoinSessionInternalAsync(string sessionId, string passphrase, string providedKey, CancellationToken cancellationToken)
    {
        if (directWebSocketFirst && RequireConnectionApproval && !isStarted)
        {
            try
            {
                await hubConnection.InvokeAsync(
                    "JoinSessionV4", sessionId, directWebSocketFirst, passphrase, providedKey,
                    HostKey,
                    null, ShareHostStatus, AppVersion.Current,
                    RequireConnectionApproval,
                    cancellationToken);
                return;
            }
            catch (HubException ex)
            {
                logger.LogWarning(
                    "This server does not support approval for incoming connections ({Reason}). " +
                    "The session will run WITHOUT it: viewers with the session password join without " +
                    "being announced. Update the server to enforce the setting.",
                    ex.Message);
                // Once this is set, later joins skip V4. None of the older methods pass
                // RequireConnectionApproval.
                isStarted = true;
            }
        }

        if (!isJoined)
        {
            try
            {
                // V3 sends HostKey when directWebSocketFirst is set and ViewerDisplayName
                // otherwise, plus AppVersion.Current. V2 sends the same arguments without the
                // version.
                await hubConnection.InvokeAsync(
                    "JoinSessionV3", sessionId, directWebSocketFirst, passphrase, providedKey,
                    directWebSocketFirst ? HostKey : null,
                    directWebSocketFirst ? null : ViewerDisplayName,
                    ShareHostStatus, AppVersion.Current, cancellationToken);
                return;
            }
            catch (HubException ex)
            {
                logger.LogInformation("Server does not support JoinSessionV3 ({Reason}) — falling back to JoinSessionV2", ex.Message);
                isJoined = true;
            }
        }

        if (!isStopping)
        {
            try
            {
                await hubConnection.InvokeAsync(
                    "JoinSessionV2", sessionId, directWebSocketFirst, passphrase, providedKey,
                    directWebSocketFirst ? HostKey : null,
                    directWebSocketFirst ? null : ViewerDisplayName,
                    ShareHostStatus, cancellationToken);
                return;
            }
            catch (HubException ex)
            {
                logger.LogInformation("Server does not support JoinSessionV2 ({Reason}) — using legacy JoinSession", ex.Message);
                isStopping = true;
            }
        }

        // This call is not caught, so a failure here reaches JoinSessionAsync, which rolls back
        // the session fields.
        await hubConnection.InvokeAsync("JoinSession", sessionId, directWebSocketFirst, passphrase,
            providedKey, cancellationToken);
    }

    /// <summary>
    /// Until a signaling token is available the client does not connect to the server;
    /// the connect is retried on its usual schedule until a token is obtained.
    /// </summary>
    private async Task WaitForSignalingTokenAsync()
    {
        await options.EnsureInitializedAsync().ConfigureAwait(false);
        var now = Environment.TickCount64;
        if (options.IsTokenMissing())
        {
            // lastPongTicks holds the tick count at which the wait for a token began, with 0
            // meaning no wait. CompareExchange stores it only on the first miss, so this message
            // is written once per wait rather than on every retry.
            if (Interlocked.CompareExchange(ref lastPongTicks, now, 0) == 0)
            {
                logger.LogInformation(
                    "No signaling token yet - not connecting to the server without one; " +
                    "the connect is retried on its usual schedule until a token is obtained (3.6.6)");
            }

            throw new NoSignalingTokenException();
        }

        // Exchange clears the wait start and returns it, so the elapsed time is logged only on the
        // first success after a wait. TickCount64 counts milliseconds, so a gap of 4500 is printed
        // as 4.5 s.
        var started = Interlocked.Exchange(ref lastPongTicks, 0);
        if (started != 0)
        {
            logger.LogInformation(
                "Signaling token obtained after waiting {Seconds:F1} s for one - connecting (3.6.6)",
                (now - started) / 1000d);
        }
    }

    private async Task EnableViewerResumeAsync()
    {
        // Runs only when directWebSocketFirst is set. It stops permanently once isResuming records
        // that the server lacks the resume methods.
        if (!directWebSocketFirst || isResuming)
        {
            return;
        }

        try
        {
            // isRejoining limits the success message to one log line. A false reply from the
            // server logs nothing.
            if (await hubConnection.InvokeAsync<bool>("EnableViewerResume", stopSource.Token).ConfigureAwait(false)
                && !isRejoining)
            {
                isRejoining = true;
                logger.LogInformation(
                    "Viewers of this host can resume across a signaling reconnect - the host keeps their peer instead of rebuilding it");
            }
        }
        catch (HubException ex)
        {
            // Marks the server as lacking resume, so neither this method nor
            // QueryViewerResumeCapabilityAsync calls it again.
            isResuming = true;
            logger.LogInformation(
                "This server predates viewer resume ({Reason}); a viewer that reconnects rebuilds its peer, as before 3.5.11",
                ex.Message);
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            // Other failures are logged at debug level while the client is running. Once
            // stopSource is cancelled, the final catch swallows them silently.
            logger.LogDebug(ex, "EnableViewerResume failed to send");
        }
        catch
        {
        }
    }

    private async Task QueryViewerResumeCapabilityAsync()
    {
        // The counterpart for the case where directWebSocketFirst is not set, gated by the same
        // isResuming flag.
        if (directWebSocketFirst || isResuming)
        {
            return;
        }

        try
        {
            var token = await hubConnection.InvokeAsync<string>("GetViewerResumeToken", stopSource.Token)
                .ConfigureAwait(false);
            // The token, which may be null, is stored in hostConnectionId on every successful
            // call. isRejoining only limits the log message to the first call.
            hostConnectionId = token;
            if (!isRejoining)
            {
                isRejoining = true;
                if (token != null)
                {
                    logger.LogInformation("This viewer can resume its slot across a signaling reconnect");
                }
                else
                {
                    logger.LogInformation(
                        "This session's host cannot keep a viewer's peer across a reconnect (an older host) - a reconnect rebuilds the peer");
                }
            }
        }
        catch (HubException ex)
        {
            isResuming = true;
            logger.LogInformation(
                "This server predates viewer resume ({Reason}); a reconnect rebuilds the peer",
                ex.Message);
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            logger.LogDebug(ex, "GetViewerResumeToken failed");
        }
        catch
        {
        }
    }

    public async Task ForceRecycleAsync()
    {
        // Does nothing once disposal has cancelled stopSource.
        if (stopSource.IsCancellationRequested)
        {
            return;
        }

        try
        {
            logger.LogInformation("Force-recycling signaling connection (WebRTC transport failed)");
            // connectionState is told that a rebuild has begun, and why, before the reconnect
            // starts.
            connectionState.Begin("the peer transport failed");
            connectionState.SetPath("rebuild");
            await ReconnectWithReasonAsync("after a peer transport failure", false);
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            // If the reconnect fails while the client is live, TriggerReconnect takes over. A
            // failure during shutdown only writes a debug line and schedules nothing.
            logger.LogWarning("Force recycle failed ({Reason}) — retrying until connected", ex.Message);
            TriggerReconnect("a force recycle failed", false);
        }
        catch (Exception ex)
        {
            logger.LogDebug("Force recycle abandoned - the signaling client is shutting down ({Reason})", ex.Message);
        }
    }

    public async Task DisconnectViewerAsync(string viewerId)
    {
        logger.LogInformation("Requesting server-side disconnect of viewer {ViewerId}", viewerId);
        // The viewer id is passed through joinTracker.ResolveReverseAlias before it is sent.
        // Exceptions from the hub call reach the caller.
        await hubConnection.InvokeAsync("DisconnectViewer", joinTracker.ResolveReverseAlias(viewerId));
    }

    public async ValueTask DisposeAsync()
    {
        logger.LogInformation("Disposing signaling client");
        // Network event handlers are detached first. stopSource is then cancelled, so hub calls
        // that use its token are cancelled before the token source and the hub connection are
        // disposed.
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        stopSource.Cancel();
        stopSource.Dispose();
        await hubConnection.DisposeAsync();
    }
}
