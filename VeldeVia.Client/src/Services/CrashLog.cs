using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Services;

/// <summary>
/// The app-level log that works before and outside any window or service: start and exit, unhandled
/// exceptions, the previous-run report. Lines go to crash.log under %AppData%\VeldeVia\logs and into the
/// <see cref="IncidentRing"/>. Message templates are those of Microsoft.Extensions.Logging.
/// </summary>
public static class CrashLog
{
    internal static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldeVia", "logs");

    private static readonly ILogger Logger = new FileLogger(Path.Combine(LogDirectory, "crash.log"));

    public static void LogDebug(Exception? exception, string message, params object?[] args) => Logger.LogDebug(exception, message, args);
    public static void LogInformation(string message, params object?[] args) => Logger.LogInformation(message, args);
    public static void LogWarning(string message, params object?[] args) => Logger.LogWarning(message, args);
    public static void LogWarning(Exception? exception, string message, params object?[] args) => Logger.LogWarning(exception, message, args);
    public static void LogError(string message, params object?[] args) => Logger.LogError(message, args);
    public static void LogError(Exception? exception, string message, params object?[] args) => Logger.LogError(exception, message, args);
    public static void LogCritical(Exception? exception, string message, params object?[] args) => Logger.LogCritical(exception, message, args);

    /// <summary>Appends one timestamped line per entry; a line that cannot be written is dropped.</summary>
    internal sealed class FileLogger(string path) : ILogger
    {
        private readonly object _gate = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {formatter(state, exception)}"
                       + (exception is null ? "" : Environment.NewLine + exception);
            IncidentRing.Add(line);
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

/// <summary>The most recent <see cref="CrashLog"/> lines, written out in full when something goes badly wrong.</summary>
public static class IncidentRing
{
    private const int Capacity = 200;
    private static readonly Queue<string> Lines = new();

    internal static void Add(string line)
    {
        lock (Lines)
        {
            if (Lines.Count == Capacity) Lines.Dequeue();
            Lines.Enqueue(line);
        }
    }

    /// <summary>Writes the ring, headed by <paramref name="reason"/>, to its own incident-*.log; returns its path, or null.</summary>
    public static string? Dump(string reason)
    {
        try
        {
            string[] lines;
            lock (Lines) lines = Lines.ToArray();
            Directory.CreateDirectory(CrashLog.LogDirectory);
            var path = Path.Combine(CrashLog.LogDirectory, $"incident-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
            File.WriteAllLines(path, lines.Prepend($"Incident: {reason}").Prepend($"{DateTime.Now:O} pid {Environment.ProcessId}"));
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Notes an exception that is deliberately swallowed, so that it still leaves a trace.</summary>
public static class Suppressed
{
    public static void Note(string where, Exception exception) =>
        CrashLog.LogDebug(exception, "Suppressed in {Where}: {Message}", where, exception.Message);
}
