// Stand-in for SIPSorcery.Net's RTP session: the base of RTCPeerConnection. It owns the peer's UDP
// socket on 127.0.0.1 and carries RTP packets and RTCP feedback to the other end in plain
// datagrams of its own layout (one kind byte, then the fields), with no SRTP and no congestion
// control. RTCPeerConnection adds the descriptions, states and data channels.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTPSession : IDisposable
{
    protected const byte Hello = 1, HelloAck = 2, Bye = 3, Rtp = 4, Rtcp = 5, ChannelOpen = 6, ChannelAck = 7, ChannelData = 8;

    private readonly UdpClient _udp;
    private readonly MemoryStream _frame = new();
    private int _sequence;
    private ushort _lastReceived;
    private bool _frameBroken = true;

    protected RTPSession(int bindPort)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, bindPort));
        _udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
    }

    public MediaStream? VideoStream { get; private set; }

    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;

    protected IPEndPoint LocalEndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    /// <summary>The other end's socket, once its description or candidate named it.</summary>
    protected IPEndPoint? Remote { get; set; }

    public void addTrack(MediaStreamTrack track)
    {
        VideoStream ??= new MediaStream();
        VideoStream.LocalTrack = track;
    }

    public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit, int payloadType)
    {
        ushort sequence = (ushort)Interlocked.Increment(ref _sequence);
        SendRtpRaw(mediaType, payload, timestamp, markerBit, payloadType, sequence);
        if (VideoStream != null)
            VideoStream.RtcpSession.LastSeqNum = sequence;
    }

    /// <summary>Sends with the given sequence number (a resent packet keeps its own).</summary>
    public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit, int payloadType, ushort sequence)
    {
        var datagram = new byte[9 + payload.Length];
        datagram[0] = Rtp;
        datagram[1] = (byte)payloadType;
        datagram[2] = (byte)markerBit;
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(3), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(5), timestamp);
        payload.CopyTo(datagram, 9);
        Send(datagram);
    }

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback)
    {
        var datagram = new byte[10];
        datagram[0] = Rtcp;
        datagram[1] = (byte)feedback.Header.PayloadFeedbackMessageType;
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(2), feedback.SenderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(6), feedback.MediaSsrc);
        Send(datagram);
    }

    public virtual void Dispose() => _udp.Dispose();

    /// <summary>Like any UDP send, a datagram to no one, or after the socket closed, is lost.</summary>
    protected void Send(byte[] datagram)
    {
        IPEndPoint? remote = Remote;
        if (remote == null)
            return;
        try
        {
            _udp.Send(datagram, datagram.Length, remote);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Runs until the socket is disposed; datagrams from anyone but the other end are dropped.</summary>
    protected async Task ReceiveAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp.ReceiveAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // Windows reports an earlier send to a closed port here; the socket is still good.
                continue;
            }
            if (received.Buffer.Length == 0 || !received.RemoteEndPoint.Equals(Remote))
                continue;
            try
            {
                OnDatagram(received.Buffer, received.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                // A failing event handler must not stop the receiver.
                LogFactory.Factory?.CreateLogger<RTPSession>().LogWarning(ex, "Handling a datagram from {Remote} failed", received.RemoteEndPoint);
            }
        }
    }

    protected virtual void OnDatagram(byte[] datagram, IPEndPoint from)
    {
        if (datagram[0] == Rtp && datagram.Length >= 9)
        {
            var packet = new RTPPacket(
                new RTPHeader
                {
                    PayloadType = datagram[1],
                    MarkerBit = datagram[2],
                    SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(datagram.AsSpan(3)),
                    Timestamp = BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(5)),
                },
                datagram.AsSpan(9).ToArray());
            OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.video, packet);
            if (OnVideoFrameReceived != null)
                AssembleFrame(from, packet);
        }
        else if (datagram[0] == Rtcp && datagram.Length >= 10)
        {
            var feedback = new RTCPFeedback(
                BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(2)),
                BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(6)),
                (PSFBFeedbackTypesEnum)datagram[1]);
            OnReceiveReport?.Invoke(from, SDPMediaTypesEnum.video, new RTCPCompoundPacket(feedback));
        }
    }

    /// <summary>
    /// Joins VP8 RTP payloads (RFC 7741) into frames: a packet with S set and partition 0 starts
    /// one, the marker bit ends it. A frame with a missing packet is dropped.
    /// </summary>
    private void AssembleFrame(IPEndPoint from, RTPPacket packet)
    {
        byte[] payload = packet.Payload;
        bool gap = packet.Header.SequenceNumber != (ushort)(_lastReceived + 1);
        _lastReceived = packet.Header.SequenceNumber;
        if (payload.Length == 0)
            return;

        int start = 1;
        if ((payload[0] & 0x80) != 0 && payload.Length > 1)
        {
            byte extensions = payload[1];
            start = 2;
            if ((extensions & 0x80) != 0)
                start += payload.Length > start && (payload[start] & 0x80) != 0 ? 2 : 1;
            if ((extensions & 0x40) != 0)
                start++;
            if ((extensions & 0x30) != 0)
                start++;
        }
        if ((payload[0] & 0x10) != 0 && (payload[0] & 0x07) == 0)
        {
            _frame.SetLength(0);
            _frameBroken = false;
        }
        else if (gap)
        {
            _frameBroken = true;
        }
        if (start <= payload.Length)
            _frame.Write(payload, start, payload.Length - start);

        if (packet.Header.MarkerBit != 1)
            return;
        byte[] frame = _frame.ToArray();
        _frame.SetLength(0);
        if (_frameBroken || frame.Length == 0)
            return;
        _frameBroken = true;
        VideoFormat format = VideoStream?.LocalTrack?.Format ?? new VideoFormat(VideoCodecsEnum.VP8, packet.Header.PayloadType, 90000);
        OnVideoFrameReceived?.Invoke(from, packet.Header.Timestamp, frame, format);
    }
}
