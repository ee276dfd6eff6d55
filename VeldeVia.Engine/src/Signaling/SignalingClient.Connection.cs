/*
 * Owns the SignalR hub connection for this client and keeps it alive. The constructor builds the
 * connection, registering host-side or viewer-side handlers plus common ones, and subscribes to
 * operating-system network events. Two paths lead to recovery: a hub Closed event reaches
 * OnConnectionClosed and then TriggerReconnect, and a network event reaches
 * OnNetworkAddressChanged, which classifies the adapter change and then defers to the reconnect
 * gate or schedules a probe. Several background tasks are started only after an
 * Interlocked.CompareExchange moves an int flag from 0 to 1, so a second request is dropped while
 * the flag stays set. Once stopSource is cancelled, reconnect requests are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;
using VeldeVia.Shared.Helpers;
using Activity;
using Diagnostics;
using IceCandidates;
using AgentPipeClient;

namespace Signaling;

internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
{
    private readonly CancellationTokenSource stopSource = new();
    private bool autoReconnect = true;
    private readonly EventLog eventLog = new();
    private IReadOnlyList<NetworkAdapterInfo> adapters = Array.Empty<NetworkAdapterInfo>();
    private readonly ReconnectGate reconnectGate = new();
    private readonly JoinTracker joinTracker = new();
    private readonly AcceptedViewerTracker acceptedViewers = new();
    private readonly RefusalStore upgradeRefusals = RefusalStore.Instance();
    private readonly NegotiationWatchdog negotiationWatchdog = new();

    public void AddHostJoinBlockedHandler(Action<bool> value)
    {
        // Lock-free add: Delegate.Combine builds a new delegate from the value just read, and
        // CompareExchange publishes it only if the field still holds that value. If another thread
        // swapped the field in between, the loop retries with the newer delegate, so no concurrent
        // add or remove is lost.
        var doomed = hostJoinBlockedHandlers;
        Action<bool> witness;
        do
        {
            witness = doomed;
            var intended = (Action<bool>)Delegate.Combine(witness, value);
            doomed = Interlocked.CompareExchange(ref hostJoinBlockedHandlers, intended, witness);
        } while (!ReferenceEquals(doomed, witness));
    }

    /// <summary>
    /// Mirrors the add loop; Delegate.Remove returns null once the last handler is gone, which
    /// NotifyHostJoinBlocked tolerates through its null-conditional invoke.
    /// </summary>
    public void RemoveHostJoinBlockedHandler(Action<bool> value)
    {
        var doomed = hostJoinBlockedHandlers;
        Action<bool> witness;
        do
        {
            witness = doomed;
            var intended = (Action<bool>)Delegate.Remove(witness, value);
            doomed = Interlocked.CompareExchange(ref hostJoinBlockedHandlers, intended, witness);
        } while (!ReferenceEquals(doomed, witness));
    }

    public void CompleteRecovery(string outcome) => connectionState.Complete(outcome);
    
    // Track if we're currently in a session
    public bool IsInSession => sessionId != null;

    /// <summary>
    /// Only the Connected state counts, so Connecting and Reconnecting both read as not connected.
    /// </summary>
    public bool IsHubConnected => hubConnection.State == HubConnectionState.Connected;

    public string JoinedSessionId => sessionId;

    internal static bool IsLoopbackUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.IsLoopback;
    }

    public SignalingClient(ILogger<SignalingClient> logger, string serverUrl, Func<Task<string>> getAccessToken, bool negotiate = true)
        : this(logger, serverUrl, (IAuthTokenSource)new DelegateAuthTokenSource(getAccessToken), negotiate) { }

    /// <summary>
    /// serverUrl and directWebSocketFirst must be assigned before BuildHubConnection runs, because
    /// it reads both. The adapter list taken at the end becomes the baseline that the first network
    /// event is diffed against.
    /// </summary>
    public SignalingClient(ILogger<SignalingClient> logger, string serverUrl, IAuthTokenSource authTokenSource, bool negotiate = true)
    {
        this.logger = logger;
        directWebSocketFirst = negotiate;
        this.serverUrl = serverUrl;
        options = new SignalingTokenCache(authTokenSource, logger, null);
        connectionState = new ConnectionStateTracker(logger, null);
        connectionState.AddCompletedHandler(ReportDuration);
        hubConnection = BuildHubConnection();
        OnJoinRejected += HandleHostJoinRefused;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        adapters = NetworkAdapters2.GetAdapters();
        this.logger.LogInformation("Network at start: {Adapters}", NetworkAdapters2.DescribeAdapters(adapters));
    }

    private HubConnection BuildHubConnection()
    {
        var configurer = new ConnectionOptionsConfigurer();
        configurer.owner = this;
        string url = serverUrl;
        configurer.connection = new HubConnectionBuilder()
            .WithUrl(url, configurer.ConfigureOptions)
            .Build();

        // The server must send something within 60 s or the client treats the connection as lost;
        // the client itself pings every 5 s.
        configurer.connection.ServerTimeout = TimeSpan.FromSeconds(60);
        configurer.connection.KeepAliveInterval = TimeSpan.FromSeconds(5);

        // The constructor's negotiate argument, stored as directWebSocketFirst, decides the role:
        // true registers host handlers and false registers viewer handlers.
        if (directWebSocketFirst)
            RegisterHostHandlers(configurer.connection);
        else
            RegisterViewerHandlers(configurer.connection);

        RegisterCommonHandlers(configurer.connection);
        configurer.connection.Closed += configurer.HandleConnectionError;
        return configurer.connection;
    }

    private static void ConfigureTransport(HttpConnectionOptions options, bool skipNegotiation)
    {
        options.SkipNegotiation = skipNegotiation;
        // Skipping negotiation requires WebSockets as the only transport; otherwise all three stay enabled.
        options.Transports = skipNegotiation
            ? HttpTransportType.WebSockets
            : HttpTransportType.WebSockets
              | HttpTransportType.ServerSentEvents
              | HttpTransportType.LongPolling;
    }

    /// <summary>
    /// Close events from a connection that has already been replaced are ignored, so a stale
    /// connection cannot start a second recovery.
    /// </summary>
    private Task OnConnectionClosed(HubConnection connection, Exception error)
    {
        if (!ReferenceEquals(connection, hubConnection))
            return Task.CompletedTask;

        bool recycled = ReferenceEquals(connection, previousHubConnection);
        if (error != null && !stopSource.IsCancellationRequested && !recycled)
            logger.LogError(error, "SignalR connection closed unexpectedly");
        else if (error != null)
            logger.LogInformation("SignalR connection closed while this client was stopping or being disposed ({Reason})", error.Message);
        else if (stopSource.IsCancellationRequested)
            logger.LogInformation("SignalR connection closed (this client is being disposed)");
        else if (recycled)
            logger.LogInformation("SignalR connection closed by this process (a recycle restarts it)");
        else
            logger.LogInformation("SignalR connection closed with no error by the server (a token-expiry cut looks exactly like this) - reconnecting");

        // The token cache hears about an unauthorized close before the stop and recycle checks, so
        // it is told even when no reconnect follows.
        if (AuthFailure.IsUnauthorized(error))
            options.HandleUnauthorizedAsync();

        // A close during disposal, or one on the connection being recycled, has its own restart
        // path, so no reconnect is started here.
        if (stopSource.IsCancellationRequested | recycled)
            return Task.CompletedTask;

        string cause = error == null
            ? "the server closed the signaling connection"
            : "the signaling connection dropped (" + error.Message + ")";
        connectionState.Begin(cause);
        TriggerReconnect(cause, true);
        return Task.CompletedTask;
    }

    public bool IsReconnecting() => isReconnecting;

    private void SetRecovering(bool value) => isReconnecting = value;

    /// <summary>
    /// A network coming back is routed through the address-change path to get the same
    /// classification; a network going away is only logged.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs x)
    {
        logger.LogWarning("Network availability changed: {State}. Adapters now: {Adapters}",
            x.IsAvailable ? "AVAILABLE" : "UNAVAILABLE",
            NetworkAdapters2.DescribeAdapters(NetworkAdapters2.GetAdapters()));
        if (x.IsAvailable)
            OnNetworkAddressChanged(sender, EventArgs.Empty);
    }

    /// <summary>
    /// The diff is used only for logging, and ClassifyChange drives the decision. The branch the
    /// code treats as network loss marks the state and refreshes the heartbeat but starts nothing.
    /// </summary>
    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        var now = NetworkAdapters2.GetAdapters();
        var previous = adapters;
        var change = NetworkAdapters2.DiffAdapters(previous, now);
        adapters = now;
        if (change != null)
            logger.LogInformation("Network changed: {Change}. Adapters now: {Adapters}",
                change, NetworkAdapters2.DescribeAdapters(now));
        var tick = Environment.TickCount64;
        var delta = NetworkChangeDetector.ClassifyChange(previous, now);
        if (delta == TaskTrigger.Value1)
        {
            connectionState.Begin("network lost");
            logger.LogInformation("Network lost - the signaling reconnect starts the moment a usable network is back");
            Interlocked.Exchange(ref lastHeartbeatTicks, tick);
            return;
        }
        // Real network changes stamp both tick fields. The host's watchdog is told only while a
        // session is joined.
        if (NetworkChangeDetector.IsNetworkChange(delta))
        {
            Interlocked.Exchange(ref lastNetworkLossTicks, tick);
            Interlocked.Exchange(ref lastHeartbeatTicks, tick);
            connectionState.Begin(NetworkChangeDetector.Describe(delta));
            if (directWebSocketFirst && sessionId != null)
                negotiationWatchdog.NoteNetworkChange(tick);
            // The gate may already have acted on the change by ending a backoff sleep or
            // cancelling an attempt begun on the old network, in which case nothing more is
            // scheduled here; NoChange2 also schedules nothing.
            var restart = reconnectGate.OnNetworkChange(tick);
            if (restart == ReconnectGate.ReconnectAction.EndedBackoff || restart == ReconnectGate.ReconnectAction.CancelledAttempt)
            {
                logger.LogInformation("{Transition}: retrying the signaling connection now instead of waiting out its backoff ({Effect})",
                    NetworkChangeDetector.Describe(delta),
                    restart == ReconnectGate.ReconnectAction.EndedBackoff ? "ended the backoff sleep" : "cancelled an attempt begun on the old network");
                return;
            }
            if (restart == ReconnectGate.ReconnectAction.NoChange2)
                return;
            ScheduleReconnect(0);
            return;
        }
        // Minor changes are debounced against the previous event. If the last one was at tick
        // 10000 and this one is at 11500, the gap of 1500 is under 2000, so the method returns.
        // Exchange still stores 11500, so a burst of events each under 2 s apart keeps being
        // suppressed.
        if (tick - Interlocked.Exchange(ref lastHeartbeatTicks, tick) < 2000)
            return;
        ScheduleReconnect(3000);
    }

    /// <summary>
    /// recycleScheduled admits one probe task at a time; while it is 1, further requests are
    /// dropped, whatever their delay.
    /// </summary>
    private void ScheduleReconnect(int delayMs)
    {
        var runner = new LivenessProbeRunner();
        runner.delayMs = delayMs;
        runner.owner = this;
        if (Interlocked.CompareExchange(ref recycleScheduled, 1, 0) != 0)
            return;
        Task.Run(runner.RunProbeAsync);
    }

    /// <summary>
    /// Lists only adapters that are Up, skipping loopback, in the form "name (virtual) [gateway]:
    /// addresses". Any failure is logged at debug level so the snapshot never throws to its caller.
    /// </summary>
    private void LogAdapterSnapshot()
    {
        try
        {
            var lines = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                var type = nic.NetworkInterfaceType;
                bool isVirtual = type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel
                    || NetworkAdapters.IsVirtualAdapterName(nic.Name, nic.Description);
                if (type == NetworkInterfaceType.Loopback)
                    continue;
                var properties = nic.GetIPProperties();
                bool hasGateway = properties.GatewayAddresses.Any(CallbackCache.Instance.IsUsableGateway);
                var addresses = properties.UnicastAddresses
                    .Where(CallbackCache.Instance.IsIPv4Unicast)
                    .Select(CallbackCache.Instance.FormatAddress);
                lines.Add($"{nic.Name}{(isVirtual ? " (virtual)" : "")}{(hasGateway ? " [gateway]" : "")}: {string.Join(" ", addresses)}");
            }
            logger.LogInformation("Adapters up at network change — {Adapters}", string.Join(" | ", lines));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not snapshot network adapters");
        }
    }

    public static bool IsDisconnected(HubConnectionState state)
    {
        return state == HubConnectionState.Disconnected;
    }

    /// <summary>
    /// Returns true when a reconnect is already running or was started here. It returns false when
    /// the connection is not Disconnected or the client is stopping.
    /// </summary>
    private bool TryRecoverAbandoned(string trigger)
    {
        if (!IsDisconnected(hubConnection.State))
            return false;

        if (stopSource.IsCancellationRequested)
            return false;

        if (reconnectGate.IsRunning())
            return true;

        logger.LogWarning("The signaling connection is Disconnected with no reconnect running ({Trigger}) - restarting explicitly.", trigger);
        connectionState.Begin("the signaling connection was found abandoned by " + trigger);
        TriggerReconnect("the connection was found abandoned by " + trigger, true);
        return true;
    }

    /// <summary>
    /// True only when the connection is down, no reconnect is running and no probe is scheduled.
    /// </summary>
    public bool IsAbandoned => IsDisconnected(hubConnection.State) && !reconnectGate.IsRunning() && Volatile.Read(ref recycleScheduled) == 0;

    public Func<bool> ApprovalCheck { get => approvalCheck; set => approvalCheck = value; }

    /// <summary>
    /// With expiry E and margin M (ResumeTimeout while resuming, otherwise SessionTtl), this turns
    /// true once now reaches E minus M. For example, if E is 60 minutes away and M is 10 minutes,
    /// it stays false for the first 50 minutes. With no expiry it is always false.
    /// </summary>
    internal static bool IsDueForRecycle(DateTime now, DateTime? expiresAt, bool resuming)
    {
        if (expiresAt.HasValue)
            return now >= expiresAt.GetValueOrDefault() - (resuming ? ResumeTimeout : SessionTtl);
        return false;
    }

    /// <summary>
    /// joinRejectedHandled lets only the first rejection start RecoverAsync while the flag stays 1.
    /// </summary>
    private void HandleJoinRejected()
    {
        if (Interlocked.CompareExchange(ref joinRejectedHandled, 1, 0) != 0)
            return;
        Task.Run(RecoverAsync);
    }

    /// <summary>
    /// A deferred request is recorded in reconnectPending before the stop and running checks, so it
    /// stays noted even when no task is started.
    /// </summary>
    private void TriggerReconnect(string cause, bool immediate)
    {
        var context = new RejoinContext();
        context.owner = this;
        context.cause = cause;
        if (!immediate)
            Interlocked.Exchange(ref reconnectPending, 1);

        if (stopSource.IsCancellationRequested)
            return;

        // A cause arriving while the gate reports a running reconnect is folded into that run
        // rather than starting a parallel one.
        if (reconnectGate.IsRunning())
        {
            logger.LogDebug("Reconnect already running; {Cause} joins it", cause);
            return;
        }
        Task.Run(context.ReconnectAfterAsync);
    }

    /// <summary>
    /// A stored refusal for this URL sends the client straight to negotiation. isPaused limits the
    /// log line to one per client.
    /// </summary>
    private bool ShouldSkipWebSocket()
    {
        DateTime? refusedAt = upgradeRefusals.GetRefusedAt(serverUrl);
        if (!refusedAt.HasValue)
            return false;

        if (!isPaused)
        {
            isPaused = true;
            logger.LogInformation("Skipping the direct WebSocket connect: this server refused the upgrade at {RefusedAt:u} (remembered for {Hours} h) - negotiating first",
                refusedAt.Value, (int)RefusalStore.EntryLifetime.TotalHours);
        }
        return true;
    }

    /// <summary>
    /// With negotiation skipped, SignalR receives no connection id, so the placeholder text keeps
    /// log lines readable.
    /// </summary>
    private string GetConnectionId()
    {
        return hubConnection.ConnectionId ?? "(direct WebSocket: the id is not exposed to the client)";
    }

    private void TryNotifyNetworkChanged(string trigger)
    {
        var notifier = new NetworkChangeNotifier();
        notifier.owner = this;
        notifier.trigger = trigger;
        // Only a server that has not refused the network-change notice is told, and only when
        // the watchdog asks for a probe; joinAttempts then admits one resume task at a time.
        if (!directWebSocketFirst || serverLacksNetworkNotice || !negotiationWatchdog.ShouldProbe())
            return;
        if (Interlocked.CompareExchange(ref joinAttempts, 1, 0) != 0)
            return;
        Task.Run(notifier.NotifyNetworkChangedAsync);
    }

    private void RecycleAfterUnansweredRejoin(string session, string cause)
    {
        logger.LogWarning("Re-join of session {SessionId} after {Cause} got no answer within {Seconds} s - dropping this signaling connection and re-joining on a new one",
            session, cause, (int)Timeouts.ReconnectTimeout.TotalSeconds);
        connectionState.Begin("re-join unanswered, connection recycled");
        Task.Run(RecycleAfterRejoinAsync);
    }

    private Task CreateJoinCompletion()
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
        // thread completes the join. Each call replaces the stored completion, so only the newest
        // one can be completed through the field.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        joinCompletion = completion;
        return completion.Task;
    }

    /// <summary>
    /// guardTrips lets one rejoin loop run at a time.
    /// </summary>
    private void StartPendingRecycle()
    {
        if (Interlocked.CompareExchange(ref guardTrips, 1, 0) != 0)
            return;
        Task.Run(RunRejoinLoopAsync);
    }

    /// <summary>
    /// Subscribers hear only transitions: reporting true twice in a row invokes them once. If one
    /// subscriber throws, the exception is logged, and any subscribers after it in the multicast
    /// list are not called for that transition.
    /// </summary>
    private void NotifyHostJoinBlocked(bool blocked)
    {
        int state = blocked ? 1 : 0;
        if (Interlocked.Exchange(ref hostJoinBlockedState, state) == state)
            return;
        try
        {
            hostJoinBlockedHandlers?.Invoke(blocked);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "A host-join-blocked subscriber failed");
        }
    }

    /// <summary>
    /// attemptCount serves here as a one-task flag guarding RetryHostJoinAsync.
    /// </summary>
    private void StartReconnectLoop()
    {
        if (Interlocked.CompareExchange(ref attemptCount, 1, 0) != 0)
            return;
        Task.Run(RetryHostJoinAsync);
    }

    /// <summary>
    /// Hub method names must match the server's strings exactly, and the type arguments must match
    /// the arguments the server sends, or the message is not dispatched.
    /// </summary>
    private void RegisterHostHandlers(HubConnection connection)
    {
        logger.LogDebug("Registering host-side SignalR handlers");
        connection.On<string, string>("ReceiveOffer", OnViewerOffer);
        connection.On<string, string>("ReceiveAnswer", OnViewerAnswer);
        connection.On<IceCandidateDto, string>("ReceiveIceCandidate", OnIceCandidateFromViewer);
        connection.On<string>("ViewerJoined", OnHubViewerJoined);
        connection.On<string, string>("ViewerJoinedInfo", OnViewerIdentity);
        connection.On<string>("ViewerSignalingLost", OnViewerSignalingLost);
        connection.On<string, string>("ViewerResumed", OnViewerResumed);
        connection.On<JoinAttemptAlertDto>("JoinAttemptFailed", OnHubJoinAttemptFailed);
        connection.On<JoinGuardAlertDto>("JoinGuardTripped", OnJoinGuardEngaged);
        connection.On<ConnectionApprovalRequestDto>("ConnectionApprovalRequested", OnApprovalRequested);
        connection.On<string>("PeerDisconnected", OnHubPeerDisconnected);
    }

    private void RegisterViewerHandlers(HubConnection connection)
    {
        logger.LogDebug("Registering viewer-side SignalR handlers");
        connection.On<string>("ReceiveAnswer", OnHubAnswerReceived);
        connection.On<IceCandidateDto>("ReceiveIceCandidate", OnViewerIceCandidate);
        connection.On<string>("PeerDisconnected", OnHostDisconnected);
        connection.On<string>("HostNetworkChanged", OnHostNetworkChanged);
        connection.On<string>("SessionEnded", OnHubSessionEnded);
    }

    /// <summary>
    /// These messages are handled in both roles, so both the host and the viewer registration are
    /// followed by this call.
    /// </summary>
    private void RegisterCommonHandlers(HubConnection connection)
    {
        connection.On("SessionReady", OnHubSessionReady);
        connection.On<int>("JoinPendingApproval", OnApprovalWait);
        connection.On<string>("JoinRejected", OnHubJoinRejected);
    }
}
