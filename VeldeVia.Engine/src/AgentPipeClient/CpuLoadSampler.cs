using System.Diagnostics;

namespace AgentPipeClient;

/// <summary>
/// This process's CPU use between reads at least a second apart: the share of the whole machine
/// and of one core, in percent. Null until there are two samples.
/// </summary>
internal sealed class CpuLoadSampler
{
    public const long MinIntervalMs = 1000;
    private long lastTick;
    private double lastCpuMs;
    private (int, int)? last;

    public (int, int)? Read(long now)
    {
        if (lastTick != 0 && now - lastTick < MinIntervalMs) return last;
        double cpuMs = Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
        if (lastTick != 0)
        {
            double core = (cpuMs - lastCpuMs) * 100d / (now - lastTick);
            last = ((int)Math.Round(core / Environment.ProcessorCount), (int)Math.Round(core));
        }
        lastTick = now;
        lastCpuMs = cpuMs;
        return last;
    }
}
