using VeldeVia.Client.Models;

namespace VeldeVia.Client.Controls;

/// <summary>What a quick-connect tile shows for its host.</summary>
public enum QuickConnectTileState
{
    Idle,
    Connecting,
    Error,
}

/// <summary>Which saved hosts get a quick-connect tile.</summary>
public static class QuickConnectList
{
    /// <summary>How many tiles the panel holds.</summary>
    internal const int MaxTiles = 4;

    /// <summary>
    /// The first <see cref="MaxTiles"/> saved hosts, in the store's order (most recent first), each
    /// host once; entries without an id are skipped.
    /// </summary>
    public static IReadOnlyList<RecentHostEntry> Pick(IEnumerable<RecentHostEntry> hosts) =>
        hosts.Where(h => !string.IsNullOrWhiteSpace(h.Id))
            .DistinctBy(h => h.Id, StringComparer.Ordinal)
            .Take(MaxTiles)
            .ToList();
}
