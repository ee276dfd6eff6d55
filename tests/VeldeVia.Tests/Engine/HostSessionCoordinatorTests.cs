using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Engine;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.HostSession;
using VeldeVia.Engine.Services;
using VeldeVia.Server;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

/// <summary>
/// Hosting and viewing through VeldeViaEngine as the client calls it, against the server stand-in
/// on 127.0.0.1 and the SIPSorcery stand-in.
/// </summary>
public sealed class HostSessionCoordinatorTests : IAsyncLifetime
{
    private const string Password = "abc123";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    private WebApplication server = null!;
    private Environment environment = null!;
    private HostSessionCoordinator host = null!;
    private readonly string appId = Random.Shared.Next(100_000_000, 999_999_999).ToString();
    private readonly List<ViewerSession> viewers = new();

    /// <summary>The client's side of the engine: a demo token from the server, settings in a scratch file.</summary>
    private sealed class Environment(string baseUrl, string token) : IEngineEnvironment
    {
        public ILoggerFactory LoggerFactory => NullLoggerFactory.Instance;
        public SettingsService Settings { get; } = new(Path.Combine(Path.GetTempPath(), "veldevia-test-" + Guid.NewGuid().ToString("N") + ".json"));
        public IceServerProvider IceServers { get; } = new(baseUrl + "/api/ice-servers", () => Task.FromResult<string?>(token), NullLogger.Instance);
        public string SignalingHubUrl => baseUrl + "/hubs/signaling";
        public string ServerUrl => baseUrl;
        public Task<string?> GetSignalingTokenAsync() => Task.FromResult<string?>(token);
        public void ReportConnectionError(string role, string? sessionId, string message, Exception? exception) { }
    }

    public async Task InitializeAsync()
    {
        server = ServerProgram.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var baseUrl = server.Urls.First();
        using var http = new HttpClient();
        var issued = await http.GetFromJsonAsync<TokenAnswer>(baseUrl + "/api/auth/demo-token");
        environment = new Environment(baseUrl, issued!.Token);
        host = VeldeViaEngine.CreateHostSession(environment);
    }

    public async Task DisposeAsync()
    {
        foreach (var viewer in viewers)
        {
            await viewer.WebRtc.DisposeAsync();
            await viewer.Signaling.DisposeAsync();
        }
        await host.StopAsync();
        await server.DisposeAsync();
    }

    private sealed record TokenAnswer(string Token);

    private static async Task<T> Within<T>(TaskCompletionSource<T> source)
        => await source.Task.WaitAsync(Patience);

    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task HostAsync()
    {
        var ready = Signal<bool>();
        host.ReadyForViewers += () => ready.TrySetResult(true);
        host.ConnectFailed += message => ready.TrySetException(new Exception(message));
        await host.ConnectAsync(appId, Password);
        await Within(ready);
    }

    /// <summary>A viewer as the client builds one: signaling started, joined, WebRTC offered once the session is ready.</summary>
    private async Task<ViewerSession> ViewAsync(string password, Action<ViewerSession>? wire = null)
    {
        var viewer = await VeldeViaEngine.CreateViewerSessionAsync(environment, environment.SignalingHubUrl,
            await environment.GetSignalingTokenAsync(), "test viewer", appId);
        viewers.Add(viewer);
        wire?.Invoke(viewer);
        viewer.Signaling.OnSessionReady += viewer.WebRtc.StartConnection;
        await viewer.WebRtc.InitializeAsync();
        await viewer.Signaling.StartAsync();
        await viewer.Signaling.JoinSessionAsync(appId, false, password);
        return viewer;
    }

    [Fact]
    public async Task HostingJoinsTheHubAndReachesSessionReadyWhenAViewerArrives()
    {
        var sessionReady = Signal<bool>();
        host.SessionReady += () => sessionReady.TrySetResult(true);

        await HostAsync();
        Assert.True(host.IsHosting);
        await ViewAsync(Password);

        Assert.True(await Within(sessionReady));
    }
}
