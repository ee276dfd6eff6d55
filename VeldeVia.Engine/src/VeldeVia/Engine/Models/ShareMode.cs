/*
 * Two sharing modes with no behaviour attached to them.
 */
namespace VeldeVia.Engine.Models;

public enum ShareMode
{
SupportAssist,
AutonomousRemote
}
