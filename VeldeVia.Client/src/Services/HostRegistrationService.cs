using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// Phones home so unattended access can work when this computer is turned on. POSTs one
/// registration to the api server's <c>/api/hosts/register</c> on startup, so the server knows
/// the host.
/// <para>
/// Fire-and-forget by design: if the server is unreachable the host carries on fully usable —
/// registration is purely how OTHER machines find it.
/// </para>
/// </summary>
public sealed class HostRegistrationService
{
    private readonly ServerConfig _server;
    private readonly ILogger<HostRegistrationService> _logger;

    public HostRegistrationService(ServerConfig server, ILogger<HostRegistrationService> logger)
    {
        _server = server;
        _logger = logger;
    }

    /// <summary>Starts the one-shot registration in the background. No-op when no server is configured.</summary>
    public void RegisterInBackground()
    {
        if (!_server.IsConfigured) return;
        // Not awaited, so startup never waits on the network, and RegisterAsync catches every
        // exception itself.
        Task.Run(RegisterAsync);
    }

    private async Task RegisterAsync()
    {
        try
        {
            // A fresh HttpClient is used once per registration; the 15-second timeout keeps an
            // unreachable server from holding the background task open.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response = await http.PostAsJsonAsync(_server.BaseUrl + "/api/hosts/register", new RegisterHostRequestDto
            {
                HostId = AppIdentity.GetOrCreateAppId(),
                MachineName = Environment.MachineName,
                OsVersion = Environment.OSVersion.VersionString,
                AppVersion = AppVersion.Current,
            });
            // A non-success status is only logged and never retried; registration happens once per
            // startup.
            _logger.LogDebug("Host registration: {Status}", response.StatusCode);
        }
        catch (Exception ex)
        {
            // Server unreachable / no network yet — the host stays usable.
            _logger.LogDebug(ex, "Host registration skipped");
        }
    }
}
