namespace VeldeVia.Engine.Services;

/// <summary>
/// Fixed-callback source with no refresh path: a refused token is never
/// replaced.
/// </summary>
public sealed class DelegateAuthTokenSource : IAuthTokenSource
{
    private readonly Func<Task<string>> _acquire;

    public DelegateAuthTokenSource(Func<Task<string>> acquire)
    {
        _acquire = acquire ?? throw new ArgumentNullException(nameof(acquire));
    }

    public Task<string> GetTokenAsync() => _acquire();

    /// <summary>
    /// Always Unavailable, so the retry handler returns the first 401 without replaying.
    /// </summary>
    public Task<TokenRefreshResult> RejectAsync(string rejectedToken)
        => Task.FromResult(TokenRefreshResult.Unavailable);
}
