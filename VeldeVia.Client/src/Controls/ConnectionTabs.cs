namespace VeldeVia.Client.Controls;

/// <summary>
/// The tab choice of the connections card and the labels printed on each tab.
/// </summary>
internal sealed class ConnectionTabs
{
    public ConnectionTab Selected { get; private set; }

    /// <summary>
    /// Select is the user's choice; the two calls below override it when something new needs
    /// attention.
    /// </summary>
    public void Select(ConnectionTab tab) => Selected = tab;

    /// <summary>
    /// Someone has asked to connect and nobody has answered, so the tab that counts down is the one that shows.
    /// </summary>
    public void OnViewerWaiting() => Selected = ConnectionTab.Viewers;

    /// <summary>
    /// A connection to a remote host has been added, so the hosts tab is brought to the front.
    /// </summary>
    public void OnConnectionAdded() => Selected = ConnectionTab.Hosts;

    /// <summary>
    /// "Connected viewers  2", or the bare "Connected viewers" at zero.
    /// </summary>
    public static string ViewersLabel(int viewers) =>
        viewers <= 0 ? "Connected viewers" : $"Connected viewers  {viewers}";

    /// <summary>"Connected hosts  3", or the bare "Connected hosts" at zero.</summary>
    public static string HostsLabel(int hosts) =>
        hosts <= 0 ? "Connected hosts" : $"Connected hosts  {hosts}";

    /// <summary>
    /// The pending count as the Viewers tab prints it, or nothing at zero.
    /// </summary>
    public static string? WaitingLabel(int waiting) =>
        waiting <= 0 ? null : $"{waiting} waiting";
}
