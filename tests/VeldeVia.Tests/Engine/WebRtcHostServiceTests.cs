using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;
using Signaling;
using Streaming.Host;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

/// <summary>
/// The host service's own rules, driven as the program drives it: viewers offer through signaling
/// and talk over the control channel of a peer on 127.0.0.1 (SIPSorcery stand-in).
/// </summary>
public sealed class WebRtcHostServiceTests : IAsyncLifetime
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
    private readonly FakeSignaling signaling = new();
    private readonly List<RTCPeerConnection> viewerPeers = new();
    private WebRtcHostService host = null!;

    public Task InitializeAsync()
    {
        var settings = new SettingsService(Path.Combine(Path.GetTempPath(), "veldevia-host-" + Guid.NewGuid().ToString("N") + ".json"));
        host = new WebRtcHostService(signaling, new ScreenCaptureService(NullLogger<ScreenCaptureService>.Instance),
            new InputSimulator(NullLogger<InputSimulator>.Instance), settings, Array.Empty<RtcIceServer>(), NullLogger.Instance);
        return host.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        foreach (var peer in viewerPeers)
            peer.Dispose();
    }

    [Fact]
    public async Task DisconnectedViewerLeavesTheConnectedList()
    {
        await OfferAsync("viewer-1");
        await OfferAsync("viewer-2");
        Assert.Equal(new[] { "viewer-1", "viewer-2" }, host.GetConnectedViewers().Select(v => v.ViewerId).OrderBy(id => id));

        host.DisconnectViewer("viewer-1");

        Assert.Equal(new[] { "viewer-2" }, host.GetConnectedViewers().Select(v => v.ViewerId));
        Assert.Contains("viewer-1", signaling.Disconnected);
    }

    [Fact]
    public async Task InputGrantNeedsAnIdentifiedViewerAndAKnownInput()
    {
        Assert.False(host.TrySetViewerInput("nobody", "keyboard", false, out string? error));
        Assert.NotEmpty(error);

        var control = await ConnectAsync("viewer-1");
        Assert.False(host.TrySetViewerInput("viewer-1", "keyboard", false, out error));
        Assert.NotEmpty(error);

        await control.SendControlAsync(ControlMessageKind.ViewerIdentity, new ViewerIdentityDto { AppId = "123456789", DisplayName = "Ann" });
        await WaitUntil(() => host.TrySetViewerInput("viewer-1", "keyboard", false, out _));
        Assert.True(host.TrySetViewerInput("viewer-1", "keyboard", false, out error));
        Assert.Null(error); // the client reads a null error as success

        ConnectedViewerInfo viewer = Assert.Single(host.GetConnectedViewers());
        Assert.False(viewer.KeyboardEnabled);
        Assert.True(viewer.MouseEnabled);
        Assert.False(host.TrySetViewerInput("viewer-1", "joystick", false, out error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void ViewerIsEncodedByTheLaneItIsOn()
    {
        var lean = host.LaneEncoderFor(new Codec.WebRtcSession { LastState = 0 });
        var fuller = host.LaneEncoderFor(new Codec.WebRtcSession { LastState = 1 });

        Assert.NotSame(lean, fuller);
        Assert.Same(lean, host.LaneEncoderFor(new Codec.WebRtcSession()));
        Assert.Same(fuller, host.LaneEncoderFor(new Codec.WebRtcSession { LastState = 5 }));
    }

    /// <summary>A viewer peer offers through signaling; returns once the host has answered.</summary>
    private async Task<RTCPeerConnection> OfferAsync(string viewerId)
    {
        var peer = new RTCPeerConnection(null);
        viewerPeers.Add(peer);
        var offer = peer.createOffer();
        await peer.setLocalDescription(offer);
        signaling.Offer(new SessionDescriptionDto { Type = "offer", Sdp = offer.sdp }, viewerId);
        SessionDescriptionDto answer = await WaitFor(() => signaling.Answers.TryGetValue(viewerId, out var a) ? a : null);
        peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.Sdp });
        return peer;
    }

    /// <summary>A viewer that offers with a control channel; returns it once open.</summary>
    private async Task<ControlChannel> ConnectAsync(string viewerId)
    {
        var peer = new RTCPeerConnection(null);
        viewerPeers.Add(peer);
        RTCDataChannel data = await peer.createDataChannel(ControlChannel.Label);
        var control = new ControlChannel(data, NullLogger.Instance, ControlChannel.Label);
        var offer = peer.createOffer();
        await peer.setLocalDescription(offer);
        signaling.Offer(new SessionDescriptionDto { Type = "offer", Sdp = offer.sdp }, viewerId);
        SessionDescriptionDto answer = await WaitFor(() => signaling.Answers.TryGetValue(viewerId, out var a) ? a : null);
        peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.Sdp });
        await WaitUntil(() => control.IsOpen);
        return control;
    }

    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow + Patience;
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(20);
        }
        throw new TimeoutException();
    }

    private static async Task WaitUntil(Func<bool> probe)
        => await WaitFor(() => probe() ? string.Empty : null);

    /// <summary>Signaling as the host service sees it, with the viewers' side played by the test.</summary>
#pragma warning disable CS0067 // the host service listens to the events it needs; the rest are never raised here
    private sealed class FakeSignaling : ISignalingClient
    {
        public System.Collections.Concurrent.ConcurrentDictionary<string, SessionDescriptionDto> Answers { get; } = new();
        public System.Collections.Concurrent.ConcurrentBag<string> Disconnected { get; } = new();

        public void Offer(SessionDescriptionDto offer, string viewerId) => OnOfferReceived?.Invoke(offer, viewerId);

        public event Action<SessionDescriptionDto, string>? OnOfferReceived;
        public event Action<SessionDescriptionDto, string>? OnAnswerReceived;
        public event Action<IceCandidateDto, string>? OnIceCandidateReceived;
        public event Action<string>? OnPeerDisconnected;
        public event Action<string>? OnViewerJoined;
        public event Action<string, string?>? OnViewerJoinedInfo;
        public event Action<JoinAttemptAlertDto>? OnJoinAttemptFailed;
        public event Action<JoinGuardAlertDto>? OnJoinGuardTripped;
        public event Action<ConnectionApprovalRequestDto>? OnConnectionApprovalRequested;
        public event Action<int> OnJoinPendingApproval = delegate { };
        public event Action<SessionDescriptionDto>? OnViewerAnswerReceived;
        public event Action<IceCandidateDto>? OnViewerIceCandidateReceived;
        public event Action? OnSessionReady;
        public event Action<string>? OnRejoinedAfterReconnect;
        public event Action? OnRouteChangedWhileSignalingAlive;
        public event Action<string>? OnJoinRejected;
        public event Action? OnHostSessionTakenByAnother;
        public event Action<string>? OnSessionEnded;
        public event Action<string>? HostNetworkChanged;
        public event Action<SignalingResumeInfo>? OnViewerSessionResumed;
        public event Action<long>? OnRecoveryStarted;
        public Func<bool>? OwnsDisplayProbe { get; set; }
        public Func<bool>? ResumablePeerProbe { get; set; }
        public bool IsInSession => true;
        public bool IsAbandoned => false;
        public bool IsHubConnected => true;
        public string? JoinedSessionId => "123456789";
        public string? HostKey { get; set; }
        public string? ViewerDisplayName { get; set; }
        public bool ShareHostStatus { get; set; }
        public bool RequireConnectionApproval { get; set; }
        public bool IsRecovering => false;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ForceRecycleAsync() => Task.CompletedTask;
        public Task JoinSessionAsync(string sessionId, bool isHost, string? password = null, string? unattendedPassword = null) => Task.CompletedTask;
        public Task<int> BlockJoinSourceAsync(string source) => Task.FromResult(0);
        public Task<bool> LiftJoinGuardAsync() => Task.FromResult(false);
        public Task UpdateSessionPasswordAsync(string password) => Task.CompletedTask;
        public Task UpdateUnattendedPasswordAsync(string password) => Task.CompletedTask;
        public Task UpdateRequireApprovalAsync(bool require) => Task.CompletedTask;
        public Task<bool> RespondToConnectionRequestAsync(string viewerConnectionId, bool accept) => Task.FromResult(accept);
        public Task DisconnectViewerAsync(string viewerConnectionId)
        {
            Disconnected.Add(viewerConnectionId);
            return Task.CompletedTask;
        }
        public Task SendOfferToViewerAsync(SessionDescriptionDto offer, string targetConnectionId) => Task.CompletedTask;
        public Task SendAnswerToViewerAsync(SessionDescriptionDto answer, string targetConnectionId)
        {
            Answers[targetConnectionId] = answer;
            return Task.CompletedTask;
        }
        public Task SendIceCandidateToViewerAsync(IceCandidateDto candidate, string targetConnectionId) => Task.CompletedTask;
        public Task SendOfferAsync(SessionDescriptionDto offer) => Task.CompletedTask;
        public Task SendAnswerAsync(SessionDescriptionDto answer) => Task.CompletedTask;
        public Task SendIceCandidateAsync(IceCandidateDto candidate) => Task.CompletedTask;
        public void NoteRecoveryStep(string step) { }
        public void SetRecoveryPath(string path) { }
        public void CompleteRecovery(string outcome) { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
#pragma warning restore CS0067
}
