using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;

namespace Signaling;

/// <summary>
/// Holds the signaling token that the hub connection presents. It is fetched once from the token
/// source, handed out until the server refuses it, and then replaced through the source.
/// </summary>
internal sealed class SignalingTokenCache
{
    private readonly IAuthTokenSource source;
    private readonly ILogger logger;
    private readonly object sync = new();
    private string? token;
    private bool initialized;

    public SignalingTokenCache(IAuthTokenSource source, ILogger logger, string? initialToken)
    {
        this.source = source;
        this.logger = logger;
        token = initialToken;
        initialized = !string.IsNullOrEmpty(initialToken);
    }

    /// <summary>Fetches a token from the source while none is held.</summary>
    public async Task EnsureInitializedAsync()
    {
        lock (sync)
        {
            if (initialized && !string.IsNullOrEmpty(token))
                return;
        }
        var fetched = await source.GetTokenAsync().ConfigureAwait(false);
        lock (sync)
        {
            // A token that arrived meanwhile (a replacement after a refusal) is kept.
            if (string.IsNullOrEmpty(token))
                token = fetched;
            initialized = true;
        }
    }

    public bool IsTokenMissing()
    {
        lock (sync)
            return string.IsNullOrEmpty(token);
    }

    /// <summary>The held token, fetched first when none is held; empty when the source has none.</summary>
    public async Task<string> GetAccessTokenAsync()
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        lock (sync)
            return token ?? string.Empty;
    }

    /// <summary>
    /// The server refused the held token: the source is told which one, and its replacement is
    /// held from now on. Without a different token the held one is dropped, so the next read
    /// asks the source again.
    /// </summary>
    public async Task HandleUnauthorizedAsync()
    {
        string? rejected;
        lock (sync)
            rejected = token;
        if (string.IsNullOrEmpty(rejected))
            return;
        try
        {
            var refresh = await source.RejectAsync(rejected).ConfigureAwait(false);
            bool replaced = refresh.ShouldRetry && !string.IsNullOrEmpty(refresh.Token) && refresh.Token != rejected;
            lock (sync)
            {
                if (token == rejected)
                {
                    token = replaced ? refresh.Token : null;
                    initialized = replaced;
                }
            }
            logger.LogWarning("The signaling server refused its token; {Outcome}",
                replaced ? "a replacement is used from the next connect on" : "no replacement was on offer (" + refresh.Outcome + ")");
        }
        catch (Exception ex)
        {
            lock (sync)
            {
                if (token == rejected)
                {
                    token = null;
                    initialized = false;
                }
            }
            logger.LogWarning(ex, "Replacing the refused signaling token failed");
        }
    }
}

/// <summary>Thrown by a connect attempt that has no signaling token to present.</summary>
internal sealed class NoSignalingTokenException : Exception
{
    public NoSignalingTokenException()
        : base("No signaling token is available yet")
    {
    }
}
