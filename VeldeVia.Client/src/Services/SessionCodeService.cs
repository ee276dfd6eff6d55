/*
 * Calls the server's session endpoints. It creates a session for this host and keeps its code and
 * id, resolves a viewer's code to a session id, and stops the current session. Every call builds a
 * fresh HttpClient with the base URL and the current bearer token. When a token source is
 * supplied, that client also retries once on 401 after a refresh. Failures are not thrown: create
 * returns an error string, resolve returns null, and stop logs and clears its state.
 * StopSessionAsync only acts after a CreateSessionAsync has set CurrentCode.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Models;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.Services;

public sealed class SessionCodeService
{
    private readonly string _serverBase;
    private readonly AuthService _auth;
    private readonly ILogger<SessionCodeService> _logger;
    private readonly IAuthTokenSource? _tokens;
    private readonly ILogger<AuthTokenRetryHandler>? _handlerLogger;

    /// <summary>
    /// Holds the raw code as the server returned it, without the display dash; set by
    /// CreateSessionAsync and cleared by StopSessionAsync.
    /// </summary>
    public string? CurrentCode { get; private set; }
    public string? CurrentSessionId { get; private set; }

    public SessionCodeService(
        ServerConfig server,
        AuthService auth,
        ILogger<SessionCodeService> logger,
        IAuthTokenSource? tokens = null,            // live token + 401 refresh
        ILogger<AuthTokenRetryHandler>? handlerLogger = null)
    {
        _serverBase = server.BaseUrl;
        _auth = auth;
        _logger = logger;
        _tokens = tokens;
        _handlerLogger = handlerLogger;
    }

    public async Task<(string? Code, string? SessionId, string? Error)> CreateSessionAsync(string hostSessionId)
    {
        // Checked before login, so a missing URL is what gets reported when both are absent.
        if (string.IsNullOrEmpty(_serverBase))
            return (null, null, "Server URL not configured.");

        if (!_auth.IsLoggedIn)
            return (null, null, "Not logged in.");

        try
        {
            // A client is built per call and disposed when the call ends, so a token that has
            // changed is picked up on the next call.
            using var http = BuildClient();
            var resp = await http.PostAsJsonAsync("/api/sessions/create",
                new CreateSessionRequestDto()
                {
                    HostSessionId = hostSessionId
                });

            if (!resp.IsSuccessStatusCode)
            {
                // The server's error body is passed to the caller verbatim inside the message.
                var body = await resp.Content.ReadAsStringAsync();
                return (null, null, $"Server error: {body}");
            }

            var result = await resp.Content.ReadFromJsonAsync<CreateResponse>();
            // A JSON body of null deserializes to null and is reported as an empty response.
            if (result == null) return (null, null, "Empty response");

            CurrentCode = result.SessionCode;
            CurrentSessionId = result.SessionId;

            // A six-character code is split 3-3 for display; for example, "482913" becomes
            // "482-913". Any other length is returned unchanged. CurrentCode keeps the unsplit
            // value.
            var formattedCode = result.SessionCode.Length == 6
                ? result.SessionCode[..3] + "-" + result.SessionCode[3..]
                : result.SessionCode;

            _logger.LogInformation("Session created: code={Code} id={Id}",
                formattedCode, result.SessionId);

            return (formattedCode, result.SessionId, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CreateSession failed");
            return (null, null, ex.Message);
        }
    }

    /// <summary>Resolves a 6-digit (or XXX-XXX formatted) code to session id.</summary>
    public async Task<string?> ResolveCodeAsync(string code)
    {
        // Unlike create, there is no login check here; without a token the request is sent with no
        // Authorization header.
        if (string.IsNullOrEmpty(_serverBase))
            return null;

        try
        {
            using var http = BuildClient();
            // The code is sent exactly as passed in; nothing here strips a dash or spaces.
            var resp = await http.PostAsJsonAsync("/api/sessions/resolve",
                new ResolveCodeRequestDto()
                {
                    Code = code
                });

            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Session code {Code} did not resolve: {Status}", code, resp.StatusCode);
                return null;
            }

            // A missing or null body yields a null session id, which is logged and returned as
            // unresolved.
            var json = await resp.Content.ReadFromJsonAsync<ResolveResponse>();
            _logger.LogInformation("Session code {Code} resolved to session {SessionId}", code, json?.SessionId);
            return json?.SessionId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ResolveCode failed for {Code}", code);
            return null;
        }
    }

    public async Task StopSessionAsync()
    {
        // With no created session there is nothing to stop, and no request is made.
        if (string.IsNullOrEmpty(CurrentCode) || string.IsNullOrEmpty(_serverBase))
            return;

        try
        {
            using var http = BuildClient();
            // The response status is not checked; only exceptions are logged.
            await http.PostAsJsonAsync("/api/sessions/stop",
                new StopSessionRequestDto()
                {
                    SessionCode = CurrentCode ?? string.Empty
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "StopSession call failed (non-fatal)");
        }
        finally
        {
            // Cleared in finally, so even a failed stop forgets the session and a second call does
            // nothing.
            CurrentCode = null;
            CurrentSessionId = null;
        }
    }

    private HttpClient BuildClient()
    {
        // With a token source, the retry handler retries once on 401 after a
        // refresh; without one, a plain client is used.
        var http = _tokens == null
            ? new HttpClient()
            : new HttpClient(new AuthTokenRetryHandler(_tokens, _handlerLogger));

        // Relative paths such as "/api/sessions/create" resolve against this base. A malformed URL
        // throws here, inside each caller's try.
        http.BaseAddress = new Uri(_serverBase);
        // The token is read once when the client is built. A refresh by the retry handler does not
        // change this default header.
        if (!string.IsNullOrEmpty(_auth.CurrentToken))
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _auth.CurrentToken);
        return http;
    }

    /// <summary>
    /// Only SessionCode and SessionId are read by this class.
    /// </summary>
    public record CreateResponse(
        string SessionCode,
        string SessionId,
        DateTimeOffset ExpiresAt,
        string SignalingUrl);

    public record ResolveResponse(string SessionId, string SignalingUrl);
}
