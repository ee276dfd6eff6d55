using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;

namespace VeldeVia.Client.Services;

/// <summary>
/// Named-pipe client for the installed Windows service's control server
/// (<c>VeldeViaControl</c>). Request methods open a fresh pipe, exchange one
/// request and one response, and disconnect; the subscription methods hold a pipe open
/// and reconnect when it drops. Request methods return null (or a failure sentence)
/// when the service can't be reached, so callers can fall back to direct engine use.
/// </summary>
public sealed class ServiceControlClient
{
    private readonly ILogger<ServiceControlClient> _logger;

    // Short so a status query can't block the UI noticeably; the subscriptions below
    // use their own RetryDelay between reconnects.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    public ServiceControlClient(ILogger<ServiceControlClient> logger)
    {
        _logger = logger;
    }

    /// <summary>Returns the service's live status, or null if it can't be reached.</summary>
    public async Task<ControlStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        var response = await SendAsync(new ControlRequest { Verb = ControlVerb.GetStatus }, ct);
        return response?.Status;
    }

    /// <summary>
    /// Changes a setting by control-protocol name (see <see cref="ControlProtocol"/>).
    /// Returns (applied, error): applied is true when the service accepted it, and error
    /// names the reason when it didn't (or when the name isn't one the pipe accepts,
    /// which is resolved locally without touching the service).
    /// </summary>
    public async Task<(bool Applied, string? Error)> SetSettingAsync(string name, bool value, CancellationToken ct = default)
    {
        // The allowlist lives in the protocol assembly so it can't drift from the
        // service; checking locally just avoids a round-trip for a name the service
        // would refuse.
        if (!ControlProtocol.IsPipeWritable(name))
        {
            // The name is echoed back in the message, and the service is never contacted for a
            // name outside the allowlist.
            return (false, $"'{name}' is not changeable over the control pipe.");
        }

        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.SetSetting, Name = name, Value = value }, ct);
        // A null response means the pipe failed, so its failure is turned into a sentence.
        // Otherwise the service's own Ok and Error are passed through unchanged.
        return response is null ? (false, ControlPipeFailures.Describe(failure)) : (response.Ok, response.Error);
    }

    /// <summary>
    /// Forces a viewer's sockets closed in the service session — the session-host half
    /// of "Disconnect" on a service-owned session.
    /// </summary>
    public async Task<(bool Applied, string? Error)> DisconnectViewerAsync(string viewerId, CancellationToken ct = default)
    {
        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.DisconnectViewer, Name = viewerId }, ct);
        return response is null ? (false, ControlPipeFailures.Describe(failure)) : (response.Ok, response.Error);
    }

    /// <summary>
    /// Toggles touch+keyboard / remote-cursor for ONE viewer on a service-owned session.
    /// <paramref name="which"/> is <c>touchKeyboard</c> or <c>remoteCursor</c> (see
    /// <see cref="ControlCapabilities"/>).
    /// </summary>
    public Task<(bool Applied, string? Error)> SetViewerInputAsync(string viewerId, string which, bool enabled, CancellationToken ct = default) =>
        SetSessionInputAsync(ControlCapabilities.PerViewerInputName(which, viewerId), enabled, ct);

    /// <summary>
    /// Toggles a named input capability on the service-owned session.
    /// </summary>
    public async Task<(bool Applied, string? Error)> SetSessionInputAsync(string which, bool enabled, CancellationToken ct = default)
    {
        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.SetSessionInput, Name = which, Value = enabled }, ct);
        return response is null ? (false, ControlPipeFailures.Describe(failure)) : (response.Ok, response.Error);
    }

    /// <summary>
    /// Reports what YOU are doing to the service, which counts viewing against its own
    /// idle timeout. Returns whether the service accepted the report; a lost report is
    /// not a problem worth surfacing.
    /// </summary>
    public async Task<bool> ReportClientActivityAsync(bool viewing, CancellationToken ct = default)
    {
        var (response, _) = await SendDetailedAsync(
            new ControlRequest { Verb = ControlVerb.ReportClientActivity, Value = viewing }, ct);
        // Comparing with true folds a null response (service unreachable) into false.
        return response?.Ok == true;
    }

    /// <summary>
    /// Switches the active session's capture to the named display. Fails with the
    /// service's refusal sentence, or with the pipe failure when it can't be reached.
    /// </summary>
    public async Task<(bool Applied, string? Error)> SetSessionMonitorAsync(string? deviceName, CancellationToken ct = default)
    {
        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.SwitchSessionMonitor, Name = deviceName }, ct);
        return response is null ? (false, ControlPipeFailures.Describe(failure)) : (response.Ok, response.Error);
    }

    /// <summary>
    /// Updates the configured default-monitor choice.
    /// </summary>
    public async Task<(bool Applied, string? Error)> SetPreferredMonitorAsync(string? deviceName, CancellationToken ct = default)
    {
        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.SetPreferredMonitor, Name = deviceName }, ct);
        return response is null ? (false, ControlPipeFailures.Describe(failure)) : (response.Ok, response.Error);
    }

    /// <summary>
    /// Asks the service to start hosting, with the password already derived locally.
    /// </summary>
    public async Task<(bool Started, string? Error, ControlStatus? Status)> StartHostingAsync(string password, bool requireApproval, CancellationToken ct = default)
    {
        // The host's saved "ask me before someone connects" choice travels WITH the start
        // request, so the engine the service builds already knows it.
        var (response, failure) = await SendDetailedAsync(
            new ControlRequest { Verb = ControlVerb.StartHosting, Password = password, RequireApproval = requireApproval },
            ct);
        // The pipe-failure sentence is extended so the caller's message says sharing did not
        // start. Status is null whenever the service gave no response.
        return response is null
            ? (false, ControlPipeFailures.Describe(failure) + " Sharing cannot start.", null)
            : (response.Ok, response.Error, response.Status);
    }

    /// <summary>
    /// Replaces the current service-owned session's password in place, without ending
    /// and starting the session.
    /// </summary>
    public async Task<(bool Changed, string? Error)> SetSessionPasswordAsync(string password, CancellationToken ct = default)
    {
        var (response, failure) = await SendDetailedAsync(new ControlRequest { Verb = ControlVerb.SetSessionPassword, Password = password }, ct);
        return response is null
            ? (false, ControlPipeFailures.Describe(failure))
            : (response.Ok, response.Error);
    }

    /// <summary>
    /// Asks the service to stop its engine. A missing pipe here means the desired state is
    /// already satisfied — nothing is running to stop — so the caller treats an
    /// unreachable service as "already stopped" rather than as a failure.
    /// </summary>
    public async Task StopHostingAsync(CancellationToken ct = default)
    {
        // The response is ignored. An unreachable service counts as already stopped, and a refusal
        // is not surfaced to the caller.
        await SendAsync(new ControlRequest { Verb = ControlVerb.StopHosting }, ct);
    }

    /// <summary>
    /// Tells the service synchronously that the live session is ending, waiting at most
    /// <paramref name="timeoutMs"/>. Returns true when the service acknowledged; false
    /// when it refused, did not answer in time, or could not be reached.
    /// </summary>
    public bool NotifySessionEndingBlocking(string reason, int timeoutMs = 1500)
    {
        try
        {
            // The same timeout bounds both the wait below and the token, so the abandoned send is
            // also cancelled rather than left running.
            using var cts = new CancellationTokenSource(timeoutMs);
            // Task.Run keeps the send's continuations off the calling thread, so blocking on it
            // here can't wait on a thread that is itself blocked.
            var task = Task.Run(() => SendAsync(new ControlRequest { Verb = ControlVerb.NotifySessionEnding, Name = reason }, cts.Token));
            // Wait returns false on timeout instead of throwing. The send may still be running at
            // this point.
            if (!task.Wait(timeoutMs))
            {
                _logger.LogWarning("The VeldeVia service did not acknowledge the session-ending notice within {Timeout} ms; viewers may not be told before the machine goes down", timeoutMs);
                return false;
            }

            // SendDetailedAsync turns its failures into a null response rather than throwing, so
            // Result yields null here instead of raising.
            var response = task.Result;
            if (response is null)
            {
                _logger.LogInformation("No VeldeVia service answered the session-ending notice (it may not be running)");
                return false;
            }

            if (!response.Ok)
            {
                _logger.LogWarning("The service refused the session-ending notice: {Error}", response.Error);
                return false;
            }

            _logger.LogInformation("The service acknowledged the session-ending notice ({Reason})", reason);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not tell the service that the session is ending");
            return false;
        }
    }

    /// <summary>
    /// Holds one connection to the service's control pipe, calling
    /// <paramref name="onStatus"/> for each status line until <paramref name="ct"/> is
    /// cancelled. Reconnects with a short backoff if the pipe is down or drops, calling
    /// <paramref name="onStatus"/> with null so a dropped link reads as "no live status"
    /// rather than as a frozen state. Returns when <paramref name="ct"/> is cancelled.
    /// </summary>
    public async Task SubscribeAsync(Action<ControlStatus?> onStatus, CancellationToken ct)
    {
        // This is reset after every attempt, so onStatus(null) fires once per real drop. Repeated
        // failures while the service is down don't report null again and again.
        var connectedBefore = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The flag is set only from inside ReceiveStatusesAsync, and only once a line
                // carrying a status arrives.
                await ReceiveStatusesAsync(onStatus, () => connectedBefore = true, ct).ConfigureAwait(false);
                // Clean EOF (service stopped/restarted): clear the live status, but
                // reconnect after the backoff rather than treating it as a permanent
                // end of monitoring.
                if (connectedBefore)
                {
                    onStatus(null);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                if (connectedBefore)
                {
                    _logger.LogDebug(ex, "Control pipe subscription dropped; reconnecting");
                }
                if (connectedBefore)
                {
                    onStatus(null);
                }
            }

            // Cleared before the delay, so the next attempt must receive a status line again
            // before a drop is reported.
            connectedBefore = false;
            try
            {
                // Cancelling during the wait ends the loop without one more connect attempt.
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Shared by all three subscription loops as the pause between one dropped attempt and the next
    /// connect.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Holds a pipe open to the service and reports each viewer's pointer position to
    /// <paramref name="onFrame"/> until <paramref name="ct"/> is cancelled, reconnecting
    /// after a short delay when the link drops.
    /// </summary>
    public async Task SubscribeViewerPointersAsync(Action<ControlPointerFrame> onFrame, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ReceivePointerFramesAsync(onFrame, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Viewer-pointer link dropped; reconnecting");
            }

            try
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // One attachment: connect, handshake-attach, then forward frames until the link
    // drops. Returning means the link ended; the caller decides whether that's fatal.
    private async Task ReceivePointerFramesAsync(Action<ControlPointerFrame> onFrame, CancellationToken ct)
    {
        await using var pipe = new NamedPipeClientStream(".", ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A connect that doesn't finish within ConnectTimeout throws TimeoutException. The
        // subscription loop catches it and retries after RetryDelay.
        await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
        // The server identity check runs right after connecting and before any request bytes are
        // written, so nothing is sent to the pipe until it has passed.
        PipeServerIdentity.EnsureTrusted(pipe, ControlProtocol.PipeName, m => _logger.LogError("{Message}", m));

        var request = JsonSerializer.Serialize(new ControlRequest { Verb = ControlVerb.SubscribeViewerPointers }, ControlProtocol.Json) + "\n";
        await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        var buffer = new byte[8192];
        var length = 0;
        var attached = false;

        // Each read appends after any partial line left over from the previous read. TryTakeLine
        // removes complete lines from the front and lowers length to the unconsumed remainder.
        while (await pipe.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false) is var read && read > 0)
        {
            length += read;
            while (ControlProtocol.TryTakeLine(buffer, ref length, out var line))
            {
                // attached flips on the first line whether or not it parses. An unreadable
                // handshake is skipped, and every later line is treated as a pointer frame.
                if (!attached)
                {
                    // The first line is the handshake: an answer telling us whether the
                    // service will serve pointer frames for this session at all.
                    attached = true;
                    var handshake = TryDeserialize<ControlResponse>(line);
                    if (handshake is null)
                    {
                        continue;
                    }

                    if (!handshake.Ok)
                    {
                        _logger.LogDebug("Viewer-pointer link refused: {Error}", handshake.Error);
                        // A refused handshake returns normally, and the loop still retries after
                        // RetryDelay. A session that can't serve pointers is polled at that rate.
                        return;
                    }

                    continue;
                }

                var frame = TryDeserialize<ControlPointerFrame>(line);
                // Frames without a viewer id are dropped, so onFrame always receives a non-empty
                // ViewerId.
                if (frame is not null && !string.IsNullOrEmpty(frame.ViewerId))
                {
                    onFrame(frame);
                }
            }

            // This is checked only after every complete line has been taken, so a full buffer here
            // means 8192 bytes with no newline. Reading on would hand ReadAsync an empty slice, so
            // the link is dropped and the caller reconnects.
            if (length >= buffer.Length)
            {
                _logger.LogWarning("Viewer-pointer link sent an oversized frame; reconnecting");
                return;
            }
        }
    }

    /// <summary>
    /// Holds a pipe open to the service and answers connection-approval requests until
    /// <paramref name="ct"/> is cancelled. <paramref name="onRequest"/> is called once per
    /// request with what is known about the viewer; it returns true to allow and false to
    /// turn them away. It must return — the service only waits a limited time for the
    /// answer.
    /// </summary>
    /// <remarks>
    /// Reconnects after a short delay whenever the link drops.
    /// </remarks>
    public async Task ServeConnectionApprovalsAsync(Func<ControlApprovalRequest, Task<bool>> onRequest, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunApprovalLinkAsync(onRequest, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Connection-approval link dropped; reconnecting");
            }

            try
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunApprovalLinkAsync(Func<ControlApprovalRequest, Task<bool>> onRequest, CancellationToken ct)
    {
        await using var pipe = new NamedPipeClientStream(".", ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
        PipeServerIdentity.EnsureTrusted(pipe, ControlProtocol.PipeName, m => _logger.LogError("{Message}", m));

        var request = JsonSerializer.Serialize(new ControlRequest { Verb = ControlVerb.ApproveConnections }, ControlProtocol.Json) + "\n";
        await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        // Replies from several concurrent asks can land in any order relative to each
        // other; serialise the writes. Each line carries the viewer's id, so the service
        // matches them however they were interleaved.
        var writeLock = new SemaphoreSlim(1, 1);
        var buffer = new byte[8192];
        var length = 0;
        var attached = false;

        while (await pipe.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false) is var read && read > 0)
        {
            length += read;
            while (ControlProtocol.TryTakeLine(buffer, ref length, out var line))
            {
                if (!attached)
                {
                    // The first line is the handshake: an answer telling us whether the
                    // service will actually serve approvals for this session at all.
                    attached = true;
                    // An unreadable handshake still counts as attached; the lines after it are
                    // read as approval requests.
                    var handshake = TryDeserialize<ControlResponse>(line);
                    if (handshake is null)
                    {
                        continue;
                    }

                    if (!handshake.Ok)
                    {
                        _logger.LogDebug("Connection-approval link refused: {Error}", handshake.Error);
                        // As with the pointer link, a refusal is retried every RetryDelay until ct
                        // is cancelled.
                        return;
                    }

                    continue;
                }

                var ask = TryDeserialize<ControlApprovalRequest>(line);
                // Requests without a viewer id are skipped, because an answer could not be matched
                // back to them.
                if (ask is null || string.IsNullOrEmpty(ask.ViewerId))
                {
                    continue;
                }

                // Fire and forget: a host reading the prompt must not hold up the next
                // request.
                _ = Task.Run(async () =>
                {
                    // A handler that throws declines the request rather than leaving it
                    // unanswered.
                    var accept = false;
                    try
                    {
                        accept = await onRequest(ask).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not ask about a connection request; declining it");
                    }

                    try
                    {
                        // Only one answer writes to the pipe at a time. Without this, two
                        // concurrent answers could interleave their bytes into one broken line.
                        await writeLock.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            // Each answer echoes the request's ViewerId, which is how the service
                            // pairs answers with asks that may complete out of order.
                            var answer = JsonSerializer.Serialize(new ControlApprovalAnswer { ViewerId = ask.ViewerId, Accept = accept }, ControlProtocol.Json) + "\n";
                            await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answer), ct).ConfigureAwait(false);
                            await pipe.FlushAsync(ct).ConfigureAwait(false);
                        }
                        finally
                        {
                            writeLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The link dropped while we were asking; the unanswered request
                        // expires at the service.
                        _logger.LogDebug(ex, "Could not deliver a connection answer; the request will expire");
                    }
                }, ct);
            }

            // This is the same full-buffer-without-newline case as the pointer link. Returning
            // drops the pipe, so answers still in flight fail to write and those requests expire.
            if (length >= buffer.Length)
            {
                _logger.LogWarning("Connection-approval link sent an oversized frame; reconnecting");
                return;
            }
        }
    }

    private T? TryDeserialize<T>(string line) where T : class
    {
        try
        {
            // Returns null for a line that is the JSON literal null, as well as for unreadable
            // lines.
            return JsonSerializer.Deserialize<T>(line, ControlProtocol.Json);
        }
        catch (JsonException ex)
        {
            // An unrecognised or truncated line shouldn't kill the subscription.
            _logger.LogDebug(ex, "Ignoring an unreadable control message");
            return null;
        }
    }

    private async Task ReceiveStatusesAsync(Action<ControlStatus?> onStatus, Action onConnected, CancellationToken ct)
    {
        await using var pipe = new NamedPipeClientStream(".", ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
        PipeServerIdentity.EnsureTrusted(pipe, ControlProtocol.PipeName, m => _logger.LogError("{Message}", m));

        // Announce as a watcher so the service keeps sending status lines.
        var request = JsonSerializer.Serialize(new ControlRequest { Verb = ControlVerb.SubscribeStatus }, ControlProtocol.Json) + "\n";
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(request), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        var buffer = new byte[8192];
        var length = 0;

        while (await pipe.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false) is var read && read > 0)
        {
            length += read;
            while (ControlProtocol.TryTakeLine(buffer, ref length, out var line))
            {
                var response = Deserialize(line);
                // Lines that parse but carry no Status, such as a subscribe acknowledgement, are
                // ignored and don't mark the link as up.
                if (response?.Status is not null)
                {
                    // A status line arrived, so the link is genuinely up — only now
                    // mark it connected, so a service that never sends status doesn't
                    // read as a dropped link.
                    onConnected();
                    onStatus(response.Status);
                }
            }

            // A status line longer than the 8192-byte buffer ends this connection; SubscribeAsync
            // then reports null and reconnects.
            if (length >= buffer.Length)
            {
                _logger.LogWarning("Control pipe sent an oversized status message; reconnecting");
                return;
            }
        }
    }

    private ControlResponse? Deserialize(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<ControlResponse>(line, ControlProtocol.Json);
        }
        catch (JsonException ex)
        {
            // A malformed line shouldn't kill the subscription.
            _logger.LogDebug(ex, "Ignoring an unreadable control message");
            return null;
        }
    }

    private async Task<ControlResponse?> SendAsync(ControlRequest request, CancellationToken ct)
    {
        var (response, _) = await SendDetailedAsync(request, ct).ConfigureAwait(false);
        return response;
    }

    private async Task<(ControlResponse? Response, ControlPipeFailure Failure)> SendDetailedAsync(ControlRequest request, CancellationToken ct)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            PipeServerIdentity.EnsureTrusted(pipe, ControlProtocol.PipeName, m => _logger.LogError("{Message}", m));

            var json = JsonSerializer.Serialize(request, ControlProtocol.Json) + "\n";
            var bytes = Encoding.UTF8.GetBytes(json);
            await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);

            // One response per request; read until the newline terminator, then stop.
            var buffer = new byte[8192];
            var length = 0;
            // The loop exits either at end of stream or when 8192 bytes have arrived with no
            // newline. Both cases fall through to ConnectionLost.
            while (length < buffer.Length)
            {
                var read = await pipe.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                length += read;
                // Only the first line is used. Any bytes after the newline are discarded, since
                // the pipe is closed on return.
                var newline = Array.IndexOf(buffer, (byte)'\n', 0, length);
                if (newline >= 0)
                {
                    var line = Encoding.UTF8.GetString(buffer, 0, newline);
                    // A JsonException from a malformed answer is caught by the general handler
                    // below and becomes Unknown.
                    var response = JsonSerializer.Deserialize<ControlResponse>(line, ControlProtocol.Json);
                    // A line that deserializes to null, such as a JSON null literal, is reported
                    // as Unknown rather than None.
                    return (response, response is null ? ControlPipeFailure.Unknown : ControlPipeFailure.None);
                }
            }

            // The connection opened but never answered.
            return (null, ControlPipeFailure.ConnectionLost);
        }
        catch (TimeoutException)
        {
            // The pipe name's existence separates the two no-answer stories: a missing
            // name says the service isn't there at all; an existing name says it is
            // there but not accepting control connections.
            var exists = ControlPipeFailures.PipeNameExists();
            _logger.LogWarning(
                "Control pipe request {Verb} timed out after {Timeout}s. The pipe name {Pipe} {Exists}, so the service is {State}.",
                request.Verb, ConnectTimeout.TotalSeconds, ControlProtocol.PipeName,
                exists ? "EXISTS" : "does not exist",
                exists ? "running but not accepting control connections" : "not running");
            // Unreachable means the pipe name exists but no connection was accepted; NoPipe means
            // the name is absent.
            return (null, exists ? ControlPipeFailure.Unreachable : ControlPipeFailure.NoPipe);
        }
        catch (IOException ex)
        {
            // The pipe can vanish for a moment during service startup, teardown, or a busy
            // server instance; every caller handles a missed request locally.
            _logger.LogDebug(ex, "Control pipe request failed");
            return (null, ControlPipeFailure.ConnectionLost);
        }
        catch (Exception ex)
        {
            // A real bug or other OS failure must still be visible in diagnostics.
            _logger.LogWarning(ex, "Unexpected failure talking to the VeldeVia service");
            return (null, ControlPipeFailure.Unknown);
        }
    }
}
