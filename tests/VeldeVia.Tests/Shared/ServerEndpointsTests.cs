using VeldeVia.Shared.Configuration;

namespace VeldeVia.Tests.Shared;

public class ServerEndpointsTests
{
    [Theory]
    [InlineData("https://server.example/", "https://server.example")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    public void HttpsAndLoopbackAreAccepted(string url, string expected)
    {
        var endpoints = new ServerEndpoints(url);

        Assert.Null(endpoints.ConfigurationError);
        Assert.Equal(expected, endpoints.BaseUrl);
        Assert.Equal(expected + "/hubs/signaling", endpoints.SignalingHubUrl);
    }

    [Fact]
    public void PlainHttpToAnotherHostIsRefusedUnlessAllowed()
    {
        var refused = new ServerEndpoints("http://server.example");
        Assert.False(refused.IsConfigured);
        Assert.Equal(string.Empty, refused.BaseUrl);
        Assert.Contains("plain HTTP", refused.ConfigurationError);

        var allowed = new ServerEndpoints("http://server.example", allowInsecure: true);
        Assert.Equal("http://server.example", allowed.BaseUrl);
        Assert.True(allowed.InsecureTransportAllowed);
    }

    [Fact]
    public void LegacyHubUrlGivesTheBase()
    {
        var endpoints = new ServerEndpoints(null, "https://hub.example:8443/hubs/signaling");

        Assert.Equal("https://hub.example:8443", endpoints.BaseUrl);
    }

    [Fact]
    public void UpdateCheckQueryCarriesTheAppIdOnlyWhenGiven()
    {
        var endpoints = new ServerEndpoints("https://server.example");

        Assert.Equal("https://server.example/api/version?v=2.0&appId=x1", endpoints.UpdateCheckUrl(" x1 ", "2.0"));
        Assert.Equal("https://server.example/api/version?v=2.0", endpoints.UpdateCheckUrl("  ", "2.0"));
    }
}
