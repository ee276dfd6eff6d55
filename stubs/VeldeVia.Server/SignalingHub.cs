// Stands in for the VeldeVia server: the signaling hub at /hubs/signaling, with the methods the
// engine's SignalingClient invokes. Hosts join under their App ID with their passwords; viewers
// join with one of them, are admitted (or held for the host's approval) and get their offers,
// answers and ICE candidates relayed to and from the host.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace VeldeVia.Server;

internal sealed class SignalingHub(SessionState state) : Hub
{
    private string Me => Context.ConnectionId;

    public override Task OnConnectedAsync()
    {
        state.Connect(Me, Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "unknown");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception) => state.DisconnectAsync(Me);

    public Task JoinSession(string sessionId, bool isHost, string? password, string? key) =>
        state.JoinAsync(Me, new(sessionId, isHost, password, key, null, null, true, null, false));

    public Task JoinSessionV2(string sessionId, bool isHost, string? password, string? key, string? hostKey,
        string? displayName, bool shareHostStatus) =>
        state.JoinAsync(Me, new(sessionId, isHost, password, key, hostKey, displayName, shareHostStatus, null, false));

    public Task JoinSessionV3(string sessionId, bool isHost, string? password, string? key, string? hostKey,
        string? displayName, bool shareHostStatus, string? appVersion) =>
        state.JoinAsync(Me, new(sessionId, isHost, password, key, hostKey, displayName, shareHostStatus, appVersion, false));

    public Task JoinSessionV4(string sessionId, bool isHost, string? password, string? key, string? hostKey,
        string? displayName, bool shareHostStatus, string? appVersion, bool requireApproval) =>
        state.JoinAsync(Me, new(sessionId, isHost, password, key, hostKey, displayName, shareHostStatus, appVersion, requireApproval));

    public Task SendOffer(string sdp) => state.RelayAsync(Me, "ReceiveOffer", sdp, null);

    public Task SendAnswer(string sdp) => state.RelayAsync(Me, "ReceiveAnswer", sdp, null);

    public Task SendIceCandidate(JsonElement candidate) => state.RelayAsync(Me, "ReceiveIceCandidate", candidate, null);

    public Task SendOfferToViewer(string sdp, string viewerId) => state.RelayAsync(Me, "ReceiveOffer", sdp, viewerId);

    public Task SendAnswerToViewer(string sdp, string viewerId) => state.RelayAsync(Me, "ReceiveAnswer", sdp, viewerId);

    public Task SendIceCandidateToViewer(JsonElement candidate, string viewerId) =>
        state.RelayAsync(Me, "ReceiveIceCandidate", candidate, viewerId);

    public Task<bool> RespondToConnectionRequest(string viewerId, bool approved) => state.RespondAsync(Me, viewerId, approved);

    public Task DisconnectViewer(string viewerId) => state.DisconnectViewerAsync(Me, viewerId);

    public Task<int> BlockJoinSource(string sessionId, string source) => state.BlockJoinSourceAsync(Me, sessionId, source);

    public Task<bool> LiftJoinGuard(string sessionId) => state.LiftJoinGuardAsync(Me, sessionId);

    // The session id names the host's own session; the caller's connection decides which one changes.
    public Task UpdateSessionPassword(string sessionId, string password) => state.UpdatePasswordAsync(Me, password, false);

    public Task UpdateUnattendedPassword(string sessionId, string password) => state.UpdatePasswordAsync(Me, password, true);

    public Task UpdateRequireApproval(string sessionId, bool require) => state.UpdateRequireApprovalAsync(Me, require);

    public Task Ping() => Task.CompletedTask;

    public Task<bool> NotifyHostNetworkChanged(string sessionId) => state.NotifyHostNetworkChangedAsync(Me, sessionId);

    public Task<bool> EnableViewerResume() => state.EnableViewerResumeAsync(Me);

    public Task<string?> GetViewerResumeToken() => state.GetViewerResumeTokenAsync(Me);

    public Task<ViewerResumeResult> ResumeViewerSession(string sessionId, string? password, string? displayName,
        string? appVersion, string? previousToken, bool peerKept) =>
        state.ResumeViewerAsync(Me, sessionId, displayName, previousToken, peerKept);
}
