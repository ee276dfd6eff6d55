using Microsoft.AspNetCore.Builder;
using VeldeVia.Server;

namespace VeldeVia.Tests;

/// <summary>stubs/VeldeVia.Server started in-process on 127.0.0.1 with a free port.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }

    private StubServer(WebApplication app)
    {
        _app = app;
        BaseUrl = app.Urls.First();
    }

    public static async Task<StubServer> StartAsync(params string[] settings)
    {
        var app = ServerProgram.Create(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        return new StubServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
