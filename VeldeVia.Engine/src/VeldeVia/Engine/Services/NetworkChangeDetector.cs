using AgentPipeClient;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Classifies the move from one adapter snapshot to the next, judged by the usable adapters
/// (an IPv4 address and a gateway):
/// Value0 nothing usable changed, Value1 the network was lost, Value2 a network came back,
/// Value3 the usable network switched, Value4 only adapters without a route changed.
/// </summary>
internal static class NetworkChangeDetector
{
    public static TaskTrigger ClassifyChange(IReadOnlyList<NetworkAdapterInfo> previous, IReadOnlyList<NetworkAdapterInfo> now)
    {
        var before = UsableAddresses(previous);
        var after = UsableAddresses(now);
        if (after.Count == 0)
            return before.Count == 0 ? Unchanged(previous, now) : TaskTrigger.Value1;
        if (before.Count == 0)
            return TaskTrigger.Value2;
        return before.SetEquals(after) ? Unchanged(previous, now) : TaskTrigger.Value3;
    }

    /// <summary>A network came back or switched: the old connections may be dead.</summary>
    public static bool IsNetworkChange(TaskTrigger change) => change is TaskTrigger.Value2 or TaskTrigger.Value3;

    public static string Describe(TaskTrigger change) => change switch
    {
        TaskTrigger.Value1 => "network lost",
        TaskTrigger.Value2 => "network back",
        TaskTrigger.Value3 => "network switched",
        TaskTrigger.Value4 => "adapters changed, route unchanged",
        _ => "no network change",
    };

    private static TaskTrigger Unchanged(IReadOnlyList<NetworkAdapterInfo> previous, IReadOnlyList<NetworkAdapterInfo> now) =>
        NetworkAdapters2.DiffAdapters(previous, now) == null ? TaskTrigger.Value0 : TaskTrigger.Value4;

    private static HashSet<string> UsableAddresses(IReadOnlyList<NetworkAdapterInfo> adapters) =>
        adapters.Where(a => a.IsUsable).SelectMany(a => a.Addresses).ToHashSet(StringComparer.Ordinal);
}
