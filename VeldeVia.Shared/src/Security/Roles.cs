namespace VeldeVia.Shared.Security;

/// <summary>
/// User role constants - the authorization vocabulary used across the signalling server, host, and viewer.
/// </summary>
public static class Roles
{
    /// <summary>The admin role. The token role string is the wire token.</summary>
    public const string Admin = "FNCOnlineAdminUser";

    /// <summary>
    /// Plain-name roles; Admin uses a distinct token string, so always compare against these
    /// constants, not a literal "Admin".
    /// </summary>
    public const string User = "User";
    public const string Demo = "Demo";
}
