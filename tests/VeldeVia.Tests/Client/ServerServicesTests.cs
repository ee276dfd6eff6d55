using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Client.Services;
using VeldeVia.Shared.Configuration;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Tests.Client;

/// <summary>The client's services against the server stand-in, as ClientServices builds them.</summary>
public class ServerServicesTests
{
    static ServerServicesTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-services-").FullName);

    [Fact]
    public async Task ASessionCodeResolvesToItsHostUntilStopped()
    {
        await using var server = await StubServer.StartAsync("--Users:0:Email=ada@site.example", "--Users:0:Password=pw");
        var endpoints = new ServerEndpoints(server.BaseUrl);
        var auth = new AuthService(endpoints, NullLogger<AuthService>.Instance);
        Assert.True((await auth.LoginAsync("ada@site.example", "pw")).ok);
        var codes = new SessionCodeService(endpoints, auth, NullLogger<SessionCodeService>.Instance);

        var (code, sessionId, error) = await codes.CreateSessionAsync("1234567890");

        Assert.Null(error);
        Assert.Equal("1234567890", sessionId);
        Assert.Equal("1234567890", await codes.ResolveCodeAsync(code!));
        await codes.StopSessionAsync();
        Assert.Null(await codes.ResolveCodeAsync(code!));
    }

    [Fact]
    public async Task TheUpdateCheckReadsTheServersVersionAndEnforcementBlocksBelowTheMinimum()
    {
        await using var server = await StubServer.StartAsync("--Update:LatestVersion=99.0.0.0", "--Update:MinRequiredVersion=98.0");
        var updates = new UpdateService(new ServerEndpoints(server.BaseUrl), NullLogger<UpdateService>.Instance);

        var (exists, required, info) = await updates.CheckAsync();

        Assert.True(exists);
        Assert.True(required);
        var enforcement = UpdateEnforcement.Evaluate(info!.MinRequiredVersion, info.LatestVersion, UpdateService.CurrentVersion);
        Assert.Equal(UpdateEnforcementState.BlockedUpdateAvailable, enforcement.State);
    }

    [Fact]
    public async Task ARegisteredHostIsKnownButNotOnlineAndAnUnknownOneIsAbsent()
    {
        await using var server = await StubServer.StartAsync();
        var endpoints = new ServerEndpoints(server.BaseUrl);
        var status = new HostStatusService(endpoints, NullLogger<HostStatusService>.Instance);
        var appId = AppIdentity.GetOrCreateAppId();

        new HostRegistrationService(endpoints, NullLogger<HostRegistrationService>.Instance).RegisterInBackground();

        IReadOnlyDictionary<string, bool?> answer = new Dictionary<string, bool?>();
        for (var i = 0; i < 50 && !answer.ContainsKey(appId); i++)
        {
            await Task.Delay(100);
            answer = await status.GetStatusesAsync([appId, "0000000001"]);
        }
        Assert.False(answer[appId]);
        Assert.False(answer.ContainsKey("0000000001"));
    }
}
