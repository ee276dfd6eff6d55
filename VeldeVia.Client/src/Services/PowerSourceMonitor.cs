using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace VeldeVia.Client.Services;

/// <summary>Logs the power source at start and each change between mains and battery; battery goes to <c>warn</c>.</summary>
public static class PowerSourceMonitor
{
    private static WinForms.PowerLineStatus? _last;

    public static void Start(Action<string> info, Action<string> warn)
    {
        Report(info, warn);
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.StatusChange)
                Report(info, warn);
        };
    }

    private static void Report(Action<string> info, Action<string> warn)
    {
        var status = WinForms.SystemInformation.PowerStatus;
        if (status.PowerLineStatus == _last)
            return;
        _last = status.PowerLineStatus;
        var charge = status.BatteryLifePercent is >= 0 and <= 1 ? $", battery {status.BatteryLifePercent:P0}" : "";
        if (status.PowerLineStatus == WinForms.PowerLineStatus.Offline)
            warn($"Running on battery{charge} - Windows may throttle capture and encoding");
        else
            info($"Power source: {(status.PowerLineStatus == WinForms.PowerLineStatus.Online ? "mains" : "unknown")}{charge}");
    }
}
