using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;

namespace Signaling;

internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
{
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await ConnectAsync(hubConnection, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Connected to signaling server: {ConnectionId}", GetConnectionId());
        // The connection watchdog runs once per client from the first start on.
        HandleJoinRejected();
    }

    /// <summary>
    /// Waits for a token and starts <paramref name="connection"/>: straight over WebSocket while
    /// that has not failed twice and the server has not refused it lately, else negotiating first.
    /// </summary>
    private async Task ConnectAsync(HubConnection connection, CancellationToken cancellationToken)
    {
        await WaitForSignalingTokenAsync().ConfigureAwait(false);
        eventLog.UpdatePendingSignal(eventLog.CanRetry && !ShouldSkipWebSocket(), false);
        try
        {
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (eventLog.RecordAttempt(false))
            {
                upgradeRefusals.Record(serverUrl, DateTime.UtcNow);
                logger.LogWarning("The direct WebSocket connect failed twice ({Reason}) - negotiating first from now on", ex.Message);
            }
            if (AuthFailure.IsUnauthorized(ex))
                await options.HandleUnauthorizedAsync().ConfigureAwait(false);
            throw;
        }
        eventLog.RecordAttempt(true);
    }

    /// <summary>
    /// Replaces the hub connection with a new one, which the caller then connects; the old one is
    /// stopped and disposed in the background, and its Closed event starts no reconnect.
    /// </summary>
    private Task HandleRejoinAsync(string cause)
    {
        var old = hubConnection;
        logger.LogInformation("Recycling the signaling connection {Cause}", cause);
        previousHubConnection = old;
        hubConnection = BuildHubConnection();
        var disposer = new HubDisposer { hubConnection = old!, pendingTask = old!.StopAsync() };
        _ = Task.Run(disposer.DisposeHubAsync);
        return Task.CompletedTask;
    }

    /// <summary>Awaits a connect already in progress: true when it ends connected.</summary>
    private async Task<bool> TryReconnectAsync(CancellationToken cancellationToken)
    {
        var connection = hubConnection;
        while (connection.State == HubConnectionState.Connecting)
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        return connection.State == HubConnectionState.Connected;
    }

    /// <summary>Starts a fresh connect; a failure throws to the reconnect gate, which retries.</summary>
    private async Task WaitForReconnectAsync(CancellationToken cancellationToken)
    {
        var connection = hubConnection;
        if (connection.State == HubConnectionState.Connected)
            return;
        await ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pings the hub up to <see cref="MaxPingFailures"/> times, <see cref="PingIntervalMs"/> each:
    /// null when it answered, else why not.
    /// </summary>
    private async Task<string?> PrepareJoinAsync()
    {
        string failure = "no ping was sent";
        for (int attempt = 1; attempt <= MaxPingFailures && !stopSource.IsCancellationRequested; attempt++)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token);
            timeout.CancelAfter(PingIntervalMs);
            try
            {
                await hubConnection.InvokeAsync("Ping", timeout.Token).ConfigureAwait(false);
                Interlocked.Exchange(ref lastHeartbeatTicks, Environment.TickCount64);
                return null;
            }
            catch (HubException)
            {
                // An error answer still came over this connection.
                return null;
            }
            catch (Exception ex)
            {
                failure = $"ping {attempt} of {MaxPingFailures}: {ex.Message}";
            }
        }
        return failure;
    }

    /// <summary>
    /// Viewer: an offer or answer is sent only over a connected hub; waits up to
    /// <paramref name="timeoutMs"/> for one and is false when none came.
    /// </summary>
    private async Task<bool> WaitForReplyAsync(string what, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (hubConnection.State != HubConnectionState.Connected)
        {
            if (Environment.TickCount64 >= deadline || stopSource.IsCancellationRequested)
            {
                logger.LogWarning("Dropping the {What}: the signaling connection was not back within {Ms} ms", what, timeoutMs);
                return false;
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>A re-admission the server no longer takes: the viewer is asked about again next time.</summary>
    private Task ResumeOnReaccept(string viewerId)
    {
        acceptedViewers.Forget(viewerId);
        logger.LogInformation("Re-admitting viewer {ViewerId} was not answerable any more; its next request is put to the person at this machine", viewerId);
        return Task.CompletedTask;
    }

    public Task UpdateSessionPasswordAsync(string password)
    {
        // Later re-joins present the new password.
        peerId = password;
        return UpdateSessionAsync("UpdateSessionPassword", password, "session password");
    }

    public Task UpdateUnattendedPasswordAsync(string password)
    {
        roomCode = password;
        return UpdateSessionAsync("UpdateUnattendedPassword", password, "unattended password");
    }

    public Task UpdateRequireApprovalAsync(bool require)
    {
        RequireConnectionApproval = require;
        return UpdateSessionAsync("UpdateRequireApproval", require, "approval setting");
    }

    /// <summary>Tells the hub about a changed session setting; outside a session only the local value changes.</summary>
    private async Task UpdateSessionAsync(string method, object value, string what)
    {
        var currentSession = sessionId;
        if (currentSession == null || hubConnection.State != HubConnectionState.Connected)
            return;
        try
        {
            await hubConnection.InvokeAsync(method, currentSession, value).ConfigureAwait(false);
            logger.LogInformation("Updated the {What} of session {SessionId}", what, currentSession);
        }
        catch (HubException ex)
        {
            logger.LogWarning("This server cannot update the {What} of a running session ({Reason})", what, ex.Message);
        }
    }
}
