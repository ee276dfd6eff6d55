using System;
using System.IO;
using System.Linq;

namespace VeldeVia.BootstrapperApp;

/// <summary>
/// Decision logic for the installer's own choices: the install folder, per-user installs,
/// forced file overwrites, desktop shortcuts and the machine identity files.
/// </summary>
internal static class InstallChoices
{
    /// <summary>The install folder name for a fresh install.</summary>
    internal const string InstallFolderName = "VeldeVia";

    /// <summary>
    /// Name of the older install folder; an existing install found directly under the programs root
    /// with this name is moved to InstallFolderName instead of being reused.
    /// </summary>
    internal const string LegacyInstallFolderName = "ScreenShare";

    /// <summary>
    /// Both the current and the legacy shortcut names, so a shortcut of either name can be found.
    /// </summary>
    internal static readonly string[] DesktopShortcutFileNames = new[] { "VeldeVia.lnk", "ScreenShare.lnk" };

    internal static readonly string[] MachineIdentityFiles = new[] { "identity", "hostkey" };

    /// <summary>
    /// The install folder, in priority order:
    ///
    /// <list type="bullet">
    /// <item>An explicit folder on the command line (silent / scripted installs).</item>
    /// <item>The folder of an existing install, unless that is the legacy folder under
    ///   <paramref name="programFiles"/>.</item>
    /// <item>Otherwise the fresh-install default: <c>&lt;root&gt;\VeldeVia</c>.</item>
    /// </list>
    /// </summary>
    internal static string ResolveInstallFolder(
        string? commandLineFolder,
        string? installedFolder,
        string programFiles)
    {
        // A blank or whitespace-only command-line value counts as absent and falls through to the
        // detected install.
        if (!string.IsNullOrWhiteSpace(commandLineFolder))
        {
            // Trailing separators are removed so "C:\Apps\X\" and "C:\Apps\X" give the same
            // folder.
            return commandLineFolder.Trim().TrimEnd('\\', '/');
        }

        var newFolder = Path.Combine(programFiles, InstallFolderName);
        if (!string.IsNullOrWhiteSpace(installedFolder))
        {
            var archivedLegacy = Path.Combine(programFiles, LegacyInstallFolderName);
            // Normalised the same way as the command-line value so the legacy comparison below is
            // not defeated by a trailing slash.
            var foundInstall = installedFolder.Trim().TrimEnd('\\', '/');
            // Only the exact legacy folder under programFiles is redirected; a legacy-named folder
            // anywhere else is kept as found.
            if (!string.Equals(foundInstall, archivedLegacy, StringComparison.OrdinalIgnoreCase))
            {
                return foundInstall;
            }

            // An install found in the legacy folder moves to the new folder name.
            return newFolder;
        }

        return newFolder;
    }

    /// <summary>
    /// Whether an MSI package must overwrite an already-present file it did not install:
    /// only the main product package does, and never on uninstall.
    /// </summary>
    internal static bool ForceFileOverwrite(string packageId, bool isUninstall) =>
        !isUninstall && string.Equals(packageId, "VeldeViaMsi", StringComparison.Ordinal);

    /// <summary>
    /// Whether the bundle variable selects the per-user program folder. Only <c>"1"</c>,
    /// <c>"true"</c> and <c>"yes"</c> do; anything else, or an unset variable, stays per-machine.
    /// </summary>
    internal static bool IsPerUserBundle(string? perUserInstallVariable) =>
        perUserInstallVariable?.Trim() is "1" or "true" or "yes"; // Burn forwards lowercase 0/1, not Boolean text

    /// <summary>The per-user programs root, <c>LocalAppData\Programs</c>.</summary>
    internal static string PerUserProgramsRoot(string localAppData) =>
        Path.Combine(localAppData, "Programs");

    /// <summary>Whether <paramref name="path"/> lies below <paramref name="folder"/>.</summary>
    internal static bool IsInsideFolder(string? path, string? folder)
    {
        // Null or blank input on either side is never inside anything.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            // Appending a separator stops a sibling with a shared prefix matching, e.g.
            // "C:\App2\x" is not inside "C:\App". The folder itself is also not inside itself.
            var prefix = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Invalid path characters or other GetFullPath failures count as outside rather than
            // throwing.
            return false;
        }
    }

    /// <summary>
    /// Compares the bare file name case-insensitively against MachineIdentityFiles; a null name is
    /// never a match.
    /// </summary>
    internal static bool IsMachineIdentityFile(string? fileName) =>
        fileName is not null && MachineIdentityFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether to create the desktop shortcut: an explicit yes/no on the command line wins,
    /// otherwise an existing shortcut is kept.
    /// </summary>
    internal static bool ResolveDesktopShortcut(string? commandLineValue, bool shortcutExists) =>
        commandLineValue?.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" => true,
            "0" or "false" or "no" => false,
            _ => shortcutExists,
        };
}
