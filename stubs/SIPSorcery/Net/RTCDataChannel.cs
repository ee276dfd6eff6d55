// Stand-in for SIPSorcery.Net's data channel and SCTP transport. Messages travel over the peer
// connection's UDP socket (see RTCPeerConnection), in order on loopback, with no SCTP.
namespace SIPSorcery.Net;

/// <summary>The payload protocol of a message; the stand-in carries bytes only.</summary>
public enum DataChannelPayloadProtocols
{
    Binary = 53
}

public enum RTCDataChannelState
{
    connecting,
    open,
    closed
}

public sealed class RTCDataChannelInit
{
    public bool ordered;
}

public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _peer;
    private readonly MemoryStream _partial = new();

    internal RTCDataChannel(RTCPeerConnection peer, uint id, string label)
    {
        _peer = peer;
        Id = id;
        this.label = label;
    }

    public string label { get; }

    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;

    internal uint Id { get; }

    public event Action? onopen;
    public event Action? onclose;
    public event Action<string>? onerror;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(byte[] data, int offset, int length)
    {
        if (readyState != RTCDataChannelState.open)
            throw new InvalidOperationException($"Data channel {label} is {readyState}");
        _peer.SendChannelData(Id, data, offset, length);
    }

    internal void Open()
    {
        if (readyState != RTCDataChannelState.connecting)
            return;
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    internal void Close()
    {
        if (readyState == RTCDataChannelState.closed)
            return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }

    /// <summary>Joins the parts of one message; the last part raises onmessage.</summary>
    internal void Receive(ReadOnlySpan<byte> part, bool last)
    {
        _partial.Write(part);
        if (!last)
            return;
        byte[] message = _partial.ToArray();
        _partial.SetLength(0);
        try
        {
            onmessage?.Invoke(this, DataChannelPayloadProtocols.Binary, message);
        }
        catch (Exception ex)
        {
            onerror?.Invoke(ex.Message);
        }
    }
}

public enum RTCSctpTransportState
{
    Connecting,
    Connected,
    Closed
}

public sealed class RTCSctpTransport
{
    public RTCSctpTransportState state { get; internal set; } = RTCSctpTransportState.Connecting;
}
