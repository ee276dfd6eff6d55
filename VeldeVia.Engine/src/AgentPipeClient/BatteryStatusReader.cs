using System.Runtime.InteropServices;

namespace AgentPipeClient;

/// <summary>Whether the machine runs on battery, and whether battery saver is on.</summary>
internal static class BatteryStatusReader
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>(on battery, battery saver on); both false where the status can't be read.</summary>
    public static (bool, bool) Read()
    {
        try
        {
            if (!GetSystemPowerStatus(out var status)) return (false, false);
            return (status.ACLineStatus == 0, status.SystemStatusFlag == 1);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, false);
        }
    }
}
