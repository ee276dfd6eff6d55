using System;
using System.Reflection;

namespace VeldeVia.Shared.Configuration;

/// <summary>
/// Public web site links. The base URL comes from the assembly's <c>SiteBaseUrl</c> metadata,
/// or the fallback when that is missing or empty.
/// </summary>
public static class SiteUrls
{
    public const string FallbackBaseUrl = "https://www.product-site.example";

    /// <summary>
    /// Resolved once on first use of the class and cached for the process lifetime.
    /// </summary>
    public static string BaseUrl { get; } = ResolveBaseUrl();

    public static string Eula => BaseUrl + "/en/legal/eula/";

    public static string Downloads => BaseUrl + "/downloads";

    public static string Faq => BaseUrl + "/support#faq";

    public static string Blog => BaseUrl + "/resources/blog";

    public static string UninstallFeedback => BaseUrl + "/uninstall-feedback";

    private static string ResolveBaseUrl()
    {
        // The first SiteBaseUrl entry that is non-empty after trimming wins; blank entries are
        // skipped.
        foreach (var attribute in typeof(SiteUrls).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(attribute.Key, "SiteBaseUrl", StringComparison.Ordinal))
            {
                // A trailing slash is dropped so the link properties below, which begin with "/",
                // do not produce "//".
                var value = (attribute.Value ?? string.Empty).Trim().TrimEnd('/');
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }

        return FallbackBaseUrl;
    }
}
