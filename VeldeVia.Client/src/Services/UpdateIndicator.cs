namespace VeldeVia.Client.Services;

/// <summary>Where the download of an available update stands.</summary>
public enum UpdateDownloadState
{
    Ready,
    Downloading,
    Failed,
    /// <summary>The server offers nothing this app can fetch: the update is installed from the website.</summary>
    Manual,
}

/// <summary>What triggered an update check.</summary>
public enum UpdateCheckOrigin
{
    Startup,
    Periodic,
    Sidebar,
}

/// <summary>How often the update check runs, and which checks report quietly.</summary>
public static class UpdateCheckSchedule
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    /// <summary>Only a check the person asked for from the sidebar reports loudly.</summary>
    public static bool IsQuiet(UpdateCheckOrigin origin) => origin != UpdateCheckOrigin.Sidebar;
}

/// <summary>Whether the first start of a version tells the person it was updated.</summary>
public static class UpdateNotice
{
    /// <summary>
    /// Only a move to a newer version is announced: not the first run (nothing recorded), not a
    /// downgrade, and not a version that does not parse.
    /// </summary>
    public static bool ShouldAnnounce(string? previousVersion, string currentVersion) =>
        Version.TryParse(previousVersion, out var previous)
        && Version.TryParse(currentVersion, out var current)
        && UpdateService.Normalize(current) > UpdateService.Normalize(previous);
}

/// <summary>The sidebar's update line: its text, when it was checked, and whether it needs attention.</summary>
public sealed record UpdateIndicator(string Text, string Detail, bool NeedsAttention)
{
    public static UpdateIndicator Checking { get; } = new("Checking for updates...", string.Empty, false);

    public static UpdateIndicator For(bool manifestReceived, bool needsUpdate, string? latestVersion,
        string currentVersion, UpdateEnforcementState enforcement, UpdateDownloadState download, DateTime checkedAt)
    {
        var detail = $"Checked {checkedAt:t}";
        if (!manifestReceived)
            return new("Could not check for updates", detail, false);
        if (!needsUpdate)
        {
            return enforcement == UpdateEnforcementState.BlockedNoRemedy
                ? new($"v{currentVersion} is no longer supported", detail, true)
                : new($"Up to date (v{currentVersion})", detail, false);
        }

        var which = enforcement == UpdateEnforcementState.Allowed ? "Update" : "Required update";
        return download switch
        {
            UpdateDownloadState.Ready => new($"{which} v{latestVersion} ready to install", detail, true),
            UpdateDownloadState.Failed => new($"{which} v{latestVersion}: download failed", detail, true),
            UpdateDownloadState.Manual => new($"{which} v{latestVersion}: download it from the website", detail, true),
            _ => new($"Downloading {which.ToLowerInvariant()} v{latestVersion}...", detail, enforcement != UpdateEnforcementState.Allowed),
        };
    }
}
