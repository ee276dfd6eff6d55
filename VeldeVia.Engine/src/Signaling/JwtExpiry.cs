using System.Text;
using System.Text.Json;

namespace Signaling;

/// <summary>
/// Reads the expiry ("exp", seconds since 1970 UTC) from a JWT's payload without checking its
/// signature: the client only needs to know when the server will stop accepting it.
/// </summary>
internal static class JwtExpiry
{
    /// <summary>The expiry in UTC, or null when the token is not a JWT or carries no expiry.</summary>
    public static DateTime? TryRead(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            // The payload is base64url without padding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("exp", out var exp)
                && exp.TryGetInt64(out var seconds))
                return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            return null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
