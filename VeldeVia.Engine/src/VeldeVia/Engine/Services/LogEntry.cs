using Microsoft.Extensions.Logging;

namespace VeldeVia.Engine.Services;

/// <summary>
/// One line of an in-app log window.
/// </summary>
public sealed class LogEntry
{
    public LogLevel Level { get; init; }
    public string Category { get; init; } = "";
    public string Message { get; init; } = "";

    public string LevelLabel => Level switch
    {
        LogLevel.Trace => "TRACE",
        LogLevel.Debug => "DEBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERROR",
        LogLevel.Critical => "CRIT",
        _ => "NONE",
    };
}
