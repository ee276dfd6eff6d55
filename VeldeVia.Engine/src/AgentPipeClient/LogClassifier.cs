using System;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace AgentPipeClient;

/// <summary>
/// The category-name and message-text half of <see cref="SipLogCapture"/>.
/// Pure string logic, kept free of SIPSorcery and of the logging pipeline.
/// </summary>
internal static class LogClassifier
{
    /// <summary>
    /// Prefix that <see cref="SipLogCapture"/> adds to every captured
    /// category name.
    /// </summary>
    internal const string SipCategoryPrefix = "sip.";

    /// <summary>
    /// Duration of one connect-attempt window, in milliseconds.
    /// </summary>
    internal const long DefaultConnectWindowMs = 30_000;

    /// <summary>
    /// Hard ceiling on lines recorded for one connect attempt.
    /// </summary>
    internal const int DefaultRecordCap = 1500;

    /// <summary>
    /// Text of SIPSorcery's per-packet depacketizer discard message.
    /// </summary>
    internal const string RtpStartBitMissingText = "Start bit not set";

    /// <summary>SRTP result counted as a transient unprotect failure.</summary>
    internal const int StartBitDropCode = -3;

    /// <summary>SRTP result counted as a protect failure.</summary>
    internal const int SrtpDropCode = -4;

    /// <summary>Start of SIPSorcery's SRTP unprotect failure message.</summary>
    internal const string SrtpUnprotectPrefix = "SRTP unprotect failed for ";

    /// <summary>Minimum interval between two aggregated RTP discard warnings.</summary>
    internal const long RtpWarnIntervalMs = 60_000;

    /// <summary>
    /// Short category names whose debug-level lines are captured during a
    /// connect attempt.
    /// </summary>
    private static readonly string[] KnownCategories =
    {
        "RtpIceChannel",
        "ChecklistEntry",
        "IceServer",
        "IceServerResolver",
        "MdnsResolver",
        "RTPSession",
        "RTCPeerConnection",
        "DtlsSrtpTransport",
        "RTPChannel",
        "NetServices",
        "DtlsClient",
        "DtlsServer",
        "DtlsSrtpClient",
        "DtlsSrtpServer",
    };

    /// <summary>
    /// Whether a close request belongs to the connect attempt that is
    /// currently open.
    /// </summary>
    internal static bool SameAttempt(long attempt, long current)
    {
        return attempt == current;
    }

    /// <summary>
    /// Maps a SIPSorcery logger name to the suffix appended after
    /// <see cref="SipCategoryPrefix"/>: the final dotted segment, or the whole
    /// name when there is none.
    /// </summary>
    internal static string ShortCategory(string? category)
    {
        // Null and empty names both fall back to this fixed suffix, so every captured logger still
        // gets a category.
        if (string.IsNullOrEmpty(category))
        {
            return "SIPSorcery";
        }

        // A trailing dot keeps the whole name rather than yielding an empty suffix; for example
        // "A.B." stays "A.B." while "A.B" becomes "B".
        var dot = category.LastIndexOf('.');
        return dot < 0 || dot == category.Length - 1
            ? category
            : category[(dot + 1)..];
    }

    /// <summary>
    /// Whether a short category name is one of the connection internals
    /// captured verbosely during a connect attempt.
    /// </summary>
    internal static bool IsKnownCategory(string? category)
    {
        // Matching is exact and case-sensitive, and a null category is never found, so it is
        // routed as unknown.
        return Array.IndexOf(KnownCategories, category) >= 0;
    }

    /// <summary>
    /// Whether a connect attempt still has room below the record cap.
    /// </summary>
    internal static bool IsBelowCap(int count)
    {
        return count < DefaultRecordCap;
    }

    /// <summary>
    /// Whether a message is SIPSorcery's per-packet depacketizer discard.
    /// </summary>
    internal static bool IsStartBitMissing(string? message)
    {
        return message is not null && message.Contains(RtpStartBitMissingText, StringComparison.Ordinal);
    }

    /// <summary>
    /// The result number at the end of SIPSorcery's SRTP unprotect failure
    /// message, or <c>null</c> when the message is not that one.
    /// </summary>
    internal static int? ParseSrtpResult(string? message)
    {
        if (message is null || !message.StartsWith(SrtpUnprotectPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // The last occurrence is used, so a "result " earlier in the message cannot be taken for
        // the number.
        var needle = "result ";
        var at = message.LastIndexOf(needle, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }

        // A trailing period is trimmed before parsing, so "... result -3." yields -3; any other
        // trailing text makes the parse fail and returns null.
        var text = message.AsSpan(at + needle.Length).TrimEnd('.');
        return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Whether a warning is one of the transport failures the calling
    /// transport recovers from by itself, and so is demoted to debug.
    /// </summary>
    internal static bool IsNoisyMessage(string? message)
    {
        if (message is null)
        {
            return false;
        }

        // Each pattern is checked by ordinal text only, so a change in the library's wording stops
        // the demotion and the line goes back to warning level.
        return (message.Contains("Error sending TURN relay request", StringComparison.Ordinal)
                && message.EndsWith(". Disconnecting.", StringComparison.Ordinal))
            || message.Contains("RTPChannel EndSendTo (10051)", StringComparison.Ordinal)
            || (message.StartsWith("SCTP SACK TSN from remote peer", StringComparison.Ordinal)
                && message.Contains("was behind expected", StringComparison.Ordinal))
            || message.StartsWith("SCTP data receiver received an old data chunk", StringComparison.Ordinal);
    }

    /// <summary>
    /// How a line of the given level and short category is handled: dropped,
    /// always forwarded (warning and above), or forwarded only while a
    /// connect-attempt trace is open.
    /// </summary>
    internal static TaskResult RouteFor(LogLevel logLevel, string? category)
    {
        // The order of these checks matters, because None sorts above Warning and would otherwise
        // be forwarded.
        if (logLevel == LogLevel.None)
        {
            return TaskResult.Value0;
        }

        if (logLevel >= LogLevel.Warning)
        {
            return TaskResult.Value1;
        }

        // Trace level sorts below Debug and is always dropped, even while a connect-attempt window
        // is open.
        if (logLevel < LogLevel.Debug)
        {
            return TaskResult.Value0;
        }

        // Debug and information lines from unlisted categories are dropped, even during a connect
        // attempt.
        if (!IsKnownCategory(category))
        {
            return TaskResult.Value0;
        }

        return TaskResult.Value2;
    }
}
