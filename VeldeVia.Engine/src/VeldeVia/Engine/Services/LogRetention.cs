namespace VeldeVia.Engine.Services;

internal static class LogRetention
{
    /// <summary>
    /// Deletes the files in <paramref name="directory"/> matching <paramref name="pattern"/> that
    /// were last written more than <paramref name="maxAgeDays"/> days ago. A file that cannot be
    /// deleted is left.
    /// </summary>
    public static void Prune(string directory, string pattern, int maxAgeDays)
    {
        if (!Directory.Exists(directory))
            return;
        DateTime cutoff = DateTime.UtcNow.AddDays(-maxAgeDays);
        foreach (var file in new DirectoryInfo(directory).GetFiles(pattern))
        {
            if (file.LastWriteTimeUtc >= cutoff) continue;
            try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
