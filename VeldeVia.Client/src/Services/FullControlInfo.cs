namespace VeldeVia.Client.Services;

/// <summary>
/// The manifest (full-control.json) staged next to the all-users MSI in the
/// <see cref="FullControlPackage.FolderName"/> folder: the package, and the .NET Desktop Runtime it needs.
/// </summary>
public sealed record FullControlInfo
{
    public string PackageFileName { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string ProductVersion { get; init; } = string.Empty;
    public string RuntimeFileName { get; init; } = string.Empty;
    public string RuntimeSha256 { get; init; } = string.Empty;
    public string RuntimeUrl { get; init; } = string.Empty;
    public string RuntimeVersion { get; init; } = string.Empty;
}

/// <summary>What the elevated helper's exit code means (<see cref="FullControlPackage.ClassifyExit"/>).</summary>
public enum FullControlExit
{
    Succeeded,
    Cancelled,
    Failed,
    PackageDamaged,
    RuntimeFailed,
    AnotherInstallRunning,
}

/// <summary>How a request to enable full control ended, for the UI.</summary>
public enum FullInstallOutcome
{
    Started,
    Installed,
    Cancelled,
    DownloadFailed,
    InstallFailed,
    LaunchFailed,
    NoInstallerPublished,
    PackageDamaged,
    RuntimeDownloadFailed,
    RuntimeInstallFailed,
    ServerOlder,
    ServerUnavailable,
    AnotherInstallRunning,
}
