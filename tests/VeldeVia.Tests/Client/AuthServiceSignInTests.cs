using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Client.Services;
using VeldeVia.Shared.Configuration;

namespace VeldeVia.Tests.Client;

// With ClientServicesTests, which signs in to the same per-user file, never at the same time.
[Collection(nameof(AuthService))]
public class AuthServiceSignInTests
{
    // The token is kept under the roaming AppData folder, which is XDG_CONFIG_HOME off Windows.
    static AuthServiceSignInTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-auth-").FullName);

    private static Task<StubServer> StartServerAsync() =>
        StubServer.StartAsync("--Users:0:Email=ada@site.example", "--Users:0:Password=correct horse");

    private static AuthService NewAuth(StubServer server) =>
        new(new ServerEndpoints(server.BaseUrl), NullLogger<AuthService>.Instance);

    [Fact]
    public async Task GoodCredentialsSignInAndTheTokenIsKeptForTheNextStart()
    {
        await using var server = await StartServerAsync();
        var auth = NewAuth(server);

        var (ok, error) = await auth.LoginAsync("ada@site.example", "correct horse");

        Assert.True(ok, error);
        Assert.True(auth.IsLoggedIn);
        Assert.False(string.IsNullOrEmpty(auth.CurrentToken));
        var nextStart = NewAuth(server);
        Assert.True(nextStart.TryAutoLogin());
        Assert.Equal("ada@site.example", nextStart.CurrentEmail);
        Assert.Equal(auth.CurrentToken, nextStart.CurrentToken);

        auth.Logout();
        Assert.False(NewAuth(server).TryAutoLogin());
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedWithTheServersReason()
    {
        await using var server = await StartServerAsync();
        var auth = NewAuth(server);

        var (ok, error) = await auth.LoginAsync("ada@site.example", "wrong");

        Assert.False(ok);
        Assert.Contains("Invalid email or password", error);
        Assert.False(auth.IsLoggedIn);
    }
}
