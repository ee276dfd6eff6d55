using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Services;

/// <summary>
/// The account-free signaling token: fetched from the server's demo-token endpoint and kept until a
/// minute before it expires, or until the server refuses it.
/// </summary>
public sealed class DemoTokenService
{
    private readonly string _url;
    private readonly ILogger<DemoTokenService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTime _expiresUtc;

    public DemoTokenService(ServerConfig server, ILogger<DemoTokenService> logger)
    {
        _url = server.IsConfigured ? server.DemoTokenUrl : string.Empty;
        _logger = logger;
    }

    /// <summary>The token, or null when no server is configured or it could not be fetched.</summary>
    public async Task<string?> GetDemoTokenAsync()
    {
        if (_url.Length == 0)
            return null;

        await _gate.WaitAsync();
        try
        {
            if (_token != null && DateTime.UtcNow < _expiresUtc.AddMinutes(-1))
                return _token;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var answer = await http.GetFromJsonAsync<DemoTokenAnswer>(_url);
            _token = answer?.Token;
            _expiresUtc = answer?.Expiration.ToUniversalTime() ?? DateTime.MinValue;
            return _token;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not fetch a signaling token from {Url}", _url);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drops the kept token if it is the refused one, so the next read fetches a new one.</summary>
    public async Task InvalidateIfCurrentAsync(string rejectedToken)
    {
        await _gate.WaitAsync();
        if (_token == rejectedToken)
            _token = null;
        _gate.Release();
    }

    private sealed record DemoTokenAnswer(string? Token, DateTime Expiration);
}
