namespace AgentPipeClient;

/// <summary>Steps of the send rate: what a viewer's report allows, and how often the rate may rise.</summary>
internal static class RateStepper
{
    public const long RiseIntervalMs = 1000;

    /// <summary>
    /// The requested rate, lowered to the viewer's delay-measured rate when that is in use, and to
    /// the recovery cap while recovering.
    /// </summary>
    public static int AllowedKbps(bool useDelayRate, int reportKbps, bool reportMeasured, bool recovering, int cappedKbps, int requestedKbps)
    {
        int rate = requestedKbps;
        if (useDelayRate && reportMeasured && reportKbps > 0) rate = Math.Min(rate, reportKbps);
        if (recovering && cappedKbps > 0) rate = Math.Min(rate, cappedKbps);
        return rate;
    }

    /// <summary>Cuts pass at once; a rise waits a second after the last adjustment.</summary>
    public static bool Allows(int currentKbps, int targetKbps, long sinceAdjustMs) => targetKbps <= currentKbps || sinceAdjustMs >= RiseIntervalMs;
}
