namespace VeldeVia.Engine.Services;

/// <param name="Outcome">What the source did — see <see cref="TokenRefreshOutcome"/>.</param>
/// <param name="Token">A replacement token when <paramref name="Outcome"/> is
/// <see cref="TokenRefreshOutcome.Replaced"/>; the caller's own token when it is
/// <see cref="TokenRefreshOutcome.Unchanged"/>; otherwise empty.</param>
public readonly record struct TokenRefreshResult(TokenRefreshOutcome Outcome, string Token)
{
    /// <summary>No refresh path exists for this caller.</summary>
    public static readonly TokenRefreshResult Unavailable = new(TokenRefreshOutcome.Unavailable, string.Empty);

    /// <summary>
    /// A re-issue just failed and another attempt now would begin with that
    /// exact failure and change nothing.
    /// </summary>
    public static readonly TokenRefreshResult Suppressed = new(TokenRefreshOutcome.Suppressed, string.Empty);

    /// <summary>
    /// Replaced carries a token the caller has not presented yet.
    /// </summary>
    public static TokenRefreshResult Replaced(string token) => new(TokenRefreshOutcome.Replaced, token);

    /// <summary>
    /// Unchanged returns the caller's own token; the retry handler treats an echo of the refused
    /// token as no retry.
    /// </summary>
    public static TokenRefreshResult Unchanged(string token) => new(TokenRefreshOutcome.Unchanged, token);

    /// <summary>True when <see cref="AuthTokenRetryHandler"/> should replay the
    /// request on <see cref="Token"/>.</summary>
    public bool ShouldRetry => Outcome is TokenRefreshOutcome.Replaced or TokenRefreshOutcome.Unchanged;
}
