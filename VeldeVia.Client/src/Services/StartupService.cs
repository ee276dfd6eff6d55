using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// Starts VeldeVia with Windows through the current user's Run key; the entry passes --startup so the
/// app comes up in the tray.
/// </summary>
public sealed class StartupService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "VeldeVia";
    private const string LegacyValueName = "ScreenShare";

    private readonly ILogger<StartupService> _logger;

    public StartupService(ILogger<StartupService> logger) => _logger = logger;

    private static string Command =>
        $"\"{Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, ProductBinaries.ClientExe)}\" --startup";

    /// <summary>Writes or removes the Run entry to match the LaunchOnStartup setting.</summary>
    public void Apply(bool launchOnStartup)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (launchOnStartup)
                key.SetValue(ValueName, Command);
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            _logger.LogInformation("Start with Windows {State}", launchOnStartup ? "on" : "off");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not update the Start with Windows entry");
        }
    }

    /// <summary>
    /// Replaces the legacy build's Run entry with this app's; returns what was done, or null when there
    /// was no legacy entry.
    /// </summary>
    public static string? MigrateLegacyRunValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key?.GetValue(LegacyValueName) is null)
                return null;
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
            key.SetValue(ValueName, Command);
            return $"Replaced the legacy autostart entry {LegacyValueName} with {ValueName}";
        }
        catch (Exception ex)
        {
            CrashLog.LogDebug(ex, "Could not migrate the legacy autostart entry");
            return null;
        }
    }
}
