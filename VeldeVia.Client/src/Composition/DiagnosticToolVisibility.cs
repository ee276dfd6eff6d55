namespace VeldeVia.Client.Composition;

/// <summary>
/// Which developer diagnostics the Troubleshooting page offers. A customer sees none of them,
/// only the support actions; <see cref="Source"/> says why a developer sees them.
/// </summary>
public sealed record DiagnosticToolVisibility(bool DeveloperToolsEnabled, string Source)
{
    public static DiagnosticToolVisibility EndUser { get; } = new(false, "the end-user defaults");

    public bool ShowWebRtcLog => DeveloperToolsEnabled;
    public bool ShowDebugLog => DeveloperToolsEnabled;
    public bool ShowFrameLog => DeveloperToolsEnabled;
    public bool ShowFrameTrace => DeveloperToolsEnabled;
    public bool ShowLogsFolder => DeveloperToolsEnabled;

    /// <summary>The developer set in a debug build, the end-user set in a release build.</summary>
    public static DiagnosticToolVisibility ForThisBuild() =>
#if DEBUG
        new(true, "a debug build");
#else
        EndUser;
#endif
}
