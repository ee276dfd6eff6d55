// Stand-in for SIPSorcery.Net: the media stream, track, RTP and RTCP types that the engine uses.
// The stand-in has no SRTP: a stream has no security context, and the DTLS transport type is only
// named, never made.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    video
}

public enum MediaStreamStatusEnum
{
    SendOnly,
    RecvOnly
}

public sealed class MediaStreamTrack
{
    public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum status)
    {
        Format = format;
        Status = status;
    }

    public VideoFormat Format { get; }

    public MediaStreamStatusEnum Status { get; }

    public uint Ssrc { get; internal set; } = (uint)Random.Shared.Next(1, int.MaxValue);
}

public sealed class RTCPSession
{
    /// <summary>The sequence number of the last RTP packet sent.</summary>
    public ushort LastSeqNum { get; internal set; }
}

public sealed class MediaStream
{
    public MediaStreamTrack? LocalTrack { get; internal set; }

    public MediaStreamTrack? RemoteTrack { get; internal set; }

    public RTCPSession RtcpSession { get; } = new();

    public SecureContext? GetSecurityContext() => null;
}

public delegate int ProtectRtpPacket(byte[] payload, int length, out int outputBufferLength);

public sealed class SecureContext
{
    public ProtectRtpPacket? ProtectRtpPacket { get; }
}

public sealed class DtlsSrtpTransport
{
    private DtlsSrtpTransport()
    {
    }
}

public sealed class RTPHeader
{
    public ushort SequenceNumber { get; init; }
    public uint Timestamp { get; init; }
    public int MarkerBit { get; init; }
    public int PayloadType { get; init; }
}

public sealed class RTPPacket
{
    public RTPPacket(RTPHeader header, byte[] payload)
    {
        Header = header;
        Payload = payload;
    }

    public RTPHeader Header { get; }

    public byte[] Payload { get; }
}

public enum RTCPReportTypesEnum
{
    PSFB = 206
}

public enum PSFBFeedbackTypesEnum
{
    PLI = 1,
    FIR = 4
}

public sealed class RTCPHeader
{
    public RTCPReportTypesEnum PacketType { get; init; }
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; init; }
}

public sealed class RTCPFeedback
{
    public RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackType)
    {
        SenderSsrc = senderSsrc;
        MediaSsrc = mediaSsrc;
        Header = new RTCPHeader { PacketType = RTCPReportTypesEnum.PSFB, PayloadFeedbackMessageType = feedbackType };
    }

    public uint SenderSsrc { get; }

    public uint MediaSsrc { get; }

    public RTCPHeader Header { get; }
}

public sealed class RTCPCompoundPacket
{
    public RTCPCompoundPacket(RTCPFeedback feedback) => Feedback = feedback;

    public RTCPFeedback? Feedback { get; }
}
