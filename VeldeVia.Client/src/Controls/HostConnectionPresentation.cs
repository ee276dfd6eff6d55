using VeldeVia.Engine.Abstractions;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The wording and health classification the Hosts tab shows for each remote host connection.
/// </summary>
internal static class HostConnectionPresentation
{
    /// <summary>
    /// The sentence under a remote host's name.
    /// </summary>
    internal static string Describe(RtcConnectionState state) => state switch
    {
        RtcConnectionState.New or RtcConnectionState.Connecting => "Connecting…",
        RtcConnectionState.Connected => "Connected",
        RtcConnectionState.DegradedReconnecting or RtcConnectionState.IceRestarting => "Reconnecting…",

        _ => "Disconnected",
    };

    /// <summary>
    /// How the line under the name is drawn.
    /// </summary>
    internal static ConnectedHostsCard.HostConnectionHealth HealthOf(RtcConnectionState state) => state switch
    {
        RtcConnectionState.Connected => ConnectedHostsCard.HostConnectionHealth.Live,

        RtcConnectionState.DegradedReconnecting or RtcConnectionState.IceRestarting
            => ConnectedHostsCard.HostConnectionHealth.Reconnecting,

        _ => ConnectedHostsCard.HostConnectionHealth.Connecting,
    };

    /// <summary>
    /// How long a session has been running: "mm:ss" under an hour, "1h 07m" from an hour on.
    /// </summary>
    internal static string Elapsed(TimeSpan since)
    {
        // A negative span, as from a start time slightly ahead of the local clock, shows as 00:00.
        if (since < TimeSpan.Zero) since = TimeSpan.Zero;
        // For example 59m 59s gives "59:59" and 67 minutes gives "1h 07m"; days fold into hours,
        // so 25 hours gives "25h 00m".
        return since.TotalHours >= 1
            ? $"{(int)since.TotalHours}h {since.Minutes:00}m"
            : $"{since.Minutes:00}:{since.Seconds:00}";
    }
}
