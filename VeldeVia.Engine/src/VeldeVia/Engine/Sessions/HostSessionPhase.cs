/*
 * Four phases, ordered by their declared numbers, 0 to 3.
 */
namespace VeldeVia.Engine.Sessions;

public enum HostSessionPhase
{
Connecting,
Connected,
Registering,
Registered
}
