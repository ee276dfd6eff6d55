using AgentPipeClient;

namespace VeldeVia.Engine.Services;

/// <summary>
/// The host's view of a viewer link that just came back: for the reconnect hold the path is not
/// measured yet, so the encoder target stays at the reconnect start rate; and when a viewer entry
/// counts as stale.
/// </summary>
internal static class ConnectionStability
{
    /// <summary>A viewer that has heard nothing back for this long is stale.</summary>
    public const long StaleAfterMs = 30000;

    /// <summary>True while the time since the reconnect settled is within the reconnect hold.</summary>
    public static bool IsWithinGrace(long sinceSettleMs) => sinceSettleMs >= 0 && sinceSettleMs < TuningDefaults.ReconnectHoldMs;

    public static bool IsHolding(long sinceSettleMs) => IsWithinGrace(sinceSettleMs);

    /// <summary>During the hold the target is capped at the reconnect start rate.</summary>
    public static int Clamp(long sinceSettleMs, int targetKbps)
        => IsHolding(sinceSettleMs) ? Math.Min(targetKbps, TuningDefaults.ReconnectStartKbps) : targetKbps;

    /// <summary>
    /// A live (not paused) viewer that was sent to but never answered, with no ping for
    /// <see cref="StaleAfterMs"/>.
    /// </summary>
    public static bool IsStale(long receivedCount, long sentCount, bool paused, long sincePingMs)
        => !paused && receivedCount == 0 && sentCount > 0 && sincePingMs >= StaleAfterMs;
}
