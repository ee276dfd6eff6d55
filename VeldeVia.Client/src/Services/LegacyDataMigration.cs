using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// Moves the legacy build's per-user data (the ScreenShare folder) into the VeldeVia folder of the same
/// AppData root. What the VeldeVia folder already holds wins; the legacy folder goes once it is empty.
/// </summary>
public static class LegacyDataMigration
{
    public static string AppDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string LocalAppDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public sealed record Result(bool Ran, string From, string To, int Moved, int Kept)
    {
        public override string ToString() =>
            $"Migrated legacy data from {From} to {To}: {Moved} item(s) moved, {Kept} left in place ({To} already has them, or they are in use)";
    }

    public static Result Run(string root)
    {
        var from = Path.Combine(root, ProductBinaries.LegacyDataFolder);
        var to = Path.Combine(root, ProductBinaries.DataFolder);
        if (!Directory.Exists(from))
            return new(false, from, to, 0, 0);

        int moved = 0, kept = 0;
        try { Merge(from, to, ref moved, ref kept); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLog.LogWarning(ex, "Legacy data migration from {From} stopped early; it resumes on the next start", from);
        }
        return new(true, from, to, moved, kept);
    }

    private static void Merge(string from, string to, ref int moved, ref int kept)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            var target = Path.Combine(to, Path.GetFileName(file));
            if (File.Exists(target) || Directory.Exists(target) || !TryMove(() => File.Move(file, target))) { kept++; continue; }
            moved++;
        }
        foreach (var dir in Directory.GetDirectories(from))
        {
            var target = Path.Combine(to, Path.GetFileName(dir));
            if (File.Exists(target)) { kept++; continue; }
            if (Directory.Exists(target)) { Merge(dir, target, ref moved, ref kept); continue; }
            if (TryMove(() => Directory.Move(dir, target))) moved++; else kept++;
        }
        if (!Directory.EnumerateFileSystemEntries(from).Any())
            TryMove(() => Directory.Delete(from));
    }

    /// <summary>A file the legacy build still holds open stays where it is, for the next start.</summary>
    private static bool TryMove(Action move)
    {
        try { move(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
