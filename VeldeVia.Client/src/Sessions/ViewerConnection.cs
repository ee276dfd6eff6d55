using System.Text.Json;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Sessions;

/// <summary>
/// One outbound viewing session: the signaling link and the WebRTC viewer service built for a
/// host, and the window that shows it.
/// </summary>
internal sealed class ViewerConnection
{
    public ViewerConnection(ISignalingClient signaling, IWebRtcViewerService webRtcViewerService, ViewerWindow window, string hostId, ViewerIdentityDto identity)
        : this(signaling, webRtcViewerService, hostId, identity)
    {
        Window = window;
    }

    /// <summary>The session without its window (the window is a WPF type, which tests cannot load).</summary>
#pragma warning disable CS8618 // Window: only the constructor above sets it.
    internal ViewerConnection(ISignalingClient signaling, IWebRtcViewerService webRtcViewerService, string hostId, ViewerIdentityDto identity)
    {
        Signaling = signaling;
        WebRtcViewerService = webRtcViewerService;
        HostId = hostId;

        // Each control channel, once ready, carries who this viewer is to the host (its per-viewer
        // input rights are kept by App ID), and brings the host's wakeable MACs back.
        webRtcViewerService.ControlChannelReady += channel => _ = channel.SendControlAsync(ControlMessageKind.ViewerIdentity, identity);
        webRtcViewerService.ControlChannelOpened += channel => channel.ControlReceived += OnHostControl;

        // The peer is built at once; the host's "session ready" (after the join, and again after
        // a re-join) starts it once it is built. The service decides itself whether a repeat is a
        // duplicate.
        _peerBuilt = webRtcViewerService.InitializeAsync();
        signaling.OnSessionReady += StartConnection;
    }
#pragma warning restore CS8618

    private readonly Task _peerBuilt;

    private void StartConnection() =>
        _peerBuilt.ContinueWith(_ => WebRtcViewerService.StartConnection(), TaskContinuationOptions.ExecuteSynchronously);

    /// <summary>
    /// The host's MAC addresses: the first is kept for this host in the recent-hosts store (an empty
    /// list takes back one handed out before).
    /// </summary>
    private void OnHostControl(ControlEnvelope envelope)
    {
        if (envelope.Kind != ControlMessageKind.HostNetworkInfo || string.IsNullOrEmpty(envelope.PayloadJson)) return;
        var info = JsonSerializer.Deserialize<HostNetworkInfoDto>(envelope.PayloadJson, ControlChannel.PayloadJson);
        if (RecentHostsStore.SetMacAddress(HostId, info?.MacAddresses.FirstOrDefault()) == RecentHostsStore.MacSaveResult.Saved)
            HostMacSaved?.Invoke();
    }

    /// <summary>The host's MAC address for Wake-on-LAN was stored or cleared: the host lists show it.</summary>
    public event Action? HostMacSaved;

    /// <summary>Tells two windows to the same host apart (the Hosts tab's card key).</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    public string HostId { get; }

    public RtcConnectionState State { get; set; } = RtcConnectionState.New;

    public DateTime ConnectedAtUtc { get; } = DateTime.UtcNow;

    public ViewerWindow Window { get; }

    public ISignalingClient Signaling { get; }

    public IWebRtcViewerService WebRtcViewerService { get; }

    /// <summary>Leaves the session: the media first, then the signaling link that carried it.</summary>
    public async Task CloseAsync()
    {
        Signaling.OnSessionReady -= StartConnection;
        await WebRtcViewerService.DisposeAsync();
        await Signaling.DisposeAsync();
    }
}
