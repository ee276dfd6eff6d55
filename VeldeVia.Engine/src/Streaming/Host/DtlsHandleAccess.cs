using System.Reflection;
using SIPSorcery.Net;

namespace Streaming.Host;

/// <summary>
/// Reaches a peer's DTLS transport, which the WebRTC stack keeps to itself, by reflection: the
/// first field of type DtlsSrtpTransport. Null where the stack holds none.
/// </summary>
internal static class DtlsHandleAccess
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static DtlsSrtpTransport? GetPendingTransport(RTCPeerConnection? peer)
    {
        for (var type = peer?.GetType(); type != null; type = type.BaseType)
        {
            foreach (var field in type.GetFields(Fields))
                if (field.FieldType == typeof(DtlsSrtpTransport))
                    return field.GetValue(peer) as DtlsSrtpTransport;
        }
        return null;
    }

    /// <summary>Ends a handshake still blocked on the transport by closing it; false when there was none.</summary>
    public static bool TryPrimeRecvStream(DtlsSrtpTransport? transport)
    {
        if (transport == null)
            return false;
        var close = transport.GetType().GetMethod("Close", Fields, Type.EmptyTypes);
        if (close == null)
            return false;
        try
        {
            close.Invoke(transport, null);
            return true;
        }
        catch (TargetInvocationException)
        {
            return false;
        }
    }
}
