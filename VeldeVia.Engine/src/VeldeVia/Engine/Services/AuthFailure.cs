using System.Net.Http;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Classifies failures found anywhere in an exception chain.
/// </summary>
public static class AuthFailure
{
    /// <summary>True when the request was refused with 401 — the bearer token
    /// was refused — either as a structured status or, failing that, as text.</summary>
    public static bool IsUnauthorized(Exception error)
    {
        // Walk the chain: the refusal may be wrapped by a hub or a retry.
        for (var current = error; current is not null; current = current.InnerException)
        {
            // A structured status is preferred; the text match below runs only when no such status
            // was found on this link.
            if (current is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            {
                return true;
            }

            // Fallback for shapes that carry no status code, matched against
            // both halves of the text; a refused WebSocket upgrade names only the code.
            if (current.Message.Contains("401", StringComparison.Ordinal) &&
                (current.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) || current is System.Net.WebSockets.WebSocketException))
            {
                return true;
            }
        }

        // An exception whose chain never mentions a refusal, including a lone exception with no
        // inner one, is classified as not unauthorized.
        return false;
    }
}
