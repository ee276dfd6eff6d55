using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IceCandidates;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// Puts the log folders into one zip, so a customer can hand a single file to support: this
/// account's logs at the top of the zip, the service's (machine-wide) logs under "machine/", the
/// usable crash dumps under "crashdumps/", and a bundle-info.txt saying what was left out and why.
/// </summary>
public static class LogBundleExporter
{
    public sealed record Result(string ZipPath, int FilesAdded, IReadOnlyList<string> Warnings, IReadOnlyList<string> Skipped);

    public static string SuggestedFileName(DateTime now) =>
        $"VeldeVia-logs-{Environment.MachineName}-{now:yyyy-MM-dd_HH-mm-ss}.zip";

    /// <summary>Writes the zip to <paramref name="zipPath"/>, replacing any file there.</summary>
    public static Result Create(string zipPath, string? sessionId = null)
    {
        zipPath = Path.GetFullPath(zipPath);
        var machineLogs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldeVia", "logs");
        var folders = new List<(string Prefix, string Directory)> { ("", LogPaths.LogDirectory) };
        // The service itself logs to the machine folder; it is then this process's own folder.
        if (!string.Equals(Path.GetFullPath(machineLogs), Path.GetFullPath(LogPaths.LogDirectory), StringComparison.OrdinalIgnoreCase))
            folders.Add(("machine/", machineLogs));

        var warnings = new List<string>();
        var skipped = new List<string>();
        var added = 0;
        using (var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create))
        {
            var entries = new List<(string File, string Name)>();
            foreach (var (prefix, directory) in folders)
            {
                if (!Directory.Exists(directory)) continue;
                string[] files;
                try { files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    skipped.Add($"{directory} ({ex.Message})");
                    continue;
                }
                entries.AddRange(files.Select(file => (file, prefix + Path.GetRelativePath(directory, file).Replace('\\', '/'))));
            }
            // The usable crash dumps WER left for this app; the zero-byte ones hold nothing.
            entries.AddRange(CrashDumpInventory.Dumps(CrashDumpInventory.Directory)
                .Where(dump => dump.Length > 0).Select(dump => (dump.FullName, "crashdumps/" + dump.Name)));

            foreach (var (file, name) in entries)
            {
                // A zip saved into the log folder must not try to hold itself.
                if (string.Equals(Path.GetFullPath(file), zipPath, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Logs being written are read as they stand, with the writer's sharing.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var target = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                    source.CopyTo(target);
                    added++;
                }
                catch (UnauthorizedAccessException)
                {
                    skipped.Add(file);
                }
                catch (IOException ex)
                {
                    warnings.Add($"{file}: {ex.Message}");
                }
            }

            using var info = new StreamWriter(zip.CreateEntry("bundle-info.txt").Open(), new UTF8Encoding(false));
            info.WriteLine($"VeldeVia {AppVersion.Current} log bundle, made {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z on {Environment.MachineName}");
            if (sessionId is not null) info.WriteLine($"Session: {sessionId}");
            info.WriteLine($"Folders: {string.Join(", ", folders.Select(f => f.Directory))}");
            info.WriteLine($"Files: {added}");
            foreach (var warning in warnings) info.WriteLine($"Not included: {warning}");
            foreach (var file in skipped) info.WriteLine($"Skipped (this account may not read it): {file}");
        }
        return new Result(zipPath, added, warnings, skipped);
    }
}
