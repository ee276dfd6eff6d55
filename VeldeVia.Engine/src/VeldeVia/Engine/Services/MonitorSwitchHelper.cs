using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Rules and wording for viewers switching which host monitor is shared.
/// </summary>
internal static class MonitorSwitchHelper
{
    /// <summary>Windows device names (\\.\DISPLAY1) compare without regard to case.</summary>
    public static bool DeviceNamesEqual(string? first, string? second)
        => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>A viewer may switch only when the build supports it, the host allows it and the viewer has control.</summary>
    public static bool AllPermitted(bool supported, bool allowedByHost, bool viewerHasControl)
        => supported && allowedByHost && viewerHasControl;

    /// <summary>Why a viewer may not switch to <paramref name="monitor"/>, or null when it may.</summary>
    public static string? GetSwitchDenialReason(bool supported, bool allowedByHost, bool viewerHasControl, MonitorInfo? monitor)
    {
        if (!supported) return "Switching monitors is not available on this host.";
        if (!allowedByHost) return "The host does not allow viewers to switch monitors.";
        if (!viewerHasControl) return "Switching monitors needs control of the host's mouse.";
        if (monitor == null) return "That monitor is no longer connected to the host.";
        return null;
    }

    /// <summary>Device name → label of each monitor, in enumeration order.</summary>
    public static Dictionary<string, string> BuildMonitorChoices(IReadOnlyList<MonitorInfo> monitors)
    {
        var choices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var monitor in monitors)
            choices[monitor.DeviceName] = DescribeMonitor(monitor);
        return choices;
    }

    /// <summary>"Display 2 (primary) — 1920×1080".</summary>
    public static string DescribeMonitor(MonitorInfo monitor)
        => $"Display {monitor.Index + 1}{(monitor.IsPrimary ? " (primary)" : "")} — {monitor.Width}×{monitor.Height}";

    /// <summary>The note the other viewers see.</summary>
    public static string DescribeNowViewing(string who, MonitorInfo monitor)
        => $"{who} switched the shared screen to {DescribeMonitor(monitor)}.";

    /// <summary>The note the host sees.</summary>
    public static string DescribeSwitchedBy(string who, MonitorInfo monitor)
        => $"{who} is now viewing {DescribeMonitor(monitor)}.";
}
