using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Views;

/// <summary>
/// What was copied lately, newest first. Double-click or Enter puts an entry back on the
/// clipboard; entries can be removed one by one or all at once. While history is off the window
/// says so and offers to turn it on.
/// </summary>
public sealed class ClipboardHistoryWindow : Window
{
    private readonly ClipboardHistoryRing _ring;
    private readonly Func<bool> _historyEnabled;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0) };
    private readonly Border _offBanner;
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 6, 0, 0), Opacity = 0.7 };

    public ClipboardHistoryWindow(ClipboardHistoryRing ring, Func<bool> historyEnabled, Action enableHistory)
    {
        _ring = ring;
        _historyEnabled = historyEnabled;
        Title = "Clipboard history";
        Width = 460;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var turnOn = new Button { Content = "Turn on", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        turnOn.Click += (_, _) =>
        {
            enableHistory();
            Refresh();
        };
        var offText = new DockPanel();
        DockPanel.SetDock(turnOn, Dock.Right);
        offText.Children.Add(turnOn);
        offText.Children.Add(new TextBlock { Text = "Clipboard history is off: new copies are not kept.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        _offBanner = new Border { Child = offText, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Goldenrod };

        var copy = new Button { Content = "Copy", Padding = new Thickness(10, 2, 10, 2) };
        var remove = new Button { Content = "Remove", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        var clear = new Button { Content = "Clear all", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        copy.Click += (_, _) => CopySelected();
        remove.Click += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem { Tag: ClipboardHistoryEntry entry })
                _ring.Remove(entry);
        };
        clear.Click += (_, _) => _ring.Clear();
        _list.MouseDoubleClick += (_, _) => CopySelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                CopySelected();
            else if (e.Key == Key.Delete && _list.SelectedItem is ListBoxItem { Tag: ClipboardHistoryEntry entry })
                _ring.Remove(entry);
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(copy);
        buttons.Children.Add(remove);
        buttons.Children.Add(clear);

        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_offBanner, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        layout.Children.Add(_offBanner);
        layout.Children.Add(buttons);
        layout.Children.Add(_status);
        layout.Children.Add(_list);
        Content = layout;

        Action changed = () => Dispatcher.InvokeAsync(Refresh);
        _ring.Changed += changed;
        Closed += (_, _) => _ring.Changed -= changed;
        Refresh();
    }

    private void Refresh()
    {
        _offBanner.Visibility = _historyEnabled() ? Visibility.Collapsed : Visibility.Visible;
        _list.Items.Clear();
        foreach (var entry in _ring.Entries.ToList())
        {
            _list.Items.Add(new ListBoxItem
            {
                Tag = entry,
                Content = ClipboardHistoryRing.Preview(entry.Text),
                ToolTip = entry.CopiedUtc.ToLocalTime().ToString("g"),
            });
        }
        _status.Text = $"{_ring.Entries.Count} of the last {ClipboardHistoryRing.Capacity} copies, kept on this device only.";
    }

    private void CopySelected()
    {
        if (_list.SelectedItem is not ListBoxItem { Tag: ClipboardHistoryEntry entry })
            return;
        try
        {
            Clipboard.SetText(entry.Text);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            _status.Text = "The clipboard is busy; try again.";
        }
    }
}
