using System.Diagnostics;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>Whether an installation is running on this computer right now.</summary>
public static class InstallInProgress
{
    private const string SetupProcessPrefix = "VeldeVia_Setup";

    /// <summary>
    /// The reason an installation is taken to be running, or null: Windows Installer is busy, VeldeVia's
    /// setup program runs, or (with <paramref name="includeCompanionClient"/>) a second VeldeVia client
    /// runs in this session - which, past the single-instance gate, is the elevated helper installing.
    /// </summary>
    public static string? Detect(bool includeCompanionClient = false, bool logProcesses = false)
    {
        var reasons = new List<string>();
        if (WindowsInstallerBusy())
            reasons.Add("Windows Installer is running an installation");

        var self = Environment.ProcessId;
        var session = Process.GetCurrentProcess().SessionId;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.ProcessName.StartsWith(SetupProcessPrefix, StringComparison.OrdinalIgnoreCase))
                        reasons.Add($"{process.ProcessName} (pid {process.Id}) is running");
                    else if (includeCompanionClient && process.Id != self && process.SessionId == session
                             && process.ProcessName.Equals(ProductBinaries.ClientProcess, StringComparison.OrdinalIgnoreCase))
                        reasons.Add($"another VeldeVia client (pid {process.Id}) is running");
                }
                catch (InvalidOperationException)
                {
                    // Exited while being looked at.
                }
            }
        }

        if (logProcesses && reasons.Count > 0)
            CrashLog.LogInformation("Installation in progress: {Reasons}", string.Join("; ", reasons));
        return reasons.Count == 0 ? null : string.Join("; ", reasons);
    }

    /// <summary>Windows Installer holds this mutex while it runs an installation; one we may not open still exists.</summary>
    private static bool WindowsInstallerBusy()
    {
        try
        {
            if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out var msi)) return false;
            msi.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
