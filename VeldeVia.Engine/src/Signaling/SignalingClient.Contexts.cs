/*
 * Holds the small context objects and background loops a SignalingClient hands to callbacks and
 * tasks; each context class captures an owner and a few values so an owner method can be passed as
 * a parameterless delegate or handler. RunRejoinLoopAsync polls every five seconds to re-join the
 * viewer's session until the recovery ceiling or the idle window runs out. NetworkChangeNotifier
 * and LivenessProbeRunner run after network changes and reset an owner counter or flag in their
 * finally blocks. ConnectionOptionsConfigurer wires hub connection options, including a token
 * provider that records token expiry on the owner. The loops and runners end quietly when
 * stopSource is cancelled or the client is disposed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AgentPipeClient;
using Codec;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Helpers;

namespace Signaling
{
    internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
    {
        /// <summary>
        /// Keeps re-joining the viewer's session while the hub is reachable, until the recovery
        /// ceiling or the idle window runs out.
        /// </summary>
        private async Task RunRejoinLoopAsync()
        {
            // Reset on every poll that finds the hub not connected, so the idle check below
            // measures only the unbroken stretch of connected time since the last disconnect or
            // the loop's start.
            long lastConnectedTicks = Environment.TickCount64;
            // Fixed start point for the recovery ceiling, which, unlike the idle window, keeps
            // counting across hub disconnects.
            long startTicks = Environment.TickCount64;
            int attemptCount = 0;
            try
            {
                while (!stopSource.IsCancellationRequested)
                {
                    // Cancelling stopSource throws OperationCanceledException here, which the
                    // outer catch swallows, ending the loop without the exhausted warning.
                    await Task.Delay(5_000, stopSource.Token);
                    string? rejoinSessionId = sessionId;
                    // A null sessionId ends the loop with no rejection callback.
                    if (rejoinSessionId == null) return;
                    // Checked before the hub state, so the ceiling can end the loop even while the
                    // hub stays unreachable.
                    if (!RecoveryCeiling.Within(startTicks, Environment.TickCount64))
                    {
                        logger.LogWarning(
                            "Viewer re-join of session {SessionId} stopped after {Minutes} min, the recovery ceiling, whatever the hub's state - the host did not come back",
                            rejoinSessionId, 30L);
                        joinRejectedHandler?.Invoke("The remote computer did not come back online.");
                        return;
                    }
                    // While disconnected no join is sent and the idle baseline moves to now; after
                    // a reconnect the idle window starts over from zero.
                    if (hubConnection.State != HubConnectionState.Connected)
                    {
                        lastConnectedTicks = Environment.TickCount64;
                        continue;
                    }
                    // Leaving by break rather than return reaches the exhausted warning and the
                    // rejection callback after the loop.
                    if (!TimeoutRules.IsWithinIdle(Environment.TickCount64 - lastConnectedTicks)) break;

                    attemptCount++;
                    // Cleared before each attempt and read again after the wait below; if it is
                    // still false then, the join is treated as accepted.
                    isDisposed = false;
                    // Snapshot taken before the join is sent, so a later difference in readyCount
                    // shows that a Session ready arrived during this attempt.
                    int joinVersion = Volatile.Read(ref readyCount);
                    logger.LogInformation(
                        "Retrying viewer join of session {SessionId} (attempt {Attempt})", rejoinSessionId, attemptCount);
                    try
                    {
                        isStopped = true;
                        // The join runs on stopSource's token, so stopping the client also
                        // abandons an in-flight join.
                        await JoinSessionInternalAsync(rejoinSessionId, peerId, roomCode, stopSource.Token);
                    }
                    catch (Exception ex)
                    {
                        // A send failure skips the three-second wait and goes straight to the next
                        // five-second poll.
                        logger.LogWarning("Viewer join retry {Attempt} failed to send: {Reason}", attemptCount, ex.Message);
                        continue;
                    }
                    // Gives the hub three seconds to answer the join before isDisposed and
                    // readyCount are inspected.
                    await Task.Delay(3_000, stopSource.Token);
                    if (!isDisposed)
                    {
                        // Compares readyCount with the pre-join snapshot through
                        // TimeoutRules.Negate to choose between keeping the existing peer and
                        // asking for a rebuild.
                        if (!TimeoutRules.Negate(Volatile.Read(ref readyCount) != joinVersion))
                        {
                            logger.LogInformation(
                                "Viewer re-join of session {SessionId} accepted after {Attempts} attempt(s) — Session ready already drove the offer, keeping that peer",
                                rejoinSessionId, attemptCount);
                            return;
                        }
                        logger.LogInformation(
                            "Viewer re-join of session {SessionId} accepted after {Attempts} attempt(s) — rebuilding the peer",
                            rejoinSessionId, attemptCount);
                        // Raised so the peer is rebuilt for the re-joined session, as the log line
                        // above states.
                        hostDisconnectedHandler?.Invoke("the viewer re-joined the session");
                        return;
                    }
                }
                // Reached when the loop is left without returning, such as through the idle-window
                // break.
                logger.LogWarning(
                    "Viewer re-join retries exhausted after {Minutes} min of a reachable hub — the host did not come back", 20);
                joinRejectedHandler?.Invoke("The remote computer did not come back online.");
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                // Runs on every exit, cancellation and disposal included, so guardTrips is zero
                // once the loop ends.
                Interlocked.Exchange(ref guardTrips, 0);
            }
        }

        /// <summary>
        /// Static fields cache delegates built from the single Instance's methods, so a caller can
        /// assign with ??= and reuse one delegate instead of allocating a new one each time.
        /// </summary>
        private sealed class CallbackCache
        {
            public static Func<HttpMessageHandler, HttpMessageHandler>? HandlerIdentity;
            public static Func<GatewayIPAddressInformation, bool>? GatewayFilter;
            public static Func<UnicastIPAddressInformation, bool>? UnicastFilter;
            public static Func<UnicastIPAddressInformation, string>? AddressFormatter;
            public static Func<Task, AggregateException?>? ExceptionSelector;
            public static Func<long>? TickSource;
            public static readonly CallbackCache Instance = new CallbackCache();

            internal HttpMessageHandler Identity(HttpMessageHandler handler) => handler;

            internal bool IsUsableGateway(GatewayIPAddressInformation gateway) =>
                gateway.Address != null
                && !gateway.Address.Equals(IPAddress.Any)
                && !gateway.Address.Equals(IPAddress.IPv6Any);

            /// <summary>
            /// True only for IPv4 addresses; IPv6 unicast entries are filtered out.
            /// </summary>
            internal bool IsIPv4Unicast(UnicastIPAddressInformation address) =>
                address.Address.AddressFamily == AddressFamily.InterNetwork;

            internal string FormatAddress(UnicastIPAddressInformation address) => address.Address.ToString();

            internal AggregateException? GetTaskException(Task task) => task.Exception;

            internal long ReadTickCount() => Environment.TickCount64;
        }

        private sealed class ConstantTokenProvider
        {
            public string? token;

            /// <summary>
            /// Wraps the stored token, possibly null, in a completed task so a fixed value fits the
            /// async token-provider shape.
            /// </summary>
            internal Task<string?> GetTokenAsync() => Task.FromResult(token);
        }

        private sealed class ConnectionOptionsConfigurer
        {
            public SignalingClient owner = null!;
            public HubConnection connection = null!;
            public Func<Task<string?>>? accessTokenProvider;

            internal void ConfigureOptions(HttpConnectionOptions options)
            {
                // The owner keeps a reference to the options object the connection builder passes
                // in.
                owner.connectionOptions = options;
                // The transport flag is true only when eventLog allows retries and the owner does
                // not ask to skip WebSockets.
                ConfigureTransport(options, owner.eventLog.CanRetry && !owner.ShouldSkipWebSocket());
                options.CloseTimeout = Timeouts.StopTimeout;
                // ??= keeps the first delegate made for this configurer, so repeated configuration
                // hands the connection the same provider instance.
                options.AccessTokenProvider = accessTokenProvider ??= GetAccessTokenAsync;
                // The identity delegate returns the handler unchanged, leaving the HTTP pipeline
                // as the client built it.
                options.HttpMessageHandlerFactory = CallbackCache.HandlerIdentity ??= CallbackCache.Instance.Identity;
            }

            /// <summary>
            /// Called by the connection whenever it needs a token; besides returning it, it updates
            /// the owner's expiry ticks and recovering flag.
            /// </summary>
            internal async Task<string?> GetAccessTokenAsync()
            {
                string token = await owner.options.GetAccessTokenAsync();
                DateTime? expiry = JwtExpiry.TryRead(token);
                // Stores the expiry as DateTime ticks, or 0 when TryRead yields null, e.g. for a
                // token with no readable expiry.
                Interlocked.Exchange(ref owner.lastActivityTicks, expiry?.Ticks ?? 0L);
                // SetRecovering receives true exactly when the token is null or empty.
                owner.SetRecovering(string.IsNullOrEmpty(token));
                return token;
            }

            /// <summary>
            /// Passes along the captured connection so the owner's close handler knows which
            /// connection closed.
            /// </summary>
            internal Task HandleConnectionError(Exception? error) => owner.OnConnectionClosed(connection, error);
        }

        private sealed class LivenessProbeRunner
        {
            public int delayMs;
            public SignalingClient owner = null!;

            /// <summary>
            /// Waits the optional delay, then probes; cancellation and disposal end it silently and
            /// any other failure is only logged.
            /// </summary>
            internal async Task RunProbeAsync()
            {
                try
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs, owner.stopSource.Token);
                    }
                    await owner.ProbeAfterNetworkChangeAsync();
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex)
                {
                    owner.logger.LogWarning(ex, "Network-change liveness probe failed unexpectedly");
                }
                finally
                {
                    // Runs on every exit path, so recycleScheduled is back at 0 whether the probe
                    // finished, was cancelled or threw.
                    Interlocked.Exchange(ref owner.recycleScheduled, 0);
                }
            }
        }

        private sealed class HubDisposer
        {
            public Task pendingTask = null!;
            public HubConnection hubConnection = null!;

            /// <summary>
            /// Awaits the pending task first so the hub is not disposed while that task may still
            /// use it; each step swallows its own failure, so a faulted task does not prevent
            /// disposal.
            /// </summary>
            internal async Task DisposeHubAsync()
            {
                try { await pendingTask.ConfigureAwait(false); } catch { }
                try { await hubConnection.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }

        private sealed class RejoinContext
        {
            public SignalingClient owner = null!;
            public string cause = null!;

            /// <summary>
            /// Binds the cause so the owner's reconnect can be started as a parameterless delegate.
            /// </summary>
            internal Task ReconnectAfterAsync() => owner.ReconnectAfterAsync(cause);
        }

        private sealed class ReconnectContext
        {
            public SignalingClient owner = null!;
            public string cause = null!;

            internal async Task<bool> TryReconnectAsync(int attempt, CancellationToken cancellation)
            {
                // An already connected hub needs no attempt, so success is reported at once.
                if (owner.hubConnection.State == HubConnectionState.Connected) return true;

                // Only a connect already in progress is awaited; a disconnected hub skips straight
                // to a fresh wait below.
                bool connected = owner.hubConnection.State == HubConnectionState.Connecting;
                if (connected)
                {
                    // The same variable now holds whether that in-progress connect succeeded.
                    connected = await owner.TryReconnectAsync(cancellation).ConfigureAwait(false);
                }
                if (connected)
                {
                    owner.logger.LogInformation(
                        "Signaling reconnect ({Cause}): a connect already in progress succeeded - nothing to start", cause);
                    return true;
                }

                // Records the attempt number before waiting; the method returns true unless
                // WaitForReconnectAsync throws.
                owner.connectionState.RecordStep($"signaling connect attempt {attempt}");
                await owner.WaitForReconnectAsync(cancellation).ConfigureAwait(false);
                return true;
            }

            internal void LogRetryScheduled(int attempt, TimeSpan delay)
            {
                // The delay is logged in seconds, e.g. a TimeSpan of 1500 ms logs as 1.5.
                owner.logger.LogWarning(
                    "Signaling reconnect attempt {Attempt} in {Delay}s ({Cause}); a usable network-up starts it at once",
                    attempt, delay.TotalSeconds, cause);
            }

            internal void LogRetryFailed(int attempt, Exception error)
            {
                owner.logger.LogWarning("Signaling reconnect attempt {Attempt} failed: {Reason}", attempt, error.Message);
            }
        }

        private sealed class NetworkChangeNotifier
        {
            public SignalingClient owner = null!;
            public string trigger = null!;

            internal async Task NotifyNetworkChangedAsync()
            {
                try
                {
                    while (!owner.stopSource.IsCancellationRequested)
                    {
                        // Asks the watchdog how long until a notice is due: negative means none is
                        // pending, zero means send now.
                        int delay = owner.negotiationWatchdog.MillisecondsUntilDue(Environment.TickCount64);
                        if (delay < 0) return;
                        if (delay > 0)
                        {
                            await Task.Delay(delay, owner.stopSource.Token).ConfigureAwait(false);
                            // Re-reads the due time after waiting, since the watchdog may have
                            // moved it meanwhile.
                            continue;
                        }

                        string? sessionId = owner.sessionId;
                        // Without a session or a connected hub the pending notice is dropped by
                        // resetting the watchdog.
                        if (sessionId == null || owner.hubConnection.State != HubConnectionState.Connected)
                        {
                            owner.negotiationWatchdog.Reset();
                            return;
                        }
                        try
                        {
                            // The hub answers with a bool: true when it accepted the notice, false
                            // when this connection does not hold the host slot.
                            bool accepted = await owner.hubConnection
                                .InvokeAsync<bool>("NotifyHostNetworkChanged", sessionId, owner.stopSource.Token)
                                .ConfigureAwait(false);
                            if (accepted)
                            {
                                owner.logger.LogInformation(
                                    "Told the viewers of session {SessionId} that this host's network changed ({Trigger})",
                                    sessionId, trigger);
                            }
                            else
                            {
                                owner.logger.LogWarning(
                                    "The server refused this host's network-change notice for session {SessionId}: this connection does not hold the host slot",
                                    sessionId);
                            }
                        }
                        catch (HubException ex)
                        {
                            // A HubException means the server lacks this method, so it is not
                            // asked again. The failure is logged only at debug level.
                            owner.serverLacksNetworkNotice = true;
                            owner.logger.LogDebug(
                                "This server cannot pass a host network change on to viewers ({Reason}); they notice it from their own peer, as before 3.5.12",
                                ex.Message);
                        }
                        catch (Exception ex) when (!owner.stopSource.IsCancellationRequested)
                        {
                            // Resets the watchdog so this notice is not retried here; when
                            // stopping, the exception is not caught here and ends in the outer
                            // handlers.
                            owner.negotiationWatchdog.Reset();
                            owner.logger.LogDebug(
                                "The host network-change notice for session {SessionId} failed to send ({Reason}); the next re-join retries it",
                                sessionId, ex.Message);
                        }
                        // At most one send happens per run, whatever its outcome.
                        return;
                    }
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex)
                {
                    owner.logger.LogDebug(ex, "Host network-change notice ended unexpectedly");
                }
                finally
                {
                    // joinAttempts is reset to 0 on every exit from the notifier.
                    Interlocked.Exchange(ref owner.joinAttempts, 0);
                }
            }
        }

        private sealed class ApprovalRelayState
        {
            public string sessionId = null!;
            public SignalingClient owner = null!;

            /// <summary>
            /// Always approves: the captured sessionId is answered with true.
            /// </summary>
            internal Task<bool> RespondAsync() => owner.RespondToConnectionRequestAsync(sessionId, true);
        }
    }
}
