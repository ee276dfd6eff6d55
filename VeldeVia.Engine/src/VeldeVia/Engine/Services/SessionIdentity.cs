namespace VeldeVia.Engine.Services;

/// <summary>The session this process serves or views, as the client sets it; used to name logs.</summary>
public static class SessionIdentity
{
    public static string? Id { get; set; }

    /// <summary>The id with only letters and digits kept, fit for a file name; "none" when unset.</summary>
    public static string FileToken
    {
        get
        {
            var token = new string((Id ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray());
            return token.Length == 0 ? "none" : token;
        }
    }
}
