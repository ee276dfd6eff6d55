/*
 * Decision values: keep streaming, or the reason to stop.
 */
namespace VeldeVia.Engine.Services;

public enum ShutdownStreamAction
{
KeepStreaming,
StopNoViewers,
StopNoFrames,
StopBudgetSpent
}
