/*
 * A probe may start only when none is running, probing is enabled and not suppressed, and the link
 * isn't saturated.
 */
namespace AgentPipeClient;


internal static class ProbeGate
{
    public const int DefaultProbeBytes = 12_000;

    public static bool ShouldProbe(bool alreadyProbing, bool enabled, bool suppressed, bool saturated)
    {
        if (alreadyProbing || !enabled)
        {
            return false;
        }

        if (suppressed)
        {
            return false;
        }
        return !saturated;
    }
}
