using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Recovers an in-flight request whose bearer token was refused.
///
/// <para>Scope is deliberately narrow:
/// <list type="bullet">
/// <item><description>One retry, and only on 401.</description></item>
/// <item><description>The retry presents a <i>different</i> token, obtained
/// through <see cref="IAuthTokenSource.RejectAsync"/>. If no different token is
/// on offer the 401 is returned unchanged rather than replayed — replaying the
/// rejected token can only produce the same answer again.</description></item>
/// <item><description>The replayed content is buffered before the first send,
/// because an <see cref="HttpRequestMessage"/> cannot be reused.</description></item>
/// </list></para>
///
/// <code>
/// new AuthTokenRetryHandler(tokens, logger, innerHandler: httpHandler)
/// </code>
/// </summary>
public sealed class AuthTokenRetryHandler : DelegatingHandler
{
    private readonly IAuthTokenSource _tokens;
    private readonly ILogger? _logger;

    public AuthTokenRetryHandler(
        IAuthTokenSource tokens,
        ILogger? logger = null,
        HttpMessageHandler? innerHandler = null)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _logger = logger;
        InnerHandler = innerHandler ?? new HttpClientHandler();
    }

    /// <summary>
    /// Requests without a bearer token pass straight through; only a request that presented one can
    /// be recovered, and at most one replay is ever made per call.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Buffer before the first send: once SendAsync has been called the
        // original request's content stream may already be consumed, and a
        // replay built from a half-read stream is worse than the 401 it replaced.
        var rejectedToken = request.Headers.Authorization?.Parameter ?? string.Empty;

        if (string.IsNullOrEmpty(rejectedToken))
        {
            // Nothing presented, so there is nothing stale to have rejected.
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Buffering here, before the first send, is what lets Clone read the body again
        // afterwards; without it a streamed body could not be resent.
        if (request.Content is not null)
        {
            await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        }

        var first = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Any non-401 answer, including 403 and server errors, is returned untouched; only a
        // refused token is treated as recoverable.
        if (first.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            return first;
        }

        _logger?.LogWarning(
            "{Method} {Uri} was refused with 401 — the token this process is presenting is not one this server accepts. Replacing it and retrying once.",
            request.Method,
            request.RequestUri);

        // The source decides whether a different token exists; it receives the exact string that
        // was refused so it can tell a stale cache from a fresh refusal.
        var refresh = await _tokens.RejectAsync(rejectedToken).ConfigureAwait(false);

        // Replaying with the same token cannot change the outcome, so an Unchanged result that
        // echoes the refused token also ends here with the original 401.
        if (!refresh.ShouldRetry || string.IsNullOrEmpty(refresh.Token) || refresh.Token == rejectedToken)
        {
            // Either the source has no recovery path or it had nothing different
            // to offer. Hand back the 401 that was received: that is the truthful
            // answer.
            _logger?.LogWarning(
                "No replacement token is available ({Outcome}), so the 401 stands. A server that refuses the token it just issued usually means its signing key, issuer or audience changed without a restart, or this build is pointed at a different server than the one that issued the token.",
                refresh.Outcome);

            return first;
        }

        // The first response is disposed only once a replay is certain; on every earlier return
        // the caller owns it.
        first.Dispose();

        using var resent = await Clone(request).ConfigureAwait(false);
        // Headers copied by Clone include the old Authorization value, so it must be overwritten
        // after cloning, not before.
        resent.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", refresh.Token);

        var second = await base.SendAsync(resent, cancellationToken).ConfigureAwait(false);

        // A second 401 is logged and returned as is; there is no further loop, so one call never
        // sends more than two requests.
        if (second.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _logger?.LogError(
                "The replacement token was refused as well ({Method} {Uri}). Not retrying again: a server that rejects a freshly-issued token is misconfigured rather than stale, and retrying only adds load to the endpoint that issues them.",
                request.Method,
                request.RequestUri);
        }
        else
        {
            _logger?.LogInformation("{Method} {Uri} succeeded on the replacement token — the cached credential was stale.", request.Method, request.RequestUri);
        }

        return second;
    }

    /// <summary>
    /// Rebuilds a request that has already been sent, with its content replaced
    /// by a re-readable buffer. <see cref="HttpRequestMessage"/> cannot be sent
    /// twice, so the retry needs its own instance.
    /// </summary>
    private static async Task<HttpRequestMessage> Clone(HttpRequestMessage original)
    {
        // Version and policy are copied so the replay negotiates the same HTTP version as the
        // first attempt.
        var copy = new HttpRequestMessage(original.Method, original.RequestUri)
        {
            Version = original.Version,
            VersionPolicy = original.VersionPolicy
        };

        if (original.Content is not null)
        {
            // Buffered once by the caller, so this read does not depend on the
            // original stream still being open.
            var bytes = await original.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var content = new ByteArrayContent(bytes);

            // Content headers such as Content-Type belong to the content object, not the request,
            // so they are copied separately.
            foreach (var header in original.Content.Headers)
            {
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            copy.Content = content;
        }

        foreach (var header in original.Headers)
        {
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Options are copied through the dictionary interface so inner handlers see the same
        // per-request settings on the replay.
        foreach (var option in original.Options)
        {
            ((IDictionary<string, object?>)copy.Options)[option.Key] = option.Value;
        }

        return copy;
    }
}
