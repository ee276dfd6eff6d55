using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VeldeVia.BootstrapperApp;

/// <summary>
/// Uploads the raw text of an installation log, with its exit code, to the server's
/// diagnostics endpoint.
///
/// <para>
/// The upload is synchronous behind a tight timeout. Everything here is best-effort: no
/// failure inside this class may throw.
/// </para>
/// </summary>
internal static class InstallLogUploader
{
    /// <summary>
    /// The server used when none is given. It matches <c>SiteUrls.FallbackBaseUrl</c>.
    /// </summary>
    private const string DefaultServerUrl = "https://www.product-site.example";

    /// <summary>
    /// Upper bound on the uploaded log text.
    /// </summary>
    private const int MaxLogChars = 2_097_152;

    /// <summary>
    /// Returns whether the report was accepted.
    /// </summary>
    public static bool Upload(string logPath, int exitCode, string? serverUrl, string? installerVersion)
    {
        // A null or blank server falls back to the default; a trailing slash is dropped so the
        // endpoint path joins with a single slash.
        var server = string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl.Trim();
        server = server.TrimEnd('/');

        // A zero status and 3010 (restart required) are not failures.
        var success = exitCode == 0 || exitCode == 3010;
        var log = ReadLog(logPath);
        // Truncation counts UTF-16 chars, not bytes, and the marker is appended after the limit,
        // so the sent text can exceed MaxLogChars by the marker length.
        if (log.Length > MaxLogChars)
        {
            log = log[..MaxLogChars] + "\n\n[... truncated by client ...]";
        }

        var payload = JsonSerializer.Serialize(new
        {
            machineName = Environment.MachineName,
            osVersion = Environment.OSVersion.VersionString,
            installerVersion = installerVersion ?? string.Empty,
            success,
            exitCode,
            log,
            capturedAt = DateTime.UtcNow.ToString("o"),
        });

        // Timeout bounds the blocking wait below; a timeout surfaces as an exception caught by the
        // catch.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        try
        {
            // Blocks the calling thread until the response or the timeout; any non-2xx status
            // returns false.
            var response = client.PostAsync($"{server}/api/diagnostics/install-log", content)
                .GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // No connectivity, DNS failure, timeout: report that the upload did not succeed.
            return false;
        }
    }

    /// <summary>
    /// Never throws; a missing, empty or unreadable path yields a placeholder message so the report
    /// is still sent.
    /// </summary>
    private static string ReadLog(string logPath)
    {
        try
        {
            if (!string.IsNullOrEmpty(logPath) && System.IO.File.Exists(logPath))
            {
                return System.IO.File.ReadAllText(logPath);
            }
        }
        catch
        {
            // Locked or unreadable — the exit code alone is still worth reporting.
        }

        return $"(installation log was not found at '{logPath}')";
    }
}
