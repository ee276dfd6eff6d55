using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VeldeVia.Client.Models;

namespace VeldeVia.Client.Controls;

/// <summary>
/// One tile per saved host (QuickConnectList picks them): a click connects, the wake button sends
/// Wake-on-LAN to a host with a saved MAC address, and the line under the name shows the attempt.
/// </summary>
public partial class QuickConnect : UserControl
{
    private sealed class Tile
    {
        public required RecentHostEntry Entry { get; init; }
        public required Button Wake { get; init; }
        public required TextBlock Line { get; init; }
        public QuickConnectTileState State { get; set; }
    }

    private readonly Dictionary<string, Tile> _tiles = new(StringComparer.Ordinal);

    public QuickConnect()
    {
        InitializeComponent();
    }

    public event Action<string>? ConnectRequested;
    public event Action? ManageRequested;
    public event Action<RecentHostEntry>? WakeRequested;

    public void SetHosts(IReadOnlyList<RecentHostEntry> hosts)
    {
        _tiles.Clear();
        tilesPanel.Children.Clear();
        foreach (var entry in hosts)
        {
            var connect = new Button { Content = entry.DisplayText, ToolTip = "Connect to " + entry.DisplayText };
            connect.Click += (_, _) => ConnectRequested?.Invoke(entry.Id);
            var wake = new Button
            {
                Content = "Wake",
                ToolTip = "Send Wake-on-LAN",
                Margin = new Thickness(4, 0, 0, 0),
                Visibility = string.IsNullOrEmpty(entry.MacAddress) ? Visibility.Collapsed : Visibility.Visible,
            };
            wake.Click += (_, _) => WakeRequested?.Invoke(entry);
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 200, Visibility = Visibility.Collapsed };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(connect);
            buttons.Children.Add(wake);
            var tile = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
            tile.Children.Add(buttons);
            tile.Children.Add(line);
            tilesPanel.Children.Add(tile);
            _tiles[entry.Id] = new Tile { Entry = entry, Wake = wake, Line = line };
        }
        txtEmpty.Visibility = _tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the attempt under a tile; Idle clears the line. A host with no tile is ignored.</summary>
    public void SetHostState(string id, QuickConnectTileState state, string? text, string? hint)
    {
        if (!_tiles.TryGetValue(id, out var tile)) return;
        tile.State = state;
        tile.Line.Text = text ?? string.Empty;
        tile.Line.ToolTip = hint;
        tile.Line.Foreground = state == QuickConnectTileState.Error ? Brushes.Firebrick : Brushes.Gray;
        tile.Line.Visibility = state == QuickConnectTileState.Idle || string.IsNullOrEmpty(text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool Shows(string id) => _tiles.ContainsKey(id);

    public QuickConnectTileState StateOf(string id) =>
        _tiles.TryGetValue(id, out var tile) ? tile.State : QuickConnectTileState.Idle;

    public FrameworkElement? FirstVisibleWakeButton() =>
        _tiles.Values.Select(t => t.Wake).FirstOrDefault(b => b.Visibility == Visibility.Visible);

    private void BtnManage_Click(object sender, RoutedEventArgs e) => ManageRequested?.Invoke();
}
