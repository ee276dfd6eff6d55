using System.Diagnostics;

namespace AgentPipeClient;

/// <summary>Says what is unusual about the clock that CPU times are measured against.</summary>
internal static class CpuClock
{
    /// <summary>Empty while the high-resolution clock is in use.</summary>
    public static string Describe()
        => Stopwatch.IsHighResolution ? "" : $"low-resolution clock ({Stopwatch.Frequency} Hz)";
}
