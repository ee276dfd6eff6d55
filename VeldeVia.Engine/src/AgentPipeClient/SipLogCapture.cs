using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using SIPSorcery;

namespace AgentPipeClient;

/// <summary>
/// Captures SIPSorcery's own logging and routes it to the process's real
/// logger under a <c>sip.</c> category.
///
/// <para>
/// Warnings and above are always forwarded. Debug and information lines of
/// the connection internals are forwarded only while a connect-attempt trace
/// window is open, and only up to <see cref="MaxLinesPerTrace"/> lines per
/// attempt.
/// </para>
/// </summary>
internal static class SipLogCapture
{
    private const long TraceWindowMs = 30_000;

    private const int MaxLinesPerTrace = 1500;

    private static int _installed;
    private static long _traceUntilTicks;
    private static int _traceCount;
    private static int _traceDropped;
    private static ILogger? _logger;
    private static long _traceEpoch;
    private static int _rtpDiscardsSinceTake;
    private static int _rtpDiscardsTotal;
    private static long _nextRtpWarnTicks;
    private static int _rtpWarnStarted;
    private static int _srtpStatusTransientUnprotect;
    private static int _srtpStatusProtect;
    private static int _srtpStatusUnexpected;

    /// <summary>
    /// Whether a capture has been installed into this process.
    /// </summary>
    internal static bool IsLoggingCaptured => Volatile.Read(ref _installed) != 0;

    /// <summary>
    /// Installs the capture, so that all SIPSorcery logging from this process
    /// is routed through <paramref name="inner"/>.
    ///
    /// <para>
    /// Safe to call repeatedly: the second and later calls do nothing.
    /// </para>
    /// </summary>
    internal static void CaptureLogging(ILoggerFactory inner)
    {
        if (inner is null)
        {
            return;
        }

        // Only the first caller to swap 0 to 1 installs, so concurrent calls cannot install twice.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
        {
            return;
        }

        // This logger is created before the install attempt, so the catch block below can still
        // report a failure.
        _logger = inner.CreateLogger("sip.bridge");

        try
        {
            LogFactory.Set(new PrefixingLoggerFactory(inner));
            _logger.LogInformation(
                "SIPSorcery internal logging captured. Its ICE checklist, candidate-pair" +
                " nomination and DTLS handshake lines were previously written to NullLogger" +
                " and discarded; they now appear under the 'sip.' categories, at debug" +
                " level during a connect attempt and at warning level always.");
        }
        catch (Exception ex)
        {
            // A failed install may be retried by a later call.
            Volatile.Write(ref _installed, 0);
            _logger.LogWarning(ex, "Could not capture SIPSorcery internal logging - continuing without it");
        }
    }

    /// <summary>
    /// Starts a new connect-attempt trace and returns its epoch, which the
    /// caller passes to <see cref="FlushDropNotice"/> to close it.
    /// </summary>
    internal static long BeginConnectAttempt()
    {
        // The epoch is raised first, so a FlushDropNotice from an older attempt no longer matches
        // and leaves this window open.
        var epoch = Interlocked.Increment(ref _traceEpoch);

        Interlocked.Exchange(ref _traceCount, 0);
        Interlocked.Exchange(ref _traceDropped, 0);

        // TickCount64 is monotonic, so the deadline is not disturbed when the wall clock changes;
        // 0 is reserved to mean closed.
        Volatile.Write(ref _traceUntilTicks, Environment.TickCount64 + TraceWindowMs);

        return epoch;
    }

    /// <summary>
    /// Closes a trace window and reports how many lines were dropped after
    /// the cap. Does nothing if a later attempt has since opened another one.
    /// </summary>
    internal static void FlushDropNotice(long epoch)
    {
        // A stale epoch returns early, so a late close from an earlier attempt neither ends nor
        // resets the current window.
        if (!LogClassifier.SameAttempt(epoch, Volatile.Read(ref _traceEpoch)))
        {
            return;
        }

        Volatile.Write(ref _traceUntilTicks, 0);
        // The dropped count is read and zeroed in one step, so it is reported once and is not
        // carried into the next attempt.
        var dropped = Interlocked.Exchange(ref _traceDropped, 0);
        Interlocked.Exchange(ref _traceCount, 0);

        if (dropped > 0)
        {
            var logger = _logger;
            if (logger is null)
            {
                return;
            }

            logger.LogWarning(
                "SIPSorcery connect trace: {Dropped} further line(s) were dropped after the {Cap}-record cap for one connect attempt. The trace below is therefore INCOMPLETE.",
                dropped,
                MaxLinesPerTrace);
        }
    }

    /// <summary>
    /// Atomically reads and zeroes the number of depacketizer discards seen
    /// since the last call.
    /// </summary>
    internal static int TakeRtpDiscardCount() => Interlocked.Exchange(ref _rtpDiscardsSinceTake, 0);

    /// <summary>
    /// Counts one depacketizer discard. Returns <see langword="true"/> only for
    /// the first one, which is logged as it is; later ones are summarised in
    /// one warning at most every <see cref="LogClassifier.RtpWarnIntervalMs"/>.
    /// </summary>
    private static bool NoteRtpDiscard()
    {
        Interlocked.Increment(ref _rtpDiscardsSinceTake);
        var total = Interlocked.Increment(ref _rtpDiscardsTotal);

        // Only the first discard of the process wins this swap and arms the interval timer; the
        // flag is never cleared afterwards.
        if (Interlocked.CompareExchange(ref _rtpWarnStarted, 1, 0) == 0)
        {
            Volatile.Write(ref _nextRtpWarnTicks, Environment.TickCount64 + LogClassifier.RtpWarnIntervalMs);
            return true;
        }

        var now = Environment.TickCount64;
        // Two threads can both pass this check at about the same moment, so occasionally two
        // summary lines are written together.
        if (now >= Volatile.Read(ref _nextRtpWarnTicks))
        {
            Volatile.Write(ref _nextRtpWarnTicks, now + LogClassifier.RtpWarnIntervalMs);
            _logger?.LogWarning(
                "SIPSorcery has now discarded {Total} RTP packet(s) this session as 'VP8 header Start bit not set' — the tail of a frame whose first packet the depacketizer never got. Individual lines are aggregated into this one; the per-window count is 'rtpDiscarded=' in the session quality log (B45). Since 3.3.2 this should not happen at all on the default path: SipSorceryFramerSuppressor switches that depacketizer off because our reorder buffer owns frame assembly. Seeing this line means either the legacy path is in use (VideoReorderBufferMs = 0), or the suppressor could not find what it clears.",
                total);
        }

        // Every discard after the first is suppressed as a single line; the summary above is the
        // only record of it.
        return false;
    }

    /// <summary>
    /// Drains and reports the SRTP failure counters.
    /// </summary>
    internal static (int TransientUnprotect, int Protect, int Unexpected) TakeDropCounts()
    {
        var transientUnprotect = Interlocked.Exchange(ref _srtpStatusTransientUnprotect, 0);
        var protect = Interlocked.Exchange(ref _srtpStatusProtect, 0);
        var unexpected = Interlocked.Exchange(ref _srtpStatusUnexpected, 0);
        return (transientUnprotect, protect, unexpected);
    }

    private static void CountTransientSrtp(int result)
    {
        // A result that matches neither code is counted as unexpected, so every parsed result
        // lands in exactly one counter.
        if (result == LogClassifier.StartBitDropCode)
        {
            Interlocked.Increment(ref _srtpStatusTransientUnprotect);
        }
        else if (result == LogClassifier.SrtpDropCode)
        {
            Interlocked.Increment(ref _srtpStatusProtect);
        }
        else
        {
            Interlocked.Increment(ref _srtpStatusUnexpected);
        }
    }

    /// <summary>
    /// Whether a connect-attempt trace window is currently open.
    /// </summary>
    private static bool TraceEnabled
    {
        get
        {
            var until = Volatile.Read(ref _traceUntilTicks);
            // The window closes by itself once the deadline passes, even if FlushDropNotice is
            // never called.
            return until != 0 && Environment.TickCount64 < until;
        }
    }

    /// <summary>
    /// Whether a trace window is open and still below its line cap.
    /// </summary>
    private static bool HasTraceBudget => TraceEnabled && LogClassifier.IsBelowCap(Volatile.Read(ref _traceCount));

    /// <summary>
    /// Consumes one line of the current trace window's budget, counting the
    /// line as dropped once the cap is reached.
    /// </summary>
    private static bool ConsumeBudget()
    {
        if (!TraceEnabled)
        {
            return false;
        }

        // The count keeps rising past the cap, so every line after the 1500th counts as dropped;
        // for example 1502 lines in one window give 2 dropped.
        if (Interlocked.Increment(ref _traceCount) <= MaxLinesPerTrace)
        {
            return true;
        }

        Interlocked.Increment(ref _traceDropped);
        return false;
    }

    private sealed class PrefixingLoggerFactory : ILoggerFactory, IDisposable
    {
        private readonly ILoggerFactory _inner;

        public PrefixingLoggerFactory(ILoggerFactory inner)
        {
            _inner = inner;
        }

        public ILogger CreateLogger(string categoryName)
        {
            var suffix = LogClassifier.ShortCategory(categoryName);
            return new PrefixingLogger(_inner.CreateLogger(LogClassifier.SipCategoryPrefix + suffix), suffix);
        }

        public void AddProvider(ILoggerProvider provider)
        {
            _inner.AddProvider(provider);
        }

        public void Dispose()
        {
        }
    }

    private sealed class PrefixingLogger : ILogger
    {
        private readonly ILogger _logger;
        private readonly string _suffix;

        public PrefixingLogger(ILogger logger, string suffix)
        {
            _logger = logger;
            _suffix = suffix;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            => _logger.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel)
        {
            // Trace lines report as disabled once the budget is spent, so the library can skip
            // formatting them.
            return LogClassifier.RouteFor(logLevel, _suffix) switch
            {
                TaskResult.Value1 => _logger.IsEnabled(logLevel),
                TaskResult.Value2 => _logger.IsEnabled(logLevel) && HasTraceBudget,
                _ => false,
            };
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            switch (LogClassifier.RouteFor(logLevel, _suffix))
            {
                case TaskResult.Value1:
                    // Only warning-level lines are inspected; error and critical lines are
                    // forwarded unchanged.
                    if (logLevel == LogLevel.Warning)
                    {
                        var message = formatter(state, exception);

                        // Only the first start-bit discard is forwarded; later ones are counted
                        // and then swallowed.
                        if (LogClassifier.IsStartBitMissing(message) && !NoteRtpDiscard())
                        {
                            return;
                        }

                        // SRTP failures are counted, and the warning is still forwarded unless it
                        // also matches a noisy pattern.
                        var result = LogClassifier.ParseSrtpResult(message);
                        if (result.HasValue)
                        {
                            CountTransientSrtp(result.Value);
                        }

                        // Transport failures the transport recovers from are demoted to debug.
                        if (LogClassifier.IsNoisyMessage(message))
                        {
                            if (_logger.IsEnabled(LogLevel.Debug))
                            {
                                _logger.Log(LogLevel.Debug, eventId, state, exception, formatter);
                            }

                            return;
                        }
                    }

                    _logger.Log(logLevel, eventId, state, exception, formatter);
                    return;

                case TaskResult.Value2:
                    if (!_logger.IsEnabled(logLevel))
                    {
                        return;
                    }

                    // The budget is checked last, so a line the inner logger would drop does not
                    // use up the cap.
                    if (!ConsumeBudget())
                    {
                        return;
                    }

                    _logger.Log(logLevel, eventId, state, exception, formatter);
                    return;
            }
        }
    }
}
