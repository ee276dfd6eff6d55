using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// Looks up which of the caller's hosts are online, for the Saved hosts list.
/// Backed by the api server's <c>POST /api/host-status</c>.
/// </summary>
public sealed class HostStatusService
{
    private readonly string _serverBase;
    private readonly ILogger<HostStatusService> _logger;
    /// <summary>
    /// A TickCount64 deadline in milliseconds; zero means no pause. It is read and written with
    /// Interlocked because calls may overlap.
    /// </summary>
    private long _pausedUntilTick;

    public HostStatusService(ServerConfig server, ILogger<HostStatusService> logger)
    {
        _serverBase = server.BaseUrl;
        _logger = logger;
    }

    /// <param name="hostIds">Host ids to check.</param>
    /// <returns>
    /// Per id: <c>true</c> = online; <c>false</c> = known but not online; <c>null</c> = the server
    /// gave no answer for it. Ids the server did not echo are absent; when the server gave no answer
    /// at all (unreachable, error, or a pre-feature server) the result is empty.
    /// </returns>
    public async Task<IReadOnlyDictionary<string, bool?>> GetStatusesAsync(
        IReadOnlyCollection<string> hostIds)
    {
        var none = new Dictionary<string, bool?>(); // "served, but nothing known"
        // Returns empty without contacting the server when there are no ids, no server is set, or
        // a pause is still running.
        if (hostIds.Count == 0 || string.IsNullOrEmpty(_serverBase)
            || Environment.TickCount64 < Interlocked.Read(ref _pausedUntilTick))
            return none;

        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(_serverBase), Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.PostAsJsonAsync("/api/host-status",
                new HostStatusRequestDto { HostIds = [.. hostIds] });
            // A 404 suggests a server without this endpoint and a 429 means rate limiting; both
            // pause further lookups, so the list does not keep requesting.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.TooManyRequests)
            {
                // A positive Retry-After delta wins, for example 30 seconds pauses for 30000 ms; a
                // missing, date-form or zero value falls back to 60 seconds, and a 404 pauses for
                // 2 minutes.
                var pause = response.StatusCode == HttpStatusCode.TooManyRequests
                    ? response.Headers.RetryAfter?.Delta is { } retryAfter && retryAfter > TimeSpan.Zero
                        ? retryAfter
                        : RateLimitedPause
                    : NotFoundPause;
                Interlocked.Exchange(
                    ref _pausedUntilTick,
                    Environment.TickCount64 + (long)pause.TotalMilliseconds);
                _logger.LogInformation(
                    "Host-status lookup answered {Status}; status dots pause for {Seconds}s",
                    (int)response.StatusCode,
                    (int)pause.TotalSeconds);
                return none;
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Host-status lookup failed: {Status}", response.StatusCode);
                return none;
            }
            var list = await response.Content.ReadFromJsonAsync<List<HostStatusDto>>();
            // ToDictionary throws on a duplicate HostId in the reply; the catch below turns that
            // into an empty result.
            return list?.ToDictionary(s => s.HostId, s => s.Online) ?? none;
        }
        catch (Exception ex)
        {
            // Non-fatal either way: the caller shows no status instead.
            _logger.LogDebug(ex, "Host-status lookup failed (non-fatal)");
            return none;
        }
    }

    private static readonly TimeSpan NotFoundPause = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RateLimitedPause = TimeSpan.FromSeconds(60);
}
