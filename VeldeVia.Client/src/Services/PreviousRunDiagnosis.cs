using System.Globalization;

namespace VeldeVia.Client.Services;

public enum PreviousRunOutcome
{
    /// <summary>No run marker was left: the previous run exited in order.</summary>
    Clean,
    /// <summary>The marker was left: the previous run ended without unwinding.</summary>
    Crashed,
    /// <summary>The marker was left by another version: the installer ended that run to replace it.</summary>
    Upgraded,
}

/// <summary>What the run marker and the video breadcrumb say about how the previous run ended.</summary>
/// <param name="PreviousVersion">The version the marker names, or null when it names none.</param>
/// <param name="BreadcrumbPredatesRun">The breadcrumb was written before the previous run started.</param>
public sealed record PreviousRunVerdict(PreviousRunOutcome Outcome, string? PreviousVersion, bool BreadcrumbPredatesRun);

public static class PreviousRunDiagnosis
{
    /// <summary>
    /// Reads the marker ("pid N started {UTC, round-trip} on MACHINE, VeldeVia {version}") and the
    /// breadcrumb (led by its own round-trip UTC time, when it has one).
    /// </summary>
    public static PreviousRunVerdict Diagnose(bool markerPresent, string? marker, string? breadcrumb, string currentVersion)
    {
        if (!markerPresent)
            return new(PreviousRunOutcome.Clean, null, false);

        var previousVersion = AfterLast(marker, " VeldeVia ");
        var started = LeadingTime(AfterLast(marker, " started "));
        var written = LeadingTime(breadcrumb);
        var predates = started is not null && written is not null && written < started;

        var upgraded = !string.IsNullOrEmpty(previousVersion)
                       && !string.Equals(previousVersion, currentVersion, StringComparison.OrdinalIgnoreCase);
        return new(upgraded ? PreviousRunOutcome.Upgraded : PreviousRunOutcome.Crashed, previousVersion, predates);
    }

    private static string? AfterLast(string? text, string label)
    {
        var at = text?.LastIndexOf(label, StringComparison.Ordinal) ?? -1;
        return at < 0 ? null : text![(at + label.Length)..].Trim();
    }

    private static DateTime? LeadingTime(string? text)
    {
        var first = text?.Split(' ', 2)[0];
        return DateTime.TryParse(first, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            ? time.ToUniversalTime()
            : null;
    }
}

/// <summary>The crash dumps Windows Error Reporting leaves for this app.</summary>
public static class CrashDumpInventory
{
    /// <summary>WER's default LocalDumps folder.</summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");

    /// <summary>Dumps of VeldeVia.exe in <paramref name="directory"/>: those with content, and the zero-byte ones WER failed to write.</summary>
    public static (int Usable, int Empty) Count(string directory)
    {
        var dumps = Dumps(directory);
        var empty = dumps.Count(f => f.Length == 0);
        return (dumps.Length - empty, empty);
    }

    /// <summary>The dumps of VeldeVia.exe in <paramref name="directory"/>, the zero-byte ones included.</summary>
    public static FileInfo[] Dumps(string directory) => System.IO.Directory.Exists(directory)
        ? new DirectoryInfo(directory).GetFiles("VeldeVia.exe*.dmp")
        : [];
}
