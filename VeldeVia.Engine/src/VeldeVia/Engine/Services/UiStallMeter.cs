using System.Threading;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Records how long the UI thread stalled - a tick that ran late means WPF could not render a frame for
/// that long. v3.5.1: raised from 250 ms to 500 ms and logged at warning instead of information, because a
/// fortnight's backtrace log grew to 130 MB and 951,105 of its lines were these stall messages - 99 % of the
/// entire file, at a level that is written to disk. A threshold the logger must be told about is one that
/// logs continuously on a healthy install (FIXLIST section 13).
///
/// v3.6.0: the count and the total are kept, and StatusVm reads them with Interlocked rather than through an
/// Action<string>. v3.5.1 still reported each occurrence with notifyWarning, which every remote tick did - at
/// 500 ms while voice was running - and each report landed identically worded on the same dozen log lines,
/// which the control window's duplicate-line merge then collapsed into one row with a single count. Measured
/// from a user's own Documents\VeldeVia\backtrace.log at the end of a 1 h 15 m remote voice call: 1087
/// merge groups, of which 82 were one line occurring 90 000 times for 3 to 4 hours. The log file was doing
/// the aggregating; over a longer remote voice call it would have become the 130 MB backtrace.log again.
/// </summary>
public static class UiStallMeter
{
    /// <summary>
    /// Both fields only ever grow; they are written and read solely through Interlocked, so any
    /// thread may record while another reads.
    /// </summary>
    private static long _count;
    private static long _totalMs;

    /// <summary>A tick measured this late on the UI thread.</summary>
    public static void Record(long stallMs)
    {
        // The count and the total are updated separately, so a reader between the two calls can
        // see the new count with the old total.
        Interlocked.Increment(ref _count);
        // Negative input is not rejected and would reduce the total.
        Interlocked.Add(ref _totalMs, stallMs);
    }

    /// <summary>How many ticks have been seen to stall.</summary>
    public static long Count => Interlocked.Read(ref _count);

    /// <summary>The combined stall, in milliseconds.</summary>
    public static long TotalMs => Interlocked.Read(ref _totalMs);
}
