using System.Diagnostics;

namespace AgentPipeClient;

/// <summary>This process's kernel and user CPU time, in milliseconds.</summary>
internal static class ProcessTimes
{
    public static double KernelMs() => Process.GetCurrentProcess().PrivilegedProcessorTime.TotalMilliseconds;

    public static double UserMs() => Process.GetCurrentProcess().UserProcessorTime.TotalMilliseconds;

    public static double Delta(double before, double after) => Math.Max(0d, after - before);
}
