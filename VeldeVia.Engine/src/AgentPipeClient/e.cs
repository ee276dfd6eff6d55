using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using VeldeVia.Engine.Services;

namespace AgentPipeClient;

internal static class e
{
    /// <summary>Starts timing a new peer's connect.</summary>
    public static ConnectTimer A(RTCPeerConnection peer, ILogger logger, string who) => new(peer, logger, who);
}
