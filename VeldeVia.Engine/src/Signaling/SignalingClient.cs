/*
 * Holds the connection, session and subscriber state for a SignalR signaling client and exposes it
 * through properties and events. Every public event uses custom add/remove accessors that store
 * subscribers in a private delegate field. Those fields change only through the generic AddHandler
 * and RemoveHandler helpers at the end. The helpers use a compare-and-swap loop, so subscriptions
 * made from several threads at once are not lost and need no lock. The recovery members forward
 * straight to the readonly connectionState tracker, which cannot be replaced after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;
using Activity;
using AgentPipeClient;

namespace Signaling
{
    /// <summary>
    /// Client-side WebRTC signaling layer. Connects to the SignalingHub via SignalR.
    /// </summary>
    internal partial class SignalingClient : ISignalingClient, IAsyncDisposable
    {
        /// <summary>
        /// Marked volatile so a thread reading the connection sees the latest reference assigned by
        /// another thread. This gives visibility of the reference only: a null check followed by a
        /// use is still two separate reads that another thread can interleave.
        /// </summary>
        private volatile HubConnection? hubConnection;
        private readonly ILogger<SignalingClient> logger;
        private readonly bool directWebSocketFirst;
        private readonly SignalingTokenCache options;
        private string? sessionId;
        private string? peerId;
        private string? roomCode;
        private bool isJoined;
        private bool isStarted;
        private volatile bool isStopping;
        private string? currentHostKey;
        private string? viewerName;
        private bool requireApproval;
        /// <summary>
        /// Each of these delegate fields backs one public event below, and null means no
        /// subscribers. The event accessors never mutate a delegate in place. They build a new
        /// combined or reduced delegate and swap it in whole, so a copy read earlier keeps its own
        /// invocation list.
        /// </summary>
        private Action<SessionDescriptionDto, string>? offerReceivedHandler;
        private Action<SessionDescriptionDto, string>? answerReceivedHandler;
        private Action<IceCandidateDto, string>? iceCandidateReceivedHandler;
        private Action<string>? peerDisconnectedHandler;
        private Action<string>? viewerJoinedHandler;
        private Action<string, string>? viewerJoinedInfoHandler;
        private Action<JoinAttemptAlertDto>? joinAttemptAlertHandler;
        private Action<JoinGuardAlertDto>? joinGuardAlertHandler;
        private Action<ConnectionApprovalRequestDto>? approvalRequestHandler;
        private Action<int>? approvalWaitHandler;
        private Action<SessionDescriptionDto>? viewerAnswerHandler;
        private Action<IceCandidateDto>? viewerIceCandidateHandler;
        private Action? sessionReadyHandler;
        private Action<string>? joinRejectedHandler;
        private Action? hostTakenHandlers;
        /// <summary>
        /// A single Func&lt;bool&gt; rather than an event. It is set through OwnsDisplayProbe by
        /// plain assignment, so a later assignment replaces the earlier probe.
        /// </summary>
        private Func<bool>? displayProbe;
        private Action<string>? sessionEndedHandler;
        private Action<string>? hostDisconnectedHandler;
        private Action? routeChangedHandlers;
        private Action<SignalingResumeInfo>? viewerResumedHandlers;
        private Action<string>? hostNetworkChangedHandler;
        private Func<bool>? resumableProbe;
        private Action<long>? durationHandler;
        private readonly string serverUrl;
        private HttpConnectionOptions? connectionOptions;
        private HubConnection? previousHubConnection;
        /// <summary>
        /// Volatile so a stop or dispose flag set on one thread is seen promptly by loops or
        /// callbacks running on other threads.
        /// </summary>
        private volatile bool isDisposed;
        private volatile bool isStopped;
        private int attemptCount;
        private int recycleScheduled;
        private long lastHeartbeatTicks;
        private int joinRejectedHandled;
        private long lastActivityTicks;
        private long lastPongTicks;
        private volatile bool isReconnecting;
        private long recoveryStartTicks;
        private readonly ConnectionStateTracker connectionState;
        private long lastNetworkLossTicks;
        private int reconnectPending;
        private volatile string? hostConnectionId;
        private volatile bool isResuming;
        private volatile bool isRejoining;
        private TaskCompletionSource? joinCompletion;
        /// <summary>
        /// Timing limits in milliseconds: 60000 is 60 s, 3000 is 3 s, 4000 is 4 s and 1500 is 1.5
        /// s.
        /// </summary>
        private const int HeartbeatTimeoutMs = 60000;
        private const int PingIntervalMs = 3000;
        private const int MaxPingFailures = 3;
        private const int ReconnectDelayMs = 4000;
        private const int RetryBackoffMs = 1500;
        private Func<bool>? approvalCheck;
        private const int ResumeWindowMs = 10000;
        private bool isPaused;
        private volatile bool serverLacksNetworkNotice;
        private int joinAttempts;
        private int guardTrips;
        private int readyCount;
        /// <summary>
        /// Internal rather than private, so other code in the same assembly can read this retry
        /// limit.
        /// </summary>
        internal const int MaxRetryCount = 12;
        private Action<bool>? hostJoinBlockedHandlers;
        private int hostJoinBlockedState;

        /// <summary>
        /// These four properties read and write their backing fields directly, with no validation
        /// or locking. HostKey and ViewerDisplayName accept null.
        /// </summary>
        public string? HostKey { get => currentHostKey; set => currentHostKey = value; }
        public string? ViewerDisplayName { get => viewerName; set => viewerName = value; }
        public bool ShareHostStatus { get => autoReconnect; set => autoReconnect = value; }
        public bool RequireConnectionApproval { get => requireApproval; set => requireApproval = value; }

        #region Events

        /// <summary>
        /// Every event from here on has the same shape. Add and remove pass the event's own backing
        /// field by ref to AddHandler or RemoveHandler, so concurrent subscribe and unsubscribe
        /// calls on one event cannot overwrite each other.
        /// </summary>
        public event Action<SessionDescriptionDto, string>? OnOfferReceived
        {
            add => AddHandler(ref offerReceivedHandler, value);
            remove => RemoveHandler(ref offerReceivedHandler, value);
        }
        public event Action<SessionDescriptionDto, string>? OnAnswerReceived
        {
            add => AddHandler(ref answerReceivedHandler, value);
            remove => RemoveHandler(ref answerReceivedHandler, value);
        }
        public event Action<IceCandidateDto, string>? OnIceCandidateReceived
        {
            add => AddHandler(ref iceCandidateReceivedHandler, value);
            remove => RemoveHandler(ref iceCandidateReceivedHandler, value);
        }
        /// <summary>Fires when a peer disconnects.</summary>
        public event Action<string>? OnPeerDisconnected
        {
            add => AddHandler(ref peerDisconnectedHandler, value);
            remove => RemoveHandler(ref peerDisconnectedHandler, value);
        }
        /// <summary>Fires when a viewer joins the host's session.</summary>
        public event Action<string>? OnViewerJoined
        {
            add => AddHandler(ref viewerJoinedHandler, value);
            remove => RemoveHandler(ref viewerJoinedHandler, value);
        }
        /// <summary>Host-only: a viewer joined with their display name attached.</summary>
        public event Action<string, string>? OnViewerJoinedInfo
        {
            add => AddHandler(ref viewerJoinedInfoHandler, value);
            remove => RemoveHandler(ref viewerJoinedInfoHandler, value);
        }
        public event Action<JoinAttemptAlertDto>? OnJoinAttemptFailed
        {
            add => AddHandler(ref joinAttemptAlertHandler, value);
            remove => RemoveHandler(ref joinAttemptAlertHandler, value);
        }
        public event Action<JoinGuardAlertDto>? OnJoinGuardTripped
        {
            add => AddHandler(ref joinGuardAlertHandler, value);
            remove => RemoveHandler(ref joinGuardAlertHandler, value);
        }
        /// <summary>
        /// Fires on the HOST when a viewer has requested to join and the host requires
        /// connection approval.
        /// </summary>
        public event Action<ConnectionApprovalRequestDto>? OnConnectionApprovalRequested
        {
            add => AddHandler(ref approvalRequestHandler, value);
            remove => RemoveHandler(ref approvalRequestHandler, value);
        }
        /// <summary>
        /// Fires on the VIEWER when the host's connection approval is pending.
        /// </summary>
        public event Action<int>? OnJoinPendingApproval
        {
            add => AddHandler(ref approvalWaitHandler, value);
            remove => RemoveHandler(ref approvalWaitHandler, value);
        }
        public event Action<SessionDescriptionDto>? OnViewerAnswerReceived
        {
            add => AddHandler(ref viewerAnswerHandler, value);
            remove => RemoveHandler(ref viewerAnswerHandler, value);
        }
        public event Action<IceCandidateDto>? OnViewerIceCandidateReceived
        {
            add => AddHandler(ref viewerIceCandidateHandler, value);
            remove => RemoveHandler(ref viewerIceCandidateHandler, value);
        }
        public event Action? OnSessionReady
        {
            add => AddHandler(ref sessionReadyHandler, value);
            remove => RemoveHandler(ref sessionReadyHandler, value);
        }
        public event Action<string>? OnJoinRejected
        {
            add => AddHandler(ref joinRejectedHandler, value);
            remove => RemoveHandler(ref joinRejectedHandler, value);
        }
        /// <summary>
        /// Fires on the HOST when another connection has become the host identity
        /// for the same session.
        /// </summary>
        public event Action? OnHostSessionTakenByAnother
        {
            add => AddHandler(ref hostTakenHandlers, value);
            remove => RemoveHandler(ref hostTakenHandlers, value);
        }
        /// <summary>Returns true when this process still owns the local display/session surface.</summary>
        public Func<bool>? OwnsDisplayProbe { get => displayProbe; set => displayProbe = value; }
        public event Action<string>? OnSessionEnded
        {
            add => AddHandler(ref sessionEndedHandler, value);
            remove => RemoveHandler(ref sessionEndedHandler, value);
        }

        /// <summary>Fires after the client's own signaling reconnect recovery rejoined an existing session.</summary>
        public event Action<string>? OnRejoinedAfterReconnect
        {
            add => AddHandler(ref hostDisconnectedHandler, value);
            remove => RemoveHandler(ref hostDisconnectedHandler, value);
        }
        public event Action? OnRouteChangedWhileSignalingAlive
        {
            add => AddHandler(ref routeChangedHandlers, value);
            remove => RemoveHandler(ref routeChangedHandlers, value);
        }
        /// <summary>Host: a viewer successfully rejoined a session they were previously in.</summary>
        public event Action<SignalingResumeInfo>? OnViewerSessionResumed
        {
            add => AddHandler(ref viewerResumedHandlers, value);
            remove => RemoveHandler(ref viewerResumedHandlers, value);
        }
        public event Action<string>? HostNetworkChanged
        {
            add => AddHandler(ref hostNetworkChangedHandler, value);
            remove => RemoveHandler(ref hostNetworkChangedHandler, value);
        }
        /// <summary>
        /// Like OwnsDisplayProbe, this is a plain assignment: setting it replaces the stored probe,
        /// and null clears it.
        /// </summary>
        public Func<bool>? ResumablePeerProbe { get => resumableProbe; set => resumableProbe = value; }
        /// <summary>Fires when the client begins an automatic recovery cycle.</summary>
        public event Action<long>? OnRecoveryStarted
        {
            add => AddHandler(ref durationHandler, value);
            remove => RemoveHandler(ref durationHandler, value);
        }

        /// <summary>True while this client is auto-recovering from a previous disconnect.</summary>
        public bool IsRecovering => connectionState.IsActive;

        /// <summary>Records the recovery step currently being attempted.</summary>
        public void NoteRecoveryStep(string step) => connectionState.RecordStep(step);

        /// <summary>Records the most recently known path type for the diagnostic state.</summary>
        public void SetRecoveryPath(string? path) => connectionState.SetPath(path);

        #endregion

        /// <summary>
        /// Lock-free subscribe. It repeatedly combines the last-seen delegate with value and tries
        /// to publish the result, retrying until no other thread changed the field in between.
        /// Example: thread A reads null and builds {a}; thread B publishes {b} first. A's swap then
        /// fails, and A retries, building {b,a} from the delegate it just observed.
        /// </summary>
        private static void AddHandler<T>(ref T? field, T? value) where T : Delegate
        {
            // The loop starts from one plain read. If this read is stale, the compare-and-swap
            // fails and the loop retries.
            T? current = field;
            T? seen;
            do
            {
                seen = current;
                // Delegate.Combine returns value when seen is null, and returns seen when value is
                // null, so adding null leaves the field as it was. Adding the same handler twice
                // puts it in the list twice, and it is then invoked twice.
                T? combined = (T?)Delegate.Combine(seen, value);
                // CompareExchange writes combined only if the field still holds seen, and it
                // always returns the value the field held beforehand. Getting seen back means the
                // write happened. Any other result is the newer delegate, which becomes the base
                // for the next try.
                current = Interlocked.CompareExchange(ref field, combined, seen);
            }
            while (!ReferenceEquals(current, seen));
        }

        /// <summary>
        /// Lock-free unsubscribe using the same retry loop as AddHandler, but building the new list
        /// with Delegate.Remove instead of Combine.
        /// </summary>
        private static void RemoveHandler<T>(ref T? field, T? value) where T : Delegate
        {
            T? current = field;
            T? seen;
            do
            {
                seen = current;
                // Delegate.Remove takes out the last occurrence of value's invocation list. For
                // example, removing a from {a,b,a} leaves {a,b}. If value is absent or null, seen
                // is returned unchanged. Removing the only subscriber yields null, which returns
                // the field to its no-subscribers state.
                T? remaining = (T?)Delegate.Remove(seen, value);
                // A failed swap here means another thread changed the field first. The loop then
                // retries the removal against the newer delegate, so that thread's change is kept.
                current = Interlocked.CompareExchange(ref field, remaining, seen);
            }
            while (!ReferenceEquals(current, seen));
        }
    }
}
