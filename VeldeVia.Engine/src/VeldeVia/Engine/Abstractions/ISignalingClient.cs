using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Abstractions;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The link to the signalling hub. Events carry the sender's or viewer's connection id wherever
/// routing depends on it.
/// </summary>
public interface ISignalingClient : IAsyncDisposable
{
    event Action<SessionDescriptionDto, string /* senderConnectionId */>? OnOfferReceived;

    event Action<SessionDescriptionDto, string /* senderConnectionId */>? OnAnswerReceived;

    event Action<IceCandidateDto, string /* senderConnectionId */>? OnIceCandidateReceived;

    /// <summary>
    /// Tied to the viewer connection id that the join events reported.
    /// </summary>
    event Action<string /* viewerConnectionId */>? OnPeerDisconnected;

    event Action<string /* viewerConnectionId */>? OnViewerJoined;

    /// <summary>
    /// The viewer join with its source.
    /// </summary>
    event Action<string /* viewerConnectionId */, string? /* source */>? OnViewerJoinedInfo;

    event Action<JoinAttemptAlertDto>? OnJoinAttemptFailed;

    /// <summary>
    /// The server's join guard has reacted to failed attempts.
    /// </summary>
    event Action<JoinGuardAlertDto>? OnJoinGuardTripped;

    event Action<ConnectionApprovalRequestDto>? OnConnectionApprovalRequested;

    /// <summary>
    /// Raised while a join waits for the host's approval. It carries an int with no name, so read
    /// its meaning from the code that raises it.
    /// </summary>
    event Action<int> OnJoinPendingApproval;

    event Action<SessionDescriptionDto>? OnViewerAnswerReceived;

    /// <summary>
    /// The viewer's ICE candidates, received on the host side.
    /// </summary>
    event Action<IceCandidateDto>? OnViewerIceCandidateReceived;

    event Action? OnSessionReady;

    event Action<string /* sessionId */>? OnRejoinedAfterReconnect;

    /// <summary>
    /// Raised when the network route changed but the hub connection stayed up. Peers may still need
    /// to recover media.
    /// </summary>
    event Action? OnRouteChangedWhileSignalingAlive;

    event Action<string /* reason */>? OnJoinRejected;

    /// <summary>
    /// Another host took over this session.
    /// </summary>
    event Action? OnHostSessionTakenByAnother;

    /// <summary>
    /// Asked by the client to find out whether this process owns the display. Null means no probe
    /// is set.
    /// </summary>
    Func<bool>? OwnsDisplayProbe { get; set; }

    event Action<string /* sessionId */>? OnSessionEnded;

    event Action<string /* note */>? HostNetworkChanged;

    bool IsInSession { get; }

    /// <summary>
    /// Once this is true, the client should not be reused; ForceRecycleAsync builds a fresh one.
    /// </summary>
    bool IsAbandoned { get; }

    /// <summary>
    /// Whether the signalling hub is currently up.
    /// </summary>
    bool IsHubConnected { get; }

    string? JoinedSessionId { get; }

    string? HostKey { get; set; }

    string? ViewerDisplayName { get; set; }

    bool ShareHostStatus { get; set; }

    bool RequireConnectionApproval { get; set; }

    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Drop and rebuild the signalling client outright.
    /// </summary>
    Task ForceRecycleAsync();

    /// <summary>
    /// Both passwords are optional, so a join can go ahead with neither.
    /// </summary>
    Task JoinSessionAsync(string sessionId, bool isHost, string? password = null,
        string? unattendedPassword = null);

    /// <summary>
    /// The returned count is a number of blocked entries, as reported by the hub.
    /// </summary>
    Task<int> BlockJoinSourceAsync(string source);

    Task<bool> LiftJoinGuardAsync();

    Task UpdateSessionPasswordAsync(string password);

    /// <summary>
    /// Replace the reusable unattended password shown on this host.
    /// </summary>
    Task UpdateUnattendedPasswordAsync(string password);

    Task UpdateRequireApprovalAsync(bool require);

    Task<bool> RespondToConnectionRequestAsync(string viewerConnectionId, bool accept);

    Task DisconnectViewerAsync(string viewerConnectionId);

    /// <summary>
    /// The ...ToViewerAsync sends take an explicit target connection. The sends without a target go
    /// to the session peer.
    /// </summary>
    Task SendOfferToViewerAsync(SessionDescriptionDto offer, string targetConnectionId);

    Task SendAnswerToViewerAsync(SessionDescriptionDto answer, string targetConnectionId);

    Task SendIceCandidateToViewerAsync(IceCandidateDto candidate, string targetConnectionId);

    Task SendOfferAsync(SessionDescriptionDto offer);

    Task SendAnswerAsync(SessionDescriptionDto answer);

    Task SendIceCandidateAsync(IceCandidateDto candidate);

    /// <summary>Host side: a viewer resumed its session.</summary>
    event Action<SignalingResumeInfo>? OnViewerSessionResumed;

    /// <summary>
    /// Whether a live peer is still held for this session, asked when a resume is needed.
    /// </summary>
    Func<bool>? ResumablePeerProbe { get; set; }

    /// <summary>
    /// Carries the recovery start time in epoch milliseconds.
    /// </summary>
    event Action<long /* epoch ms */>? OnRecoveryStarted;

    bool IsRecovering { get; }

    /// <summary>Pipeline steps of the current recovery, for the operator log.</summary>
    void NoteRecoveryStep(string step);

    /// <summary>
    /// Together with NoteRecoveryStep and CompleteRecovery, this should be called only while
    /// IsRecovering is true, and CompleteRecovery closes the recovery.
    /// </summary>
    void SetRecoveryPath(string path);

    void CompleteRecovery(string outcome);
}
