namespace VeldeVia.Shared.Models;

/// <summary>
/// Why a device-to-device file pull ended with the transfer still incomplete.
/// </summary>
public static class FilePullCancelReasons
{
    /// <summary>User cancelled the transfer.</summary>
    public const string UserHere = "UserHere";

    /// <summary>The shell released the transfer.</summary>
    public const string ShellReleased = "ShellReleased";

    /// <summary>The pull was abandoned because of a seek.</summary>
    public const string Seek = "Seek";

    /// <summary>The shell shut down with the transfer still incomplete.</summary>
    public const string Shutdown = "Shutdown";

    /// <summary>The link dropped with the pull still incomplete.</summary>
    public const string LinkLost = "LinkLost";

    /// <summary>No reason was carried.</summary>
    public const string NotGiven = "reason not given";

    /// <summary>
    /// The wire reason as a trace field: the given reason, or <see cref="NotGiven"/> when
    /// none was given.
    /// </summary>
    public static string Describe(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? NotGiven : reason;
}
