namespace VeldeVia.Engine.Services;

/// <summary>Host side: when a viewer that sends no transport feedback counts as an unfed link.</summary>
internal static class Guards
{
    /// <summary>
    /// The control channel shows the viewer alive when it is open, and, where
    /// <paramref name="needsHeard"/>, once something came over it.
    /// </summary>
    public static bool Allows(bool open, bool heard, bool needsHeard) => open && (heard || !needsHeard);

    /// <summary>
    /// A connected viewer is unfed once <paramref name="graceMs"/> passed since it connected with
    /// no transport feedback, no rate estimate and no live control channel.
    /// </summary>
    public static bool IsWithinLimit(bool connected, bool hasConnectedAt, long sinceConnectedMs,
        bool hasFeedback, bool hasEstimate, bool controlActive, int graceMs) =>
        connected && hasConnectedAt && sinceConnectedMs >= graceMs && !hasFeedback && !hasEstimate && !controlActive;

    /// <summary>An unfed viewer's rate: what it asked for, but no more than the fallback (the fallback when it asked for none).</summary>
    public static int MinOrFallback(int requested, int fallbackKbps) =>
        requested > 0 ? Math.Min(requested, fallbackKbps) : fallbackKbps;
}
