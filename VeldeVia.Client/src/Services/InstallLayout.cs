using Microsoft.Win32;

namespace VeldeVia.Client.Services;

/// <summary>
/// Where VeldeVia is installed. The installer has two scope modes that share one code path:
/// a machine-wide install into Program Files (the default) and a current-user install under
/// %LocalAppData%, which needs no elevation.
/// </summary>
public static class InstallLayout
{
    /// <summary>
    /// True when this process runs from a per-user install. Decided once, by two independent
    /// signals: where the installer <em>recorded</em> the folder
    /// (<c>HKCU\Software\VeldeVia\UserInstallFolder</c> — absent on a machine-wide install)
    /// and where the executable actually <em>is</em>.
    ///
    /// Belt and braces on purpose: an installer that fails to stamp the scope must not be able
    /// to turn this on for a machine-wide install. When the recorded folder does not match,
    /// the path decides — it is physical, and <c>%LocalAppData%</c> is unmistakably a
    /// per-user directory.
    /// </summary>
    public static bool IsPerUser { get; } = Detect();

    private static bool Detect()
    {
        string? recorded = null;
        try
        {
            // A missing key yields null. Any registry failure is swallowed, leaving recorded null.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\VeldeVia");
            recorded = key?.GetValue("UserInstallFolder") as string;
        }
        catch
        {
            // No recorded folder — fall back to the executable's location alone.
        }

        // This runs only once, from the static initializer of IsPerUser.
        return IsPerUserFolder(
            AppContext.BaseDirectory,
            recorded,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    /// <summary>
    /// Pure decision behind <see cref="IsPerUser"/>, kept separate so it can be exercised
    /// without touching the registry.
    /// </summary>
    internal static bool IsPerUserFolder(string baseDirectory, string? recordedUserInstallFolder, string localAppData)
    {
        var current = Normalize(baseDirectory);
        if (current.Length == 0)
        {
            // An unresolvable base directory counts as machine-wide, whatever was recorded.
            return false;
        }

        // The installer's recorded answer, when it names this very folder.
        if (!string.IsNullOrWhiteSpace(recordedUserInstallFolder) &&
            string.Equals(current, Normalize(recordedUserInstallFolder), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fallback: the directory no machine-wide install could occupy.
        var local = Normalize(localAppData);
        // The appended separator keeps a sibling like "C:\Users\a\AppData\LocalX" from matching
        // "C:\Users\a\AppData\Local". It also means a program sitting directly in the local folder
        // itself does not count.
        return local.Length > 0 && current.StartsWith(local + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Trailing separators are trimmed so "C:\App\" and "C:\App" compare equal. The base
            // directory usually ends with one and the recorded folder may not.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // A path that cannot be resolved becomes empty. It then matches nothing, so it never
            // makes the result true.
            return string.Empty;
        }
    }
}
