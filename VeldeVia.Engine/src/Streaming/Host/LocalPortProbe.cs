using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SIPSorcery.Net;

namespace Streaming.Host;

/// <summary>
/// The local UDP port of a peer (its first Socket or UdpClient field, read by reflection; 0 when
/// none), and whether that port is free again once the peer is gone.
/// </summary>
internal static class LocalPortProbe
{
    public static int GetLocalPort(RTCPeerConnection? peer)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var type = peer?.GetType(); type != null; type = type.BaseType)
        {
            foreach (var field in type.GetFields(flags))
            {
                var value = field.GetValue(peer);
                var socket = value as Socket ?? (value as UdpClient)?.Client;
                if (socket?.LocalEndPoint is IPEndPoint endPoint)
                    return endPoint.Port;
            }
        }
        return 0;
    }

    /// <summary>Waits up to <paramref name="tries"/> times <paramref name="delayMs"/> for the port to be free.</summary>
    public static void WaitForRelease(int port, int tries, int delayMs)
    {
        for (int i = 0; port > 0 && i < tries && !IsFree(port); i++)
            Thread.Sleep(delayMs);
    }

    /// <summary>
    /// Waits for the port to be free and then holds it for a minute, so the next peer binds
    /// elsewhere; false when it never came free.
    /// </summary>
    public static async Task<bool> ReserveAsync(int port, int tries, int delayMs)
    {
        for (int i = 0; i < tries; i++)
        {
            try
            {
                var holder = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => holder.Dispose(), TaskScheduler.Default);
                return true;
            }
            catch (SocketException)
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
            }
        }
        return false;
    }

    private static bool IsFree(int port)
    {
        try
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
