using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Composition;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// The session-scoped feedback submit, factored out of <see
/// cref="Views.SessionFeedbackWindow"/>.
/// </summary>
/// <remarks>
/// The report is posted to <c>POST /api/diagnostics/bug-report</c>, the same
/// endpoint bug reports use, rather than a second endpoint.
/// </remarks>
internal static class SessionFeedbackSender
{
    /// <summary>
    /// 16 MB — the largest session bundle that is uploaded. A bigger bundle
    /// is not sent and stays on disk.
    /// </summary>
    internal const long MaxUploadBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Uploads the feedback. The rating and comment always go; the connection
    /// log flush and the local bundle only go when
    /// <paramref name="includeDiagnostics"/> is set.
    /// </summary>
    public static void Send(
        ClientServices services,
        string sessionId,
        int rating,
        string comment,
        bool includeDiagnostics,
        string terminalReason,
        ILogger logger)
    {
        // The comment and the terminal reason travel in the bug-report fields ErrorMessage and
        // StackTrace.
        var report = new BugReportDto
        {
            SessionId = sessionId,
            Rating = rating,
            ErrorMessage = comment.Length > 0 ? comment : "(no comment)",
            StackTrace = terminalReason,
            DeviceInfo = DeviceInfo(includeDiagnostics),
            Severity = rating is 1 or 2 ? BugSeverity.Medium : rating == 3 ? BugSeverity.Low : BugSeverity.Info,
            RecentLogs = Array.Empty<string>(),
            Timestamp = DateTime.UtcNow,
        };

        // A null services argument counts as no server configured, so the later dereference of
        // services is reached only when it is non-null.
        var baseUrl = services?.ServerConfig.IsConfigured == true ? services.ServerConfig.BaseUrl : null;
        if (string.IsNullOrEmpty(baseUrl))
        {
            logger.LogWarning(
                "Session feedback not sent: no server address is configured on this machine. Rating {Rating}, diagnostics {Diagnostics}.",
                rating, includeDiagnostics ? "requested" : "not requested");
            return;
        }

        // Not awaited: Send returns before the post finishes, and any failure is only logged
        // inside PostAsync. The "sent" log lines below therefore mean the post was started, not
        // that it was delivered.
        PostAsync(baseUrl, report, logger);

        if (!includeDiagnostics)
        {
            logger.LogInformation(
                "Session feedback sent for {SessionId} (rating {Rating}). Diagnostics were NOT included - the box was unticked, so nothing from this machine's logs left it.",
                sessionId, rating);
            return;
        }

        // Flush the connection log first so the upload carries the session's
        // trace, then bundle the local logs for THIS session id in the
        // background. The bundle is never attached to the report above — it
        // goes to the separate session-bundle endpoint.
        services!.ConnectionLogReporter.UploadNow($"viewer", sessionId,
            $"session feedback (rating {rating}): {report.ErrorMessage}");
        // Also fire-and-forget; bundling and uploading run after Send has returned.
        UploadBundleAsync(baseUrl, sessionId, logger);

        logger.LogInformation(
            "Session feedback sent for {SessionId} (rating {Rating}) WITH diagnostics, at the user's explicit request on this session.",
            sessionId, rating);
    }

    /// <summary>
    /// The machine name is included even when diagnostics are withheld; only the final flag
    /// changes.
    /// </summary>
    private static string DeviceInfo(bool includeDiagnostics) =>
        $"{Environment.MachineName}, {Environment.OSVersion.VersionString}, {(Environment.Is64BitProcess ? "x64" : "x86")}, VeldeVia {AppVersion.Current}, " +
        $"diagnostics {(includeDiagnostics ? "included" : "withheld")}";

    private static async Task PostAsync(string baseUrl, BugReportDto report, ILogger logger)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var resp = await client.PostAsJsonAsync($"{baseUrl}/api/diagnostics/bug-report", report);
            if (!resp.IsSuccessStatusCode)
                logger.LogWarning("Session feedback upload returned {Status}", (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Session feedback upload failed (non-fatal)");
        }
    }

    /// <summary>
    /// Bundles the session's local logs into a zip with
    /// <see cref="LogBundleExporter.Create"/>, then POSTs it to
    /// <c>POST /api/diagnostics/session-bundle</c>. The local zip is deleted
    /// after a successful upload.
    /// </summary>
    private static async Task UploadBundleAsync(string baseUrl, string sessionId, ILogger logger)
    {
        string? zipPath = null;
        try
        {
            var tempDir = Path.GetTempPath();
            zipPath = Path.Combine(tempDir,
                $"VeldeVia-session-{sessionId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}Z.zip");

            var result = await Task.Run(() => LogBundleExporter.Create(zipPath, sessionId));

            logger.LogInformation("Session diagnostics bundled for {SessionId}: {Count} file(s) at {Path}.",
                sessionId, result.FilesAdded, result.ZipPath);
            foreach (var warning in result.Warnings)
                logger.LogDebug("Session bundle: {Warning}", warning);

            // Uses the path the exporter reports, not the one that was requested.
            await PostBundleAsync(baseUrl, sessionId, result.ZipPath, logger);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not bundle this session's diagnostics (non-fatal)");
        }
    }

    private static async Task PostBundleAsync(string baseUrl, string sessionId, string zipPath, ILogger logger)
    {
        var size = new FileInfo(zipPath).Length;
        // A bundle larger than 16 MB (16,777,216 bytes) is skipped before any network call.
        if (size > MaxUploadBytes)
        {
            logger.LogWarning(
                "Session bundle is {Bytes} bytes, over the {Max} byte upload ceiling - NOT sent; it stays at {Path} for a support case.",
                size, MaxUploadBytes, zipPath);
            return;
        }

        try
        {
            // The two-minute timeout allows time for a bundle up to 16 MB.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            using var form = new MultipartFormDataContent();
            await using var stream = File.OpenRead(zipPath);
            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            form.Add(fileContent, "file", Path.GetFileName(zipPath));
            // The session id travels both in the file name and as its own form field.
            form.Add(new StringContent(sessionId), "sessionId");
            form.Add(new StringContent(Environment.MachineName), "machine");

            var resp = await client.PostAsync($"{baseUrl}/api/diagnostics/session-bundle", form);
            if (!resp.IsSuccessStatusCode)
            {
                logger.LogWarning("Session bundle upload returned {Status}; the zip stays at {Path}",
                    (int)resp.StatusCode, zipPath);
                return;
            }

            logger.LogInformation("Session bundle for {SessionId} uploaded ({Bytes} bytes) (F2)", sessionId, size);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Session bundle upload failed (non-fatal); the zip stays at {Path}", zipPath);
            return;
        }

        // Only a confirmed upload frees the local copy. On any failure
        // above, the zip stays put for a support case.
        try { File.Delete(zipPath); }
        catch (Exception ex) { logger.LogDebug(ex, "Could not delete the uploaded session bundle {Path}", zipPath); }
    }
}
