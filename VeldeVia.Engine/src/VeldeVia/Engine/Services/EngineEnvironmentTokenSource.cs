namespace VeldeVia.Engine.Services;

/// <summary>
/// Bridges the retry handler onto the engine environment's token issuance, so
/// ordinary replacement and reactive 401 recovery go through the same source.
/// </summary>
public sealed class EngineEnvironmentTokenSource : IAuthTokenSource
{
    private readonly IEngineEnvironment _environment;

    public EngineEnvironmentTokenSource(IEngineEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    /// <summary>
    /// Ordinary token acquisition and 401 recovery share the environment, so a replacement issued
    /// after a refusal is what later requests receive too.
    /// </summary>
    public Task<string> GetTokenAsync() => _environment.GetSignalingTokenAsync();

    /// <summary>
    /// Whether a retry is allowed, suppressed or unavailable is decided entirely by the
    /// environment.
    /// </summary>
    public Task<TokenRefreshResult> RejectAsync(string rejectedToken)
        => _environment.OnSignalingTokenRejectedAsync(rejectedToken);
}
