/*
 * Peer connection states, extended with degraded-reconnecting and ICE-restarting phases.
 */
namespace VeldeVia.Engine.Abstractions;

public enum RtcConnectionState
{
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed,
    DegradedReconnecting,
    IceRestarting
}
