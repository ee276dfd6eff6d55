using AgentPipeClient;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Debounce policy for viewport (resolution) reports.
///
/// While the viewer window is still in its opening transition the layout is
/// still settling, so a longer debounce is used during the first 5 seconds
/// after the first layout to avoid reporting transient sizes.
/// After the opening transition the debounce is back to 400 ms so normal
/// rapid resizes remain responsive.
/// </summary>
public static class ViewportReportPolicy
{
    public const int SteadyDebounceMs = 400;

    public const int OpeningDebounceMs = 1500;

    /// <summary>
    /// Duration of the opening transition window.
    /// </summary>
    public const long OpeningMs = 5000;

    /// <param name="sinceFirstLayoutMs">
    /// Milliseconds elapsed since the first layout,
    /// or -1 if the window has not been laid out yet.
    /// </param>
    /// <param name="enabled">Whether the opening resize hold is enabled.</param>
    /// <returns>The debounce interval to use, in milliseconds.</returns>
    public static int DebounceMs(long sinceFirstLayoutMs, bool enabled)
    {
        // With the hold switched off the opening window is ignored and every report uses the
        // steady interval.
        if (!enabled)
            return SteadyDebounceMs;
        // A negative value means the window has not been laid out yet, so no opening hold applies.
        // The hold covers only elapsed times from 0 up to, but not including, OpeningMs.
        if (sinceFirstLayoutMs < 0 || sinceFirstLayoutMs >= OpeningMs)
            return SteadyDebounceMs;
        return OpeningDebounceMs;
    }

    /// <summary>Flag-aware overload for production use.</summary>
    public static int DebounceMs(long sinceFirstLayoutMs)
        => DebounceMs(sinceFirstLayoutMs, TuningDefaults.OpeningResizeHold);
}
