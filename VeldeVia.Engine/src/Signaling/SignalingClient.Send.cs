/*
 * Sends SDP offers, answers and ICE candidates over the SignalR hub connection and answers viewer
 * connection requests, passing viewer ids through joinTracker aliases before they reach the hub.
 * The file also holds two background routines. ReconnectAfterAsync makes one reconnect run through
 * reconnectGate and, on success, completes connectionState and resumes the session. RecoverAsync
 * is a watchdog that ticks every 10 s: it restarts abandoned reconnects, fails a connection
 * attempt left pending for over 90 s, and recycles the connection before token expiry. Both
 * routines return at once if stopSource has already been disposed.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;

namespace Signaling;

internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
{
    /// <summary>
    /// Returns true only when the hub reports that the reply was submitted. A blank id, a false hub
    /// result or any exception yields false instead of throwing.
    /// </summary>
    public async Task<bool> RespondToConnectionRequestAsync(string viewerId, bool approved)
    {
        if (string.IsNullOrWhiteSpace(viewerId))
        {
            return false;
        }

        try
        {
            // The hub receives the id mapped by ResolveReverseAlias, while acceptedViewers below
            // stores the ResolveAlias form and the logs keep the id as passed in.
            var submitted = await hubConnection.InvokeAsync<bool>(
                "RespondToConnectionRequest",
                joinTracker.ResolveReverseAlias(viewerId),
                approved,
                CancellationToken.None);

            if (submitted)
            {
                logger.LogInformation(
                    "{Verdict} the connection request from {ViewerId}",
                    approved ? "Accepted" : "Declined",
                    viewerId);
                if (approved)
                {
                    // A viewer is recorded only when the request was both approved and accepted by
                    // the hub.
                    acceptedViewers.Add(joinTracker.ResolveAlias(viewerId));
                }
            }
            else
            {
                logger.LogInformation(
                    "The connection request from {ViewerId} was no longer " +
                    "answerable",
                    viewerId);
            }
            return submitted;
        }
        catch (HubException ex)
        {
            // HubException is caught ahead of the general handler, so it is logged as an
            // unsupported server feature without a stack trace.
            logger.LogWarning(
                "This server does not support answering connection requests " +
                "({Reason})", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex, "Failed to answer the connection request from {ViewerId}",
                viewerId);
            return false;
        }
    }

    private async Task ReconnectAfterAsync(string cause)
    {
        CancellationToken cancelToken;
        try
        {
            // Reading Token from a disposed CancellationTokenSource throws, so a reconnect
            // requested after disposal ends here without doing anything.
            cancelToken = stopSource.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            var startTick = Environment.TickCount64;
            var context = new ReconnectContext { owner = this, cause = cause };
            // The context carries this client and the cause into the attempt and logging callbacks
            // handed to reconnectGate, along with a TickCount64 clock and the stop token.
            var connected = await reconnectGate.RunAsync(
                    context.TryReconnectAsync,
                    context.LogRetryScheduled,
                    context.LogRetryFailed,
                    () => Environment.TickCount64,
                    cancelToken)
                .ConfigureAwait(false);
            if (!connected)
            {
                // A failed or abandoned run leaves connectionState untouched and does not resume
                // the session.
                return;
            }

            logger.LogInformation(
                "Signaling connection restored after {Elapsed} ms ({Cause}): {ConnectionId}",
                Environment.TickCount64 - startTick, cause, GetConnectionId());
            // connectionState is completed before ResumeSessionAsync runs.
            connectionState.Complete("signaling connected");
            await ResumeSessionAsync(cause).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) when (!stopSource.IsCancellationRequested)
        {
            // Unexpected errors are logged as warnings only while stop has not been requested.
            // During shutdown, the next handler logs them at debug level instead.
            logger.LogWarning(
                ex, "Signaling reconnect ({Cause}) ended unexpectedly; the watchdog restarts it",
                cause);
        }
        catch (Exception ex)
        {
            logger.LogDebug(
                "Signaling reconnect ({Cause}) abandoned - the signaling client is shutting down ({Reason})",
                cause, ex.Message);
        }
    }

    private async Task RecoverAsync()
    {
        CancellationToken cancelToken;
        try
        {
            cancelToken = stopSource.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // A disconnect must be seen on two consecutive ticks before recovery starts. For example,
        // disconnected ticks at 10 s and 20 s trigger TryRecoverAbandoned at 20 s, and the flag
        // then resets, so another recovery needs two more disconnected ticks.
        var wasIdle = false;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10000));
        try
        {
            while (await timer.WaitForNextTickAsync(cancelToken))
            {
                try
                {
                    if (IsDisconnected(hubConnection.State))
                    {
                        if (wasIdle)
                        {
                            wasIdle = false;
                            TryRecoverAbandoned("the connection watchdog");
                        }
                        else
                        {
                            wasIdle = true;
                        }
                        continue;
                    }

                    wasIdle = false;
                    // A StartedAtMs of 0 means nothing is pending. If an attempt started at 1,000
                    // ms is still pending at 95,000 ms, the elapsed 94,000 ms exceeds 90,000 and
                    // the attempt is failed.
                    var pendingSince = connectionState.StartedAtMs;
                    if (pendingSince != 0 && Environment.TickCount64 - pendingSince > 90000)
                    {
                        connectionState.Fail("nothing completed it within 90 s");
                    }
                    // Runs on every tick where the hub is not disconnected.
                    await RecycleBeforeTokenExpiryAsync();
                }
                catch (Exception ex) when (!cancelToken.IsCancellationRequested)
                {
                    // A failed tick is logged and the loop continues. Once stop is requested, the
                    // filter no longer matches and the exception leaves the loop.
                    logger.LogWarning(
                        ex, "Signaling watchdog tick failed; it looks again in {Seconds}s", 10);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task SendAnswerAsync(SessionDescriptionDto description)
    {
        // If WaitForReplyAsync returns false, the answer is dropped and the caller gets no error.
        if (!await WaitForReplyAsync("answer", 10000))
        {
            return;
        }

        logger.LogDebug("Sending answer via signaling");
        await hubConnection.InvokeAsync("SendAnswer", description.Sdp);
    }

    public async Task SendAnswerToViewerAsync(SessionDescriptionDto description, string targetConnectionId)
    {
        logger.LogDebug("Sending answer to viewer {TargetConnectionId}", targetConnectionId);
        // Only the SDP text is sent, and the target id is mapped with ResolveReverseAlias. Unlike
        // SendAnswerAsync, this path does not wait first.
        await hubConnection.InvokeAsync(
            "SendAnswerToViewer",
            description.Sdp,
            joinTracker.ResolveReverseAlias(targetConnectionId));
    }

    public async Task SendIceCandidateAsync(IceCandidateDto candidate)
    {
        logger.LogDebug("Sending ICE candidate: {SdpMid}", candidate.SdpMid);
        // The whole candidate object is sent, not just its fields.
        await hubConnection.InvokeAsync("SendIceCandidate", candidate);
    }

    public async Task SendIceCandidateToViewerAsync(IceCandidateDto candidate, string targetConnectionId)
    {
        logger.LogDebug(
            "Sending ICE candidate to viewer {TargetConnectionId}: {SdpMid}",
            targetConnectionId, candidate.SdpMid);
        await hubConnection.InvokeAsync(
            "SendIceCandidateToViewer",
            candidate,
            joinTracker.ResolveReverseAlias(targetConnectionId));
    }

    public async Task SendOfferAsync(SessionDescriptionDto description)
    {
        // As in SendAnswerAsync, a false wait drops the offer silently.
        if (!await WaitForReplyAsync("offer", 10000))
        {
            return;
        }

        logger.LogDebug("Sending offer via signaling");
        await hubConnection.InvokeAsync("SendOffer", description.Sdp);
    }

    public async Task SendOfferToViewerAsync(SessionDescriptionDto description, string targetConnectionId)
    {
        logger.LogDebug("Sending offer to viewer {TargetConnectionId}", targetConnectionId);
        // The target id is mapped with ResolveReverseAlias, the same way as in the other
        // per-viewer sends.
        await hubConnection.InvokeAsync(
            "SendOfferToViewer",
            description.Sdp,
            joinTracker.ResolveReverseAlias(targetConnectionId));
    }
}
