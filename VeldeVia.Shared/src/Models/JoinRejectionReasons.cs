namespace VeldeVia.Shared.Models;

/// <summary>
/// Why the server refused a join. A reason starts with one of these codes, then ": " and the words
/// shown to the person (e.g. <c>UpdateRequired: this version is below the minimum 3.9.0</c>), so
/// the code decides what happens and the words are shown as they are.
/// </summary>
public static class JoinRejectionReasons
{
    public const string UpdateRequired = "UpdateRequired";
    /// <summary>The host is refusing new sources for a while after wrong passwords from several.</summary>
    public const string HostGuarded = "HostGuarded";
    /// <summary>Nobody is sharing under that id (yet): the host may be starting up.</summary>
    public const string HostNotSharing = "HostNotSharing";
    public const string WrongPassword = "WrongPassword";
    /// <summary>This source offered too many wrong passwords and is blocked for a while.</summary>
    public const string TooManyAttempts = "TooManyAttempts";

    public static bool IsUpdateRequired(string? reason) => HasCode(reason, UpdateRequired);
    public static bool IsHostGuarded(string? reason) => HasCode(reason, HostGuarded);
    public static bool IsHostNotSharing(string? reason) => HasCode(reason, HostNotSharing);
    public static bool IsPasswordFailure(string? reason) => HasCode(reason, WrongPassword);
    public static bool IsTooManyAttempts(string? reason) => HasCode(reason, TooManyAttempts);

    internal static bool HasCode(string? reason, string code) =>
        reason is not null
        && reason.StartsWith(code, StringComparison.Ordinal)
        && (reason.Length == code.Length || reason[code.Length] == ':');
}

/// <summary>
/// Why a session ended. The server's own reasons start with <see cref="Server"/> and ": "; any
/// other reason is the host's.
/// </summary>
public static class SessionEndReasons
{
    public const string Server = "Server";

    public static bool IsFromServer(string? reason) => JoinRejectionReasons.HasCode(reason, Server);
}
