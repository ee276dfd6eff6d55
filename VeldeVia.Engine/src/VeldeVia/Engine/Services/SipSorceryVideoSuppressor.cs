using System.Reflection;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace VeldeVia.Engine.Services;

/// <summary>
/// When the viewer assembles video from raw RTP itself, the peer connection's own frame
/// assembly is wasted work. This takes the video stream's depacketiser away by reflection; a
/// SIPSorcery build without one is left as it is.
/// </summary>
internal static class SipSorceryVideoSuppressor
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static bool TrySuppressVideoDepacketiser(RTCPeerConnection peerConnection, ILogger logger)
    {
        try
        {
            object? stream = peerConnection.GetType().GetProperty("VideoStream", Instance)?.GetValue(peerConnection);
            FieldInfo? framer = stream?.GetType().GetFields(Instance)
                .FirstOrDefault(f => f.FieldType.Name.Contains("Framer", StringComparison.OrdinalIgnoreCase)
                                     || f.FieldType.Name.Contains("Depacketiser", StringComparison.OrdinalIgnoreCase));
            if (stream == null || framer == null)
            {
                logger.LogDebug("No SIPSorcery video depacketiser found; its frame assembly stays on");
                return false;
            }
            framer.SetValue(stream, null);
            logger.LogDebug("SIPSorcery video depacketiser {Field} switched off; frames are assembled from raw RTP", framer.Name);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not switch off the SIPSorcery video depacketiser");
            return false;
        }
    }
}
