using Microsoft.Extensions.Logging;
using Signaling;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Services;
using VeldeVia.Client.Sessions;
using VeldeVia.Engine;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Client;

/// <summary>ClientServices as the client makes it, with a settings file that names the server stand-in.</summary>
[Collection(nameof(AuthService))]
public class ClientServicesTests
{
    // The settings file and the saved sign-in are kept under the roaming AppData folder, which is
    // XDG_CONFIG_HOME off Windows.
    static ClientServicesTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-client-").FullName);

    private static Task<StubServer> StartServerAsync() =>
        StubServer.StartAsync("--Users:0:Email=ada@site.example", "--Users:0:Password=correct horse");

    private static ClientServices StartClient(StubServer server)
    {
        var path = new SettingsService().SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $$"""{ "ServerBaseUrl": "{{server.BaseUrl}}" }""");
        return new ClientServices();
    }

    [Fact]
    public async Task TheServerTheSettingsFileNamesIsReachedForTheAccountFreeTokenAndSignIn()
    {
        await using var server = await StartServerAsync();
        var services = StartClient(server);

        Assert.False(string.IsNullOrEmpty(await services.GetSignalingTokenAsync()));
        var (ok, error) = await services.Auth.LoginAsync("ada@site.example", "correct horse");
        Assert.True(ok, error);
    }

    [Fact]
    public async Task ASavedSignInTheServerRefusesIsDroppedAndTheAccountFreeTokenServesInstead()
    {
        await using (var before = await StartServerAsync())
            Assert.True((await StartClient(before).Auth.LoginAsync("ada@site.example", "correct horse")).ok);
        // The server starts again with a new signing key, so the sign-in saved before is refused.
        await using var server = await StartServerAsync();
        var viewer = StartClient(server);
        Assert.True(viewer.Auth.TryAutoLogin());
        var saved = viewer.Auth.CurrentToken;
        var rejected = false;
        viewer.Auth.SessionRejected += () => rejected = true;
        var host = new ClientServices();
        Assert.True((await host.Auth.LoginAsync("ada@site.example", "correct horse")).ok);
        var (code, sessionId, _) = await host.SessionCodes.CreateSessionAsync("1234567890");

        Assert.Equal(sessionId, await viewer.SessionCodes.ResolveCodeAsync(code!));

        Assert.True(rejected);
        Assert.False(viewer.Auth.IsLoggedIn);
        Assert.NotEqual(saved, await viewer.GetSignalingTokenAsync());
    }

    [Fact]
    public void TheWebRtcAndSignalingEntriesReachTheWebRtcLogAndTheRestOnlyTheDebugLog()
    {
        var services = new ClientServices();
        var mark = Guid.NewGuid().ToString("N");

        services.CreateLogger<SignalingClient>().LogInformation("hub {Mark}", mark);
        services.LoggerFactory.CreateLogger("sip.RTCPeerConnection").LogWarning("ice {Mark}", mark);
        services.CreateLogger<ClientServices>().LogInformation("other {Mark}", mark);

        Assert.Equal(["hub " + mark, "ice " + mark],
            WebRtcLogService.Instance.Entries.Select(e => e.Message).Where(m => m.EndsWith(mark)));
        Assert.Equal(3, DebugLogService.Instance.Entries.Count(e => e.Message.EndsWith(mark)));
    }

    [Fact]
    public async Task ASignedOutHostIsOnlineAgainAfterTheServerRestartsAndANewViewerJoins()
    {
        var before = await StartServerAsync();
        var services = StartClient(before);
        var host = VeldeViaEngine.CreateHostSession(services);
        var appId = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        var hosting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.ReadyForViewers += () => hosting.TrySetResult();
        await host.ConnectAsync(appId, "abc123");
        await hosting.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The server starts again on the same address with a new signing key: the host's
        // account-free token is refused from now on.
        await before.DisposeAsync();
        await using var server = await StubServer.StartAsync("--urls", before.BaseUrl);

        var joined = false;
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !joined && DateTime.UtcNow < deadline;)
        {
            var viewer = await VeldeViaEngine.CreateViewerSessionAsync(services, services.SignalingHubUrl,
                await services.GetSignalingTokenAsync(), "viewer", appId, services.GetSignalingTokenAsync);
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            viewer.Signaling.OnSessionReady += () => answer.TrySetResult(true);
            viewer.Signaling.OnJoinRejected += _ => answer.TrySetResult(false);
            _ = new ViewerConnection(viewer.Signaling, viewer.WebRtc, appId, new ViewerIdentityDto { AppId = "1234567890" });
            try
            {
                await viewer.Signaling.StartAsync();
                await viewer.Signaling.JoinSessionAsync(appId, false, "abc123");
                joined = await answer.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception) { await Task.Delay(1000); }
            await viewer.WebRtc.DisposeAsync();
            await viewer.Signaling.DisposeAsync();
        }
        await host.StopAsync();

        Assert.True(joined);
    }
}
