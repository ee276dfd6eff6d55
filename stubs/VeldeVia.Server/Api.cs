// Stands in for the VeldeVia server: the web API under /api that the client, the engine and the
// setup program call, with the request and answer shapes those callers use.
using System.Security.Cryptography;
using System.Text.Json;

namespace VeldeVia.Server;

internal sealed record LoginRequest(string? Email, string? Password);
internal sealed record CreateSessionRequest(string? HostSessionId);
internal sealed record ResolveCodeRequest(string? Code);
internal sealed record StopSessionRequest(string? SessionCode);
internal sealed record RegisterHostRequest(string? HostId, string? MachineName, string? OsVersion, string? AppVersion);
internal sealed record HostStatusRequest(List<string>? HostIds);
internal sealed record IceServer(List<string> Urls, string? Username, string? Credential);
internal sealed record User(string Email, string Password);

internal static class Api
{
    private static readonly TimeSpan LoginLifetime = TimeSpan.FromDays(7);

    public static void Map(WebApplication app)
    {
        var config = app.Configuration;
        var tokens = app.Services.GetRequiredService<Tokens>();
        var state = app.Services.GetRequiredService<SessionState>();
        var demoTokenLifetime = config.GetValue("DemoTokenLifetime", TimeSpan.FromHours(24));

        app.MapMethods("/api/auth/demo-token", ["GET", "POST"], () =>
        {
            var (token, expiration) = tokens.Issue(null, demoTokenLifetime);
            return Results.Ok(new { token, expiration });
        });

        app.MapPost("/api/auth/login", (LoginRequest request) =>
        {
            // Accounts come from the Users setting only.
            var users = config.GetSection("Users").Get<List<User>>() ?? [];
            var user = users.FirstOrDefault(u => string.Equals(u.Email, request.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user == null || string.IsNullOrEmpty(user.Password) || user.Password != request.Password)
                return Results.Text("Invalid email or password.", statusCode: StatusCodes.Status401Unauthorized);
            var (token, expiration) = tokens.Issue(user.Email, LoginLifetime);
            return Results.Ok(new { email = user.Email, token, expiration });
        });

        app.MapGet("/api/ice-servers", () => config.GetSection("IceServers").Get<List<IceServer>>() ?? []);

        app.MapGet("/api/tuning", () =>
        {
            var file = config["TuningFile"];
            return string.IsNullOrWhiteSpace(file)
                ? Results.Text("{}", "application/json")
                : Results.Text(File.ReadAllText(file), "application/json");
        });

        app.MapGet("/api/version", () => VersionInfo(config));

        app.MapPost("/api/sessions/create", (CreateSessionRequest request, HttpContext context) =>
        {
            if (context.Items[Tokens.HolderKey] is not TokenHolder { Email: not null } holder)
                return Results.Text("Sign in to create a session code.", statusCode: StatusCodes.Status401Unauthorized);
            if (string.IsNullOrWhiteSpace(request.HostSessionId))
                return Results.BadRequest("hostSessionId is required.");
            var hostId = request.HostSessionId.Trim();
            var code = state.CreateCode(hostId, holder.Subject, out var expiresAt);
            return Results.Ok(new { sessionCode = code, sessionId = hostId, expiresAt, signalingUrl = HubUrl(context) });
        });

        app.MapPost("/api/sessions/resolve", (ResolveCodeRequest request, HttpContext context) =>
        {
            var hostId = state.ResolveCode(Digits(request.Code));
            return hostId == null
                ? Results.NotFound("Unknown or expired session code.")
                : Results.Ok(new { sessionId = hostId, signalingUrl = HubUrl(context) });
        });

        app.MapPost("/api/sessions/stop", (StopSessionRequest request, HttpContext context) =>
        {
            if (context.Items[Tokens.HolderKey] is not TokenHolder holder)
                return Results.Unauthorized();
            return state.StopCode(Digits(request.SessionCode), holder.Subject) switch
            {
                true => Results.Ok(),
                false => Results.StatusCode(StatusCodes.Status403Forbidden),
                null => Results.NotFound(),
            };
        });

        app.MapPost("/api/hosts/register", (RegisterHostRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.HostId))
                return Results.BadRequest("hostId is required.");
            state.Register(request.HostId.Trim());
            return Results.Ok();
        });

        app.MapPost("/api/host-status", (HostStatusRequest request) =>
            state.Statuses(request.HostIds ?? []).Select(s => new { hostId = s.HostId, online = s.Online }));

        app.MapPost("/api/diagnostics/bug-report", (JsonElement report) => Save(config, "bug-report", report));

        app.MapPost("/api/diagnostics/install-log", (JsonElement report) => Save(config, "install-log", report));

        app.MapPost("/api/diagnostics/session-bundle", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest("A multipart form is expected.");
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null)
                return Results.BadRequest("The form has no file.");
            var name = $"session-bundle-{Safe(form["sessionId"])}-{Safe(form["machine"])}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{SessionState.NewSecret()[..8]}.zip";
            await using (var target = File.Create(Path.Combine(UploadFolder(config), name)))
                await file.CopyToAsync(target);
            return Results.Ok(new { stored = name });
        });
    }

    /// <summary>The version manifest from the Update setting, with the installer's size and hash read from the downloads folder.</summary>
    private static IResult VersionInfo(IConfiguration config)
    {
        var update = config.GetSection("Update");
        if (string.IsNullOrWhiteSpace(update["LatestVersion"]))
            return Results.Json<object?>(null);
        var fileName = update["FileName"] ?? "";
        var path = fileName.Length > 0 && config["DownloadsFolder"] is { } folder ? Path.Combine(folder, fileName) : null;
        long size = 0;
        var sha256 = "";
        if (path != null && File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            size = stream.Length;
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        return Results.Ok(new
        {
            latestVersion = update["LatestVersion"],
            minRequiredVersion = update["MinRequiredVersion"] ?? "",
            downloadUrl = fileName.Length > 0 ? "/downloads/" + fileName : "",
            releaseNotes = update["ReleaseNotes"] ?? "",
            fileName,
            sizeBytes = size,
            sha256,
        });
    }

    private static string HubUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}/hubs/signaling";

    private static string Digits(string? code) => new((code ?? "").Where(char.IsDigit).ToArray());

    private static string Safe(string? text) => new((text ?? "").Where(char.IsLetterOrDigit).Take(40).ToArray());

    private static string UploadFolder(IConfiguration config)
    {
        var folder = config["UploadFolder"] ?? Path.Combine(Path.GetTempPath(), "VeldeVia.Server", "uploads");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static IResult Save(IConfiguration config, string kind, JsonElement report)
    {
        var name = $"{kind}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{SessionState.NewSecret()[..8]}.json";
        File.WriteAllText(Path.Combine(UploadFolder(config), name), report.GetRawText());
        return Results.Ok(new { stored = name });
    }
}
