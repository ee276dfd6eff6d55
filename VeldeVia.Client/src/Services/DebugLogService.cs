using System;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.Services;

/// <summary>
/// The newest entries of every logger the client creates, for the Debug Log window. It is a
/// logger provider: added to the client's <see cref="ILoggerFactory"/>
/// (<c>factory.AddProvider(DebugLogService.Instance)</c>), each log call becomes an entry. The
/// WebRTC and signaling entries go to the WebRTC log (<see cref="WebRtcLogService"/>) as well.
/// </summary>
public sealed class DebugLogService : ObservableLogBuffer<LogEntry>, ILoggerProvider
{
    private static readonly Lazy<DebugLogService> instance = new(() => new DebugLogService(maxEntries: 5000));

    public static DebugLogService Instance => instance.Value;

    public DebugLogService(int maxEntries = 5000) : base(maxEntries) { }

    public ILogger CreateLogger(string categoryName) => new EntryLogger(this, categoryName, IsWebRtc(categoryName));

    /// <summary>SIPSorcery's captured categories, the signaling client and the WebRTC services.</summary>
    private static bool IsWebRtc(string category) =>
        category.StartsWith(AgentPipeClient.LogClassifier.SipCategoryPrefix, StringComparison.Ordinal)
        || category == typeof(Signaling.SignalingClient).FullName
        || category == typeof(Streaming.Host.WebRtcHostService).FullName
        || category == typeof(Streaming.Host.WebRtcViewerService).FullName
        || category == typeof(IceServerProvider).FullName;

    /// <summary>The buffer outlives any one logger factory, so there is nothing to release.</summary>
    public void Dispose() { }

    private sealed class EntryLogger(DebugLogService log, string category, bool webRtc) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            if (exception is not null)
                message += Environment.NewLine + exception;
            var entry = new LogEntry { Level = logLevel, Category = category, Message = message };
            log.Add(entry);
            if (webRtc)
                WebRtcLogService.Instance.Add(entry);
        }
    }
}
