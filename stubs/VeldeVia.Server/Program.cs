// Stands in for the VeldeVia server: starts the signaling hub (/hubs/signaling), the web API (/api)
// and the downloads folder (/downloads/) where --urls says.
using Microsoft.Extensions.FileProviders;

namespace VeldeVia.Server;

public static class ServerProgram
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Settings (any configuration source, e.g. --Users:0:Email=a@b.example): Users (Email,
    /// Password), DemoTokenLifetime (24 hours), DownloadsFolder, UploadFolder, IceServers (Urls, Username, Credential), TuningFile,
    /// Update (LatestVersion, MinRequiredVersion, FileName, ReleaseNotes), JoinGuard (MaxAttempts,
    /// LockoutMinutes, TripFailures, BlockMinutes).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Tokens>();
        builder.Services.AddSingleton<SessionState>();
        var app = builder.Build();

        var tokens = app.Services.GetRequiredService<Tokens>();
        app.Use(async (context, next) =>
        {
            // The hub needs a token; an /api call is checked when it sends one.
            var sent = Tokens.Sent(context.Request);
            var hub = context.Request.Path.StartsWithSegments("/hubs/signaling");
            if ((hub || sent != null) && !context.Request.Path.StartsWithSegments("/api/auth"))
            {
                var holder = sent == null ? null : tokens.Read(sent);
                if (holder == null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                context.Items[Tokens.HolderKey] = holder;
            }
            await next();
        });

        var downloads = app.Configuration["DownloadsFolder"];
        if (!string.IsNullOrWhiteSpace(downloads) && Directory.Exists(downloads))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(downloads)),
                RequestPath = "/downloads",
                ServeUnknownFileTypes = true,
            });
        }

        app.MapHub<SignalingHub>("/hubs/signaling");
        Api.Map(app);
        return app;
    }
}
