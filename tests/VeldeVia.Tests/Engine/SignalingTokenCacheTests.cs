using Microsoft.Extensions.Logging.Abstractions;
using Signaling;
using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class SignalingTokenCacheTests
{
    private sealed class Source : IAuthTokenSource
    {
        public Queue<string?> Issued = new();
        public TokenRefreshResult OnReject;
        public List<string> Rejected = new();

        public Task<string?> GetTokenAsync() => Task.FromResult(Issued.Count > 0 ? Issued.Dequeue() : null);

        public Task<TokenRefreshResult> RejectAsync(string rejectedToken)
        {
            Rejected.Add(rejectedToken);
            return Task.FromResult(OnReject);
        }
    }

    [Fact]
    public async Task RefusedTokenIsReplacedByTheSourcesReplacement()
    {
        var source = new Source { OnReject = TokenRefreshResult.Replaced("second") };
        source.Issued.Enqueue("first");
        var cache = new SignalingTokenCache(source, NullLogger.Instance, null);

        Assert.Equal("first", await cache.GetAccessTokenAsync());
        await cache.HandleUnauthorizedAsync();

        Assert.Equal(new[] { "first" }, source.Rejected);
        Assert.Equal("second", await cache.GetAccessTokenAsync());
    }

    [Fact]
    public async Task WithoutReplacementTheTokenIsMissingUntilTheSourceIssuesOne()
    {
        var source = new Source { OnReject = TokenRefreshResult.Unavailable };
        source.Issued.Enqueue("first");
        var cache = new SignalingTokenCache(source, NullLogger.Instance, null);
        await cache.EnsureInitializedAsync();

        await cache.HandleUnauthorizedAsync();
        await cache.EnsureInitializedAsync();
        Assert.True(cache.IsTokenMissing());

        source.Issued.Enqueue("third");
        Assert.Equal("third", await cache.GetAccessTokenAsync());
        Assert.False(cache.IsTokenMissing());
    }
}
