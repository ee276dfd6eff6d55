using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The Hosts tab: one row per open viewer window, which brings that window forward or disconnects it.
/// </summary>
public partial class ConnectedHostsCard : UserControl
{
    public enum HostConnectionHealth { Live, Connecting, Reconnecting }

    public sealed class HostConnectionInfo
    {
        public string Key { get; init; } = string.Empty;
        public string HostId { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public DateTime ConnectedAtUtc { get; init; }
        public string State { get; init; } = string.Empty;
        public HostConnectionHealth Health { get; init; }
    }

    private sealed record HostRow(string Key, string Title, string Subtitle, Brush Brush);

    public event Action? ContentChanged;
    public event Action<string>? FocusHostClicked;
    public event Action<string>? DisconnectHostClicked;

    public int HostCount { get; private set; }

    public ConnectedHostsCard()
    {
        InitializeComponent();
    }

    public void SetHosts(List<HostConnectionInfo> hosts)
    {
        HostCount = hosts.Count;
        hostsList.ItemsSource = hosts.Select(h => new HostRow(h.Key, h.Title,
            $"{h.State} · {HostConnectionPresentation.Elapsed(DateTime.UtcNow - h.ConnectedAtUtc)}",
            h.Health switch
            {
                HostConnectionHealth.Live => Brushes.Green,
                HostConnectionHealth.Reconnecting => Brushes.OrangeRed,
                _ => Brushes.DarkOrange,
            })).ToList();
        txtEmpty.Visibility = HostCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        ContentChanged?.Invoke();
    }

    private void BtnFocus_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string key) FocusHostClicked?.Invoke(key);
    }

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string key) DisconnectHostClicked?.Invoke(key);
    }
}
