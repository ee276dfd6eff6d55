// Stand-in for SIPSorcery.Net: the configuration, description, candidate and state types of the
// peer connection that the engine uses.
namespace SIPSorcery.Net;

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers = new();
    public RTCIceTransportPolicy iceTransportPolicy;
}

public sealed class RTCIceServer
{
    public string? urls;
    public string? username;
    public string? credential;
}

public enum RTCIceTransportPolicy
{
    all,
    relay
}

public sealed class RTCIceCandidate
{
    public string candidate = string.Empty;
    public string sdpMid = string.Empty;
    public ushort sdpMLineIndex;
}

public sealed class RTCIceCandidateInit
{
    public string? candidate;
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public enum RTCSdpType
{
    offer,
    answer
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string? sdp;
}

public enum SetDescriptionResultEnum
{
    OK,
    Error
}

public enum RTCPeerConnectionState
{
    @new,
    connecting,
    connected,
    disconnected,
    failed,
    closed
}

public enum RTCIceConnectionState
{
    @new,
    checking,
    connected,
    disconnected,
    closed
}

public enum RTCIceGatheringState
{
    @new,
    gathering,
    complete
}
