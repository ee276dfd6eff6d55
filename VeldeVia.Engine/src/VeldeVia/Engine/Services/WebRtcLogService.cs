/*
 * A WebRTC diagnostic log buffer of LogEntry items, capped at 5000 entries by default.
 */
using System;

namespace VeldeVia.Engine.Services
{
    /// <summary>
    /// WebRTC 진단 로그 서비스 — ObservableLogBuffer/LogEntry 공유.
    /// </summary>
    public class WebRtcLogService : ObservableLogBuffer<LogEntry>
    {
        /// <summary>
        /// Lazy defers creation until first access and, by default, builds the instance once across
        /// threads.
        /// </summary>
        private static readonly Lazy<WebRtcLogService> instance =
            new(() => new WebRtcLogService(maxEntries: 5000));

        public static WebRtcLogService Instance => instance.Value;

        public WebRtcLogService(int maxEntries = 5000) : base(maxEntries) { }
    }
}
