namespace Streaming.Host;

/// <summary>Viewer side: how long to wait for the host's answer to an offer, and when to offer again.</summary>
internal static class PollingIntervals
{
    public const int MaxProbes = 4;

    /// <summary>8 s for the first offer, 8 s more for each re-offer, at most 30 s.</summary>
    public static int IntervalFor(int probes) => Math.Min(8000 * (Math.Max(0, probes) + 1), 30000);

    /// <summary>
    /// Offer again only for the current, undisposed peer that has neither connected nor received
    /// anything since the offer, and only <see cref="MaxProbes"/> times.
    /// </summary>
    public static bool ShouldProbe(bool disposed, bool isCurrentPeer, bool connected, bool receivedSinceOffer, int probes) =>
        !disposed && isCurrentPeer && !connected && !receivedSinceOffer && probes < MaxProbes;
}
