// Stand-in for SIPSorcery.Net's RTCPeerConnection. No WebRTC stack is rebuilt: a peer is a UDP
// socket on 127.0.0.1 that its SDP and its one host candidate name. Once it has its own
// description and knows the other end's socket (from the other end's description or candidate),
// it greets that socket every 200 ms; the first datagram back makes it connected. No ICE checks,
// no DTLS or SRTP, no SCTP, no congestion control. A peer that hears nothing for 5 s is
// disconnected; one whose other end is disposed is closed.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.Net;

public class RTCPeerConnection : RTPSession
{
    private const int TickMs = 200;
    private const long SilenceMs = 5000;
    private const int MaxPart = 60000;

    private readonly object _gate = new();
    private readonly ConcurrentDictionary<uint, RTCDataChannel> _channels = new();
    private readonly Timer _timer;
    private bool _localDescriptionSet;
    private long _lastHeard;

    /// <summary>The configuration (ICE servers, relay policy) means nothing on loopback and is not kept.</summary>
    public RTCPeerConnection(RTCConfiguration? configuration, int bindPort = 0, object? unusedOptions = null, bool unusedFlag = false)
        : base(bindPort)
    {
        _timer = new Timer(_ => Tick(), null, TickMs, TickMs);
        _ = Task.Run(ReceiveAsync);
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public RTCIceConnectionState iceConnectionState { get; private set; } = RTCIceConnectionState.@new;

    public RTCSctpTransport sctp { get; } = new();

    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceCandidate>? onicecandidate;
    /// <summary>Never raised: the one loopback candidate cannot fail.</summary>
    public event Action<RTCIceCandidate, string>? onicecandidateerror { add { } remove { } }
    public event Action<RTCDataChannel>? ondatachannel;

    public RTCSessionDescriptionInit createOffer(object? options = null) => Describe(RTCSdpType.offer);

    public RTCSessionDescriptionInit createAnswer(object? options = null) => Describe(RTCSdpType.answer);

    /// <summary>Gathers the one host candidate: the peer's own socket.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _localDescriptionSet = true;
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        onicecandidate?.Invoke(new RTCIceCandidate
        {
            candidate = $"candidate:1 1 udp 2130706431 {LocalEndPoint.Address} {LocalEndPoint.Port} typ host",
            sdpMid = "0",
        });
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        return Task.CompletedTask;
    }

    /// <summary>Takes the other end's socket from c= and m=, and its sending track from a=ssrc.</summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        string sdp = description.sdp ?? string.Empty;
        Match address = Regex.Match(sdp, @"^c=IN IP4 (\S+)", RegexOptions.Multiline);
        Match media = Regex.Match(sdp, @"^m=\S+ (\d+) ", RegexOptions.Multiline);
        if (!address.Success || !media.Success || !IPAddress.TryParse(address.Groups[1].Value, out IPAddress? ip))
            return SetDescriptionResultEnum.Error;

        Match ssrc = Regex.Match(sdp, @"^a=ssrc:(\d+)", RegexOptions.Multiline);
        MediaStreamTrack? local = VideoStream?.LocalTrack;
        if (ssrc.Success && local != null)
        {
            var status = local.Status == MediaStreamStatusEnum.SendOnly ? MediaStreamStatusEnum.RecvOnly : MediaStreamStatusEnum.SendOnly;
            VideoStream!.RemoteTrack = new MediaStreamTrack(local.Format, status) { Ssrc = uint.Parse(ssrc.Groups[1].Value) };
        }
        Remote = new IPEndPoint(ip, int.Parse(media.Groups[1].Value));
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>A udp candidate names the other end's socket; any other line is ignored.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        string[] tokens = (candidate.candidate ?? string.Empty).Replace("candidate:", string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length > 5 && tokens[2].Equals("udp", StringComparison.OrdinalIgnoreCase)
            && IPAddress.TryParse(tokens[4], out IPAddress? ip) && int.TryParse(tokens[5], out int port))
            Remote = new IPEndPoint(ip, port);
    }

    /// <summary>There is no ICE to restart: the socket pair stays as it is.</summary>
    public void restartIce()
    {
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(this, (uint)Random.Shared.Next(), label);
        _channels[channel.Id] = channel;
        if (connectionState == RTCPeerConnectionState.connected)
            AnnounceChannels();
        return Task.FromResult(channel);
    }

    public override void Dispose()
    {
        if (connectionState != RTCPeerConnectionState.closed)
            Send(new[] { Bye });
        Close();
        base.Dispose();
    }

    internal void SendChannelData(uint id, byte[] data, int offset, int length)
    {
        // A message is sent in parts of at most MaxPart bytes; the last part carries a 1.
        do
        {
            int part = Math.Min(length, MaxPart);
            var datagram = new byte[6 + part];
            datagram[0] = ChannelData;
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(1), id);
            datagram[5] = (byte)(part == length ? 1 : 0);
            Buffer.BlockCopy(data, offset, datagram, 6, part);
            Send(datagram);
            offset += part;
            length -= part;
        }
        while (length > 0);
    }

    protected override void OnDatagram(byte[] datagram, IPEndPoint from)
    {
        if (!_localDescriptionSet)
            return;
        Volatile.Write(ref _lastHeard, Environment.TickCount64);
        if (connectionState is RTCPeerConnectionState.connecting or RTCPeerConnectionState.disconnected)
            Connected();

        uint id = datagram.Length >= 5 ? BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(1)) : 0;
        RTCDataChannel? channel;
        switch (datagram[0])
        {
            case Hello:
                Send(new[] { HelloAck });
                break;
            case Bye:
                Close();
                break;
            case ChannelOpen when datagram.Length >= 5:
                if (!_channels.ContainsKey(id))
                {
                    channel = new RTCDataChannel(this, id, Encoding.UTF8.GetString(datagram, 5, datagram.Length - 5));
                    _channels[id] = channel;
                    channel.Open();
                    ondatachannel?.Invoke(channel);
                }
                var ack = new byte[5];
                ack[0] = ChannelAck;
                BinaryPrimitives.WriteUInt32BigEndian(ack.AsSpan(1), id);
                Send(ack);
                break;
            case ChannelAck when _channels.TryGetValue(id, out channel):
                channel.Open();
                break;
            case ChannelData when datagram.Length >= 6 && _channels.TryGetValue(id, out channel):
                channel.Receive(datagram.AsSpan(6), datagram[5] == 1);
                break;
            default:
                base.OnDatagram(datagram, from);
                break;
        }
    }

    private RTCSessionDescriptionInit Describe(RTCSdpType type)
    {
        IPEndPoint local = LocalEndPoint;
        var sdp = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {local.Port} 1 IN IP4 {local.Address}\r\n")
            .Append("s=-\r\nt=0 0\r\n")
            .Append($"c=IN IP4 {local.Address}\r\n")
            .Append($"m=video {local.Port} RTP/AVP 96\r\n");
        MediaStreamTrack? track = VideoStream?.LocalTrack;
        if (track != null)
        {
            sdp.Append($"a=rtpmap:{track.Format.FormatID} {track.Format.Codec}/{track.Format.ClockRate}\r\n")
                .Append(track.Status == MediaStreamStatusEnum.SendOnly ? "a=sendonly\r\n" : "a=recvonly\r\n")
                .Append($"a=ssrc:{track.Ssrc}\r\n");
        }
        return new RTCSessionDescriptionInit { type = type, sdp = sdp.ToString() };
    }

    private void Tick()
    {
        if (!_localDescriptionSet || Remote == null || connectionState == RTCPeerConnectionState.closed)
            return;
        if (connectionState == RTCPeerConnectionState.@new)
            SetState(RTCPeerConnectionState.connecting, RTCIceConnectionState.checking);
        if (connectionState == RTCPeerConnectionState.connected
            && Environment.TickCount64 - Volatile.Read(ref _lastHeard) > SilenceMs)
            SetState(RTCPeerConnectionState.disconnected, RTCIceConnectionState.disconnected);
        Send(new[] { Hello });
        if (connectionState == RTCPeerConnectionState.connected)
            AnnounceChannels();
    }

    private void Connected()
    {
        if (!SetState(RTCPeerConnectionState.connected, RTCIceConnectionState.connected))
            return;
        sctp.state = RTCSctpTransportState.Connected;
        AnnounceChannels();
    }

    /// <summary>Offers each channel made here that the other end has not taken yet.</summary>
    private void AnnounceChannels()
    {
        foreach (RTCDataChannel channel in _channels.Values)
        {
            if (channel.readyState != RTCDataChannelState.connecting)
                continue;
            byte[] label = Encoding.UTF8.GetBytes(channel.label);
            var datagram = new byte[5 + label.Length];
            datagram[0] = ChannelOpen;
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(1), channel.Id);
            label.CopyTo(datagram, 5);
            Send(datagram);
        }
    }

    private void Close()
    {
        if (!SetState(RTCPeerConnectionState.closed, RTCIceConnectionState.closed))
            return;
        _timer.Dispose();
        sctp.state = RTCSctpTransportState.Closed;
        foreach (RTCDataChannel channel in _channels.Values)
            channel.Close();
    }

    /// <summary>Moves to a state and raises the connection then the ICE state event; a closed peer stays closed.</summary>
    private bool SetState(RTCPeerConnectionState state, RTCIceConnectionState iceState)
    {
        lock (_gate)
        {
            if (connectionState == state || connectionState == RTCPeerConnectionState.closed)
                return false;
            connectionState = state;
            iceConnectionState = iceState;
        }
        onconnectionstatechange?.Invoke(state);
        oniceconnectionstatechange?.Invoke(iceState);
        return true;
    }
}
