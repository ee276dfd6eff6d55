using VeldeVia.Engine.Abstractions;
using SIPSorcery.Net;

namespace Codec;

/// <summary>
/// ICE helpers: builds SIPSorcery configurations and describes ICE candidate strings.
/// </summary>
internal static class IceUtilities
{
    /// <summary>Map our RTC ice servers to SIPSorcery's all-in-one configuration.</summary>
    public static RTCConfiguration ToRtcConfiguration(IReadOnlyList<RtcIceServer> servers)
    {
        var config = new RTCConfiguration
        {
            iceServers = new System.Collections.Generic.List<RTCIceServer>(),
            iceTransportPolicy = RTCIceTransportPolicy.all
        };

        foreach (RtcIceServer server in servers)
        {
            // Servers without URLs are skipped entirely, credentials included.
            if (server.Urls.Count == 0)
                continue;

            // Multiple URLs for one server are joined with commas into a single urls string.
            var iceServer = new RTCIceServer
            {
                urls = string.Join(",", server.Urls)
            };

            // Empty username or credential is left unset rather than assigned an empty string.
            if (!string.IsNullOrEmpty(server.Username))
                iceServer.username = server.Username;

            if (!string.IsNullOrEmpty(server.Credential))
                iceServer.credential = server.Credential;

            config.iceServers.Add(iceServer);
        }

        return config;
    }

    /// <summary>Pull the candidate-type token ("host"/"srflx"/"relay") out of an ICE candidate string.</summary>
    public static string ExtractCandidateType(string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
            return "unknown";

        string[] parts = candidate.Split(' ');
        // Field 7 is the candidate type in the standard space-separated candidate line. Shorter
        // strings yield "unknown" instead of an index error.
        if (parts.Length <= 7)
            return "unknown";

        return parts[7];
    }

    /// <summary>Describe a candidate as "type protocol addr:port".</summary>
    public static string DescribeLine(string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
            return "none";

        string[] parts = candidate.Split(' ');
        string type = ((parts.Length > 7) ? parts[7] : "unknown");
        string protocol = ((parts.Length > 2) ? parts[2] : "?");
        string endpoint = ((parts.Length > 5) ? (parts[4] + ":" + parts[5]) : "?");
        return $"{type} {protocol} {endpoint}";
    }
}
