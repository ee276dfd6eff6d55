using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Fetches the STUN and TURN servers from the web API (a JSON array of RtcIceServer) for each new
/// peer, since TURN credentials expire. Without them a peer still connects over host candidates.
/// </summary>
public sealed class IceServerProvider
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string iceServersUrl;
    private readonly Func<Task<string?>> getToken;
    private readonly ILogger logger;
    private readonly HttpClient http;

    public IceServerProvider(string iceServersUrl, Func<Task<string?>> getToken, ILogger logger, HttpClient? http = null)
    {
        this.iceServersUrl = iceServersUrl;
        this.getToken = getToken;
        this.logger = logger;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<List<RtcIceServer>> GetIceServersAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, iceServersUrl);
            var token = await getToken().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var servers = await response.Content.ReadFromJsonAsync<List<RtcIceServer>>(Json).ConfigureAwait(false) ?? new();
            servers.RemoveAll(s => s.Urls.Count == 0);
            logger.LogInformation("ICE servers: {Urls}", servers.Count == 0 ? "none" : string.Join(" ", servers.SelectMany(s => s.Urls)));
            return servers;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            logger.LogWarning("ICE servers could not be fetched from {Url} ({Reason}) - connecting without STUN or TURN", iceServersUrl, ex.Message);
            return new();
        }
    }

    /// <summary>TURN was configured but <paramref name="who"/>'s connection gathered no relay candidate.</summary>
    public void ReportRelayMissing(string who)
    {
        logger.LogWarning("No TURN relay for {Who}: a peer behind a strict NAT cannot reach this connection", who);
    }
}
