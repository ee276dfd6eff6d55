using System.Reflection;

namespace VeldeVia.Shared.Configuration;

/// <summary>
/// Single source of truth for the signalling server's URLs. Keep this the only place a signalling
/// URL is built.
/// </summary>
public sealed class ServerEndpoints
{
    public string BaseUrl { get; }

    /// <summary>
    /// BaseUrl is emptied whenever the input was blank or failed validation, so this is false in
    /// both cases.
    /// </summary>
    public bool IsConfigured => BaseUrl.Length > 0;

    public string SignalingHubUrl => BaseUrl + "/hubs/signaling";
    public string DemoTokenUrl => BaseUrl + "/api/auth/demo-token";
    public string TuningUrl => BaseUrl + "/api/tuning";
    public string IceServersUrl => BaseUrl + "/api/ice-servers";
    public string UpdateManifestUrl => BaseUrl + "/api/version";

    /// <summary>
    /// The version is required and a blank appId is dropped, e.g. ("x1", "2.0") gives
    /// ".../api/version?v=2.0&amp;appId=x1".
    /// </summary>
    public string UpdateCheckUrl(string? appId, string version)
    {
        var query = "?v=" + Uri.EscapeDataString(version.Trim());
        if (!string.IsNullOrWhiteSpace(appId))
        {
            query += "&appId=" + Uri.EscapeDataString(appId.Trim());
        }

        return UpdateManifestUrl + query;
    }

    /// <summary>The device's AppId for the update check, or null off Windows or when it can't be read.</summary>
    public static string? AppIdForUpdateCheck()
    {
        // The AppId lookup is only attempted on Windows; any other OS skips the check entirely.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Any failure to read or create the id turns into null, so the update check carries on
        // without an appId.
        try
        {
            return VeldeVia.Shared.Helpers.AppIdentity.GetOrCreateAppId();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Why the configured base URL was rejected, or null when it was accepted (or none was set).</summary>
    public string? ConfigurationError { get; }

    /// <summary>Whether a non-https, non-loopback URL was accepted because insecure transport was explicitly allowed.</summary>
    public bool InsecureTransportAllowed { get; }

    public ServerEndpoints(string? baseUrl, string? legacyHubUrl = null, bool allowInsecure = false)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)
            && !string.IsNullOrWhiteSpace(legacyHubUrl)
            && Uri.TryCreate(legacyHubUrl, UriKind.Absolute, out var legacyUri))
        {
            baseUrl = legacyUri.GetLeftPart(UriPartial.Authority);
        }

        // Trailing slashes are trimmed so the path concatenations never produce "//".
        var normalized = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (normalized.Length == 0)
        {
            // No URL at all is not an error: ConfigurationError stays null and IsConfigured is
            // false.
            BaseUrl = string.Empty;
            return;
        }

        ConfigurationError = Validate(normalized, allowInsecure, out var insecurelyAccepted);
        InsecureTransportAllowed = insecurelyAccepted;
        // A rejected URL is never exposed; callers see an unconfigured endpoint plus the error
        // text.
        BaseUrl = ConfigurationError == null ? normalized : string.Empty;
    }

    private static string? Validate(string candidate, bool allowInsecure, out bool insecurelyAccepted)
    {
        insecurelyAccepted = false;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            return "ServerBaseUrl '" + candidate + "' is not an absolute URL. It must include the scheme, e.g. \"https://server.example\".";
        }

        // Https is always accepted, and so is any loopback host whatever its scheme, for local
        // development.
        if (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback)
        {
            return null;
        }

        // The opt-in accepts any scheme, not just http, and the flag records that it was used.
        if (allowInsecure)
        {
            insecurelyAccepted = true;
            return null;
        }

        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            return "ServerBaseUrl '" + candidate + "' uses plain HTTP to a non-loopback host, so the bearer token and session codes this process sends would travel unencrypted. Refusing to use it - the server will not be contacted. Change the scheme to https, or set AllowInsecureServerUrl=true if plain HTTP is genuinely intended.";
        }

        return $"ServerBaseUrl '{candidate}' uses the unsupported scheme '{uri.Scheme}'. Expected https (or http on loopback for local development).";
    }
}

/// <summary>
/// The marketing site's URLs. The base URL (no trailing slash) comes from the <c>SiteBaseUrl</c>
/// assembly metadata attribute when present, otherwise <see cref="FallbackBaseUrl"/>.
/// </summary>
/// <remarks>
/// Deliberately NOT derived from <see cref="ServerEndpoints"/>: that class resolves to the signalling
/// host, which is a different host from the marketing site.
/// </remarks>
public static class SiteUrls
{
    public const string FallbackBaseUrl = "https://www.site.example";

    public static string BaseUrl { get; } = ResolveBaseUrl();

    private static string ResolveBaseUrl()
    {
        // The first SiteBaseUrl entry with a non-blank value wins; blank entries are skipped.
        foreach (var attribute in typeof(SiteUrls).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (!string.Equals(attribute.Key, "SiteBaseUrl", StringComparison.Ordinal))
            {
                continue;
            }

            var value = (attribute.Value ?? string.Empty).Trim().TrimEnd('/');
            if (value.Length > 0)
            {
                return value;
            }
        }

        return FallbackBaseUrl;
    }

    public static string Eula => BaseUrl + "/en/legal/eula/";
    public static string Downloads => BaseUrl + "/downloads";
    public static string Faq => BaseUrl + "/support#faq";
    public static string Blog => BaseUrl + "/resources/blog";
    public static string UninstallFeedback => BaseUrl + "/uninstall-feedback";
}
