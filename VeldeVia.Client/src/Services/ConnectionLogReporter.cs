using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// Sends a failed connection, or the log on request, to the server's bug-report endpoint with the
/// newest lines of the client's log. Fire-and-forget: a failure is only logged.
/// </summary>
public sealed class ConnectionLogReporter
{
    private const int RecentLineCount = 200;

    private readonly ServerConfig _server;
    private readonly string _logFile;
    private readonly ILogger<ConnectionLogReporter> _logger;

    public ConnectionLogReporter(ServerConfig server, string logFile, ILogger<ConnectionLogReporter> logger)
    {
        _server = server;
        _logFile = logFile;
        _logger = logger;
    }

    public void ReportConnectionError(string role, string? sessionId, string message, Exception? exception) =>
        _ = PostAsync(sessionId, $"{role} connection failed: {message}", exception?.ToString() ?? string.Empty, BugSeverity.Medium);

    public void UploadNow(string role, string? sessionId, string note) =>
        _ = PostAsync(sessionId, $"{role}: {note}", string.Empty, BugSeverity.Info);

    private async Task PostAsync(string? sessionId, string message, string stackTrace, BugSeverity severity)
    {
        if (!_server.IsConfigured)
            return;
        try
        {
            var report = new BugReportDto
            {
                SessionId = sessionId ?? string.Empty,
                ErrorMessage = message,
                StackTrace = stackTrace,
                DeviceInfo = $"{Environment.MachineName}, {Environment.OSVersion.VersionString}, VeldeVia {AppVersion.Current}",
                RecentLogs = RecentLines(),
                Severity = severity,
                Timestamp = DateTime.UtcNow,
            };
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response = await http.PostAsJsonAsync(_server.BaseUrl + "/api/diagnostics/bug-report", report);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Log report returned {Status}", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Log report failed (non-fatal)");
        }
    }

    private string[] RecentLines()
    {
        try
        {
            using var stream = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var lines = new Queue<string>();
            while (reader.ReadLine() is { } line)
            {
                lines.Enqueue(line);
                if (lines.Count > RecentLineCount)
                    lines.Dequeue();
            }
            return lines.ToArray();
        }
        catch (IOException)
        {
            return [];
        }
    }
}
