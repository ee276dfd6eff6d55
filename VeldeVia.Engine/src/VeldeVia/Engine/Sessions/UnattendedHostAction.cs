/*
 * Three decisions for an unattended host: idle, host, or stand down.
 */
namespace VeldeVia.Engine.Sessions;

public enum UnattendedHostAction
{
    Idle,
    Host,
    StandDown
}
