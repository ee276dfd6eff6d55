using System.Runtime;

namespace AgentPipeClient;

internal static class MemoryPressure
{
    /// <summary>The next full collection also compacts the large object heap.</summary>
    public static void CompactLohSoon() => GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
}
