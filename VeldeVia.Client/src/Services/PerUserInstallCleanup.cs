using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// A per-user copy gives way to an all-users install: it hands over and removes itself, and the
/// all-users copy clears what is left of it.
/// </summary>
public static class PerUserInstallCleanup
{
    /// <summary>The all-users install folder (Program Files\VeldeVia with its VeldeVia.exe), or null when there is none.</summary>
    public static string? MachineInstallFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductBinaries.DataFolder);
        return File.Exists(Path.Combine(folder, ProductBinaries.ClientExe)) ? folder : null;
    }

    /// <summary>
    /// Removes this per-user folder a few seconds after this process has exited, through a hidden
    /// PowerShell. Does nothing outside a per-user install.
    /// </summary>
    public static void StartSelfRemoval()
    {
        if (!InstallLayout.IsPerUser)
            return;
        var folder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                $"Start-Sleep -Seconds 2; Remove-Item -LiteralPath '{folder.Replace("'", "''")}' -Recurse -Force\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
            CrashLog.LogInformation("Per-user copy in {Folder} will be removed once this process exits", folder);
        }
        catch (Exception ex)
        {
            CrashLog.LogWarning(ex, "Could not schedule the removal of the per-user copy in {Folder}", folder);
        }
    }

    /// <summary>
    /// On the all-users install: deletes a per-user copy this user still has (the folder the installer
    /// recorded) and its record, retrying while its process is still exiting.
    /// </summary>
    public static async Task RemovePerUserCopyAsync(ILogger logger)
    {
        if (InstallLayout.IsPerUser)
            return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductBinaries.RegistryKey, writable: true);
            if (key?.GetValue("UserInstallFolder") is not string folder || string.IsNullOrWhiteSpace(folder))
                return;
            // Only a folder that is, or was, a VeldeVia copy is deleted.
            if (Directory.Exists(folder) && !File.Exists(Path.Combine(folder, ProductBinaries.ClientExe)))
            {
                logger.LogWarning("The recorded per-user folder {Folder} holds no {Exe}; leaving it alone", folder, ProductBinaries.ClientExe);
                return;
            }

            for (var attempt = 1; Directory.Exists(folder); attempt++)
            {
                try
                {
                    await Task.Run(() => Directory.Delete(folder, recursive: true));
                }
                catch (Exception ex) when (attempt < 5 && ex is IOException or UnauthorizedAccessException)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
            }
            key.DeleteValue("UserInstallFolder", throwOnMissingValue: false);
            logger.LogInformation("Removed the per-user copy in {Folder}; this all-users install replaces it", folder);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not remove the per-user copy");
        }
    }
}
