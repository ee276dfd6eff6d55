using System.Net;
using SIPSorcery.Net;
using Streaming.Host;

namespace IceCandidates;

/// <summary>
/// Counts what arrives on one peer's media path: RTP packets and bytes, and whether the DTLS
/// transport could be watched at all. Reports go to the connect and stall logs.
/// </summary>
internal sealed class MediaPathMonitor
{
    private readonly RTCPeerConnection peer;
    private readonly long createdAt = Environment.TickCount64;
    private long rtpPackets;
    private long rtpBytes;
    private long lastRtpAt;
    private long dtlsProgressAt;
    private bool dtlsWatched;
    private volatile bool attached;

    private MediaPathMonitor(RTCPeerConnection peer)
    {
        this.peer = peer;
        peer.OnRtpPacketReceived += OnRtp;
        attached = true;
    }

    public static MediaPathMonitor Create(RTCPeerConnection peer) => new(peer);

    /// <summary>Watches the peer's DTLS transport when the stack lets it be reached.</summary>
    public void BeginDtlsAttach(RTCPeerConnection connection)
    {
        if (DtlsHandleAccess.GetPendingTransport(connection) != null)
        {
            dtlsWatched = true;
            Interlocked.Exchange(ref dtlsProgressAt, Environment.TickCount64);
        }
    }

    /// <summary>The tick of the last DTLS progress seen, 0 when none.</summary>
    public long GetDtlsBytes() => Interlocked.Read(ref dtlsProgressAt);

    /// <summary>The RTP bytes received so far.</summary>
    public long GetRtpBytes() => Interlocked.Read(ref rtpBytes);

    public string BuildReport()
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref lastRtpAt);
        string rtp = last == 0
            ? "no rtp received"
            : $"rtp in {Interlocked.Read(ref rtpPackets)} pkt / {Interlocked.Read(ref rtpBytes)} B, last {now - last} ms ago";
        return $"wire: {rtp}; dtls {(dtlsWatched ? "watched" : "not observable")}; {now - createdAt} ms since the peer was made";
    }

    public string FormatStatistics(string when) => $"media path at {when}: {BuildReport()}";

    /// <summary>Stops counting; the counts stay readable.</summary>
    public void Detach()
    {
        if (!attached)
            return;
        attached = false;
        peer.OnRtpPacketReceived -= OnRtp;
    }

    public void Close() => Detach();

    private void OnRtp(IPEndPoint from, SDPMediaTypesEnum media, RTPPacket packet)
    {
        Interlocked.Increment(ref rtpPackets);
        Interlocked.Add(ref rtpBytes, packet.Payload?.Length ?? 0);
        Interlocked.Exchange(ref lastRtpAt, Environment.TickCount64);
    }
}
