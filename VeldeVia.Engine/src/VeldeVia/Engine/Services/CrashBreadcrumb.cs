namespace VeldeVia.Engine.Services;

/// <summary>
/// The last thing the engine said it was doing, kept so that a crash report can name it. Once the
/// client names a folder, each new breadcrumb is also written there with its time, so the next
/// start can read what a run that died was doing.
/// </summary>
internal static class CrashBreadcrumb
{
    private const string FileName = "video-breadcrumb.txt";

    private static string? current;
    private static string? directory;

    public static string? Current => Volatile.Read(ref current);

    public static void UseDirectory(string folder) => Volatile.Write(ref directory, folder);

    public static void Set(string breadcrumb)
    {
        // Repeats (one per decoded batch) change nothing, so only a new text touches the disk.
        if (Interlocked.Exchange(ref current, breadcrumb) == breadcrumb) return;
        var folder = Volatile.Read(ref directory);
        if (folder is null) return;
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(folder, FileName), $"{DateTime.UtcNow:O} {breadcrumb}"); }
        catch (Exception) { /* a breadcrumb is best effort */ }
    }

    /// <summary>The breadcrumb a run left in <paramref name="folder"/>, starting with its time; null when there is none.</summary>
    public static string? Read(string? folder)
    {
        try
        {
            var path = System.IO.Path.Combine(folder ?? string.Empty, FileName);
            return folder is not null && System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null;
        }
        catch (Exception) { return null; }
    }
}
