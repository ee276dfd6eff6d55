/*
 * Returns how long to hold a send so that the bytes sent stay within the free burst plus what the
 * rate allows for the elapsed time.
 */
namespace AgentPipeClient;

using System;

/// <summary>
/// Per-packet send pacing with a hard cap of 200 ms and a 262 144 B free burst.
/// </summary>
internal static class PacingCalculator
{
    public const int DefaultWindowMillis = 4_000;

    public const long BaseBudgetBytes = 262_144;

    public const int MaxPacingDelayMillis = 200;

    public static int ComputePacingDelay(long bytes, long elapsedMillis, int rateKbps)
    {
        if (rateKbps <= 0)
        {
            return 0;
        }
        if (bytes <= 262_144)
        {
            return 0;
        }
        if (elapsedMillis < 0)
        {
            elapsedMillis = 0;
        }
        // kbps × 125 gives bytes per second (1000 / 8).
        long bytesPerSecond = rateKbps * 125L;
        long budget = 262_144 + bytesPerSecond * elapsedMillis / 1000;
        if (bytes <= budget)
        {
            return 0;
        }
        // For example, at 1000 kbps (125 000 B/s) with 1000 ms elapsed, the budget is 387 144.
        // Sending 400 000 bytes leaves 12 856 bytes over, which gives a 102 ms delay.
        long delay = (bytes - budget) * 1000 / bytesPerSecond;
        if (delay <= 0)
        {
            return 0;
        }
        return (int)Math.Min(delay, 200L);
    }
}
