using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace VeldeVia.Engine.Services;

/// <summary>Logs how long a peer took from its creation to each connection state, until stopped.</summary>
internal sealed class ConnectTimer
{
    private readonly RTCPeerConnection peer;
    private readonly ILogger logger;
    private readonly string who;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private int stopped;

    public ConnectTimer(RTCPeerConnection peer, ILogger logger, string who)
    {
        this.peer = peer;
        this.logger = logger;
        this.who = who;
        peer.onconnectionstatechange += OnState;
    }

    /// <summary>Stops the timer; the elapsed milliseconds.</summary>
    public long Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 0)
            peer.onconnectionstatechange -= OnState;
        return clock.ElapsedMilliseconds;
    }

    private void OnState(RTCPeerConnectionState state)
    {
        logger.LogInformation("[host {Host}] Peer {State} {Ms} ms after it was made", who, state, clock.ElapsedMilliseconds);
        if (state is RTCPeerConnectionState.connected or RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
            Stop();
    }
}
