/*
 * Pure timing test for whether a pending send is due, keeping no state.
 */
namespace AgentPipeClient;

/// <summary>
/// Timing rules for deciding whether a send is due.
/// </summary>
internal static class SendDecisions
{
    private const double EarlyFraction = 0.5;

    public static bool IsDue(int pending, int limit, long elapsedMs, long lastMs, long intervalMs, double dueFraction, double graceFraction)
    {
        if (pending == int.MaxValue)
        {
            return false;
        }

        if (pending > limit)
        {
            return false;
        }

        if (intervalMs <= 0)
        {
            return true;
        }

        if (elapsedMs >= (long)(intervalMs * dueFraction))
        {
            return true;
        }

        // Otherwise a send may go early. With interval 1000, due 0.8 and grace 0.3, it is due at
        // 800, but with lastMs 200, inside the 300 grace, it is due from 400 on.
        var graceMs = (long)(intervalMs * graceFraction);
        var earliestMs = (long)(intervalMs * dueFraction * EarlyFraction);
        return lastMs > 0 && lastMs <= graceMs && elapsedMs > lastMs && elapsedMs >= earliestMs;
    }

    public static bool AllTrue(bool first, bool second, bool third)
    {
        return first & second & third;
    }
}
