using System.Threading.Tasks;

namespace VeldeVia.Engine.Services;

/// <summary>
/// The outcome of a token refresh attempt.
/// </summary>
public enum TokenRefreshOutcome
{
    Replaced,
    Unchanged,
    Unavailable,
    Suppressed
}

/// <summary>
/// The live sign-in token, shared by whatever in the process talks to the
/// remote broker.
/// </summary>
public interface IAuthTokenSource
{
/// <summary>
/// May return null when no token is available.
/// </summary>
Task<string?> GetTokenAsync();

/// <summary>
/// Reports that <paramref name="rejectedToken"/> stopped authenticating.
/// </summary>
Task<TokenRefreshResult> RejectAsync(string rejectedToken);
}
