using System.Collections.Concurrent;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Remembers, per server URL and for this process, when a server refused the direct WebSocket
/// upgrade, so later connects negotiate first instead of failing the same way again.
/// </summary>
internal sealed class RefusalStore
{
    public static readonly TimeSpan EntryLifetime = TimeSpan.FromHours(12);

    private static readonly RefusalStore instance = new();
    private readonly ConcurrentDictionary<string, DateTime> refusedAt = new(StringComparer.OrdinalIgnoreCase);

    public static RefusalStore Instance() => instance;

    public void Record(string url, DateTime whenUtc) => refusedAt[url] = whenUtc;

    /// <summary>When <paramref name="url"/> last refused the upgrade, or null when not within <see cref="EntryLifetime"/>.</summary>
    public DateTime? GetRefusedAt(string url)
    {
        if (!refusedAt.TryGetValue(url, out var at))
            return null;
        if (DateTime.UtcNow - at < EntryLifetime)
            return at;
        refusedAt.TryRemove(url, out _);
        return null;
    }
}
