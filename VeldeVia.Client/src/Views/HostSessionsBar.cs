using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Views;

/// <summary>
/// The small always-on-top bar on the host's screen while viewers are connected: who is watching,
/// with a disconnect and keyboard/mouse switches per viewer, the session's own keyboard, mouse and
/// clipboard switches, the shared monitor and the record button. It docks to the left or right
/// screen edge (Settings.HostDockOnRight / HostDockOffsetY, kept when it is dragged), shows itself
/// while there are viewers and hides when the last one leaves. It only raises events: the main
/// window carries them out.
/// </summary>
public sealed class HostSessionsBar : Window
{
    private readonly SettingsService _settings;
    private readonly Func<bool> _isServiceOwned;

    private readonly TextBlock _title = new() { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _expand = new() { Content = "▾", Width = 24, Margin = new Thickness(6, 0, 0, 0) };
    private readonly Button _disconnectAll = new() { Content = "Disconnect all", Margin = new Thickness(6, 0, 0, 0) };
    private readonly StackPanel _body = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox _keyboard = Switch("Keyboard");
    private readonly CheckBox _mouse = Switch("Mouse");
    private readonly CheckBox _clipboard = Switch("Clipboard");
    private readonly ToggleButton _record = new() { Content = "● Record", Margin = new Thickness(8, 0, 0, 0) };
    private readonly ComboBox _monitors = new() { Margin = new Thickness(0, 6, 0, 0), DisplayMemberPath = nameof(MonitorChoice.Text) };
    private readonly StackPanel _viewers = new();
    private readonly TextBlock _limits = new() { Foreground = Brushes.Gold, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Thickness(0, 6, 0, 0) };

    private bool _updating;
    private bool _perViewerInput = true;
    private IReadOnlyList<ConnectedViewerInfo> _shownViewers = Array.Empty<ConnectedViewerInfo>();

    private sealed record MonitorChoice(string DeviceName, string Text);

    public HostSessionsBar(SettingsService settings, Func<bool> isServiceOwned)
    {
        _settings = settings;
        _isServiceOwned = isServiceOwned;

        Title = "VeldeVia sessions";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(0x20, 0x24, 0x2C));
        BorderBrush = Brushes.DimGray;
        BorderThickness = new Thickness(1);

        var header = new DockPanel { LastChildFill = true, Background = Brushes.Transparent };
        DockPanel.SetDock(_expand, Dock.Right);
        DockPanel.SetDock(_disconnectAll, Dock.Right);
        header.Children.Add(_expand);
        header.Children.Add(_disconnectAll);
        header.Children.Add(_title);
        header.MouseLeftButtonDown += (_, e) => Drag(e);

        var session = new StackPanel { Orientation = Orientation.Horizontal };
        session.Children.Add(_keyboard);
        session.Children.Add(_mouse);
        session.Children.Add(_clipboard);
        session.Children.Add(_record);
        _body.Children.Add(session);
        _body.Children.Add(_monitors);
        _body.Children.Add(_viewers);
        _body.Children.Add(_limits);

        var root = new StackPanel { Margin = new Thickness(10), MinWidth = 260 };
        root.Children.Add(header);
        root.Children.Add(_body);
        Content = root;

        _expand.Click += (_, _) => SetExpanded(!IsExpandedView);
        _disconnectAll.Click += (_, _) => DisconnectAllClicked?.Invoke();
        _keyboard.Click += (_, _) => { if (!_updating) SessionKeyboardToggled?.Invoke(_keyboard.IsChecked == true); };
        _mouse.Click += (_, _) => { if (!_updating) SessionMouseToggled?.Invoke(_mouse.IsChecked == true); };
        _clipboard.Click += (_, _) => { if (!_updating) SessionClipboardToggled?.Invoke(_clipboard.IsChecked == true); };
        _record.Click += (_, _) =>
        {
            var start = _record.IsChecked == true;
            // The recorder here only sees frames captured in this process, so a service-hosted
            // session cannot be recorded from the bar; the button goes back to its state.
            if (_isServiceOwned())
            {
                _record.IsChecked = !start;
                return;
            }
            RecordToggleRequested?.Invoke(start);
        };
        _monitors.SelectionChanged += (_, _) =>
        {
            if (!_updating && _monitors.SelectedItem is MonitorChoice choice)
                MonitorSelected?.Invoke(choice.DeviceName);
        };

        SetServiceHostedLimits(null);
        SetMonitors(Array.Empty<MonitorInfo>(), null);
        Loaded += (_, _) => PlaceOnEdge();
    }

    public event Action<string>? DisconnectViewerClicked;
    public event Action? DisconnectAllClicked;
    public event Action<bool>? SessionKeyboardToggled;
    public event Action<bool>? SessionMouseToggled;
    public event Action<bool>? SessionClipboardToggled;
    /// <summary>Viewer id, "keyboard" or "mouse", and the new state.</summary>
    public event Action<string, string, bool>? ViewerInputToggled;
    /// <summary>The device name of the monitor to share.</summary>
    public event Action<string>? MonitorSelected;
    /// <summary>True to start recording, false to stop.</summary>
    public event Action<bool>? RecordToggleRequested;

    /// <summary>False while folded down to its title row.</summary>
    public bool IsExpandedView { get; private set; } = true;

    /// <summary>Whether any part of the bar lies on the desktop.</summary>
    public bool IsPlacedOnScreen =>
        Left + ActualWidth > SystemParameters.VirtualScreenLeft
        && Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
        && Top + ActualHeight > SystemParameters.VirtualScreenTop
        && Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

    public void SetViewers(IReadOnlyList<ConnectedViewerInfo> viewers)
    {
        _shownViewers = viewers;
        _title.Text = viewers.Count == 1 ? "1 viewer connected" : $"{viewers.Count} viewers connected";
        _disconnectAll.Visibility = viewers.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        _viewers.Children.Clear();
        for (var i = 0; i < viewers.Count; i++)
            _viewers.Children.Add(ViewerRow(viewers[i], i));

        if (viewers.Count == 0)
        {
            Hide();
        }
        else if (!IsVisible)
        {
            Show();
        }
    }

    private UIElement ViewerRow(ConnectedViewerInfo viewer, int index)
    {
        var name = !string.IsNullOrWhiteSpace(viewer.DisplayName) ? viewer.DisplayName! : $"Viewer {index + 1}";
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var disconnect = new Button { Content = "Disconnect", Margin = new Thickness(6, 0, 0, 0) };
        disconnect.Click += (_, _) => DisconnectViewerClicked?.Invoke(viewer.ViewerId);
        var keyboard = Switch("Keyboard", viewer.KeyboardEnabled);
        var mouse = Switch("Mouse", viewer.MouseEnabled);
        foreach (var (box, which) in new[] { (keyboard, "keyboard"), (mouse, "mouse") })
        {
            box.IsEnabled = _perViewerInput;
            box.Click += (_, _) => ViewerInputToggled?.Invoke(viewer.ViewerId, which, box.IsChecked == true);
        }
        DockPanel.SetDock(disconnect, Dock.Right);
        DockPanel.SetDock(mouse, Dock.Right);
        DockPanel.SetDock(keyboard, Dock.Right);
        row.Children.Add(disconnect);
        row.Children.Add(mouse);
        row.Children.Add(keyboard);
        row.Children.Add(new TextBlock
        {
            Text = $"{name} · since {viewer.ConnectedAtUtc.ToLocalTime():HH:mm}",
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>
    /// A note while the background service hosts the session: the record and clipboard switches only
    /// act on sessions this app hosts, so they are greyed with the note as the reason. Null lifts it.
    /// </summary>
    public void SetServiceHostedLimits(string? note)
    {
        _limits.Text = note ?? string.Empty;
        _limits.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        foreach (var control in new Control[] { _record, _clipboard })
        {
            control.IsEnabled = note is null;
            control.ToolTip = note;
            ToolTipService.SetShowOnDisabled(control, true);
        }
    }

    /// <summary>False when the service is too old for per-viewer switches: they are greyed out.</summary>
    public void SetPerViewerInputSupported(bool supported)
    {
        if (_perViewerInput == supported) return;
        _perViewerInput = supported;
        SetViewers(_shownViewers);
    }

    public void SetSessionInputState(bool keyboardEnabled, bool mouseEnabled) => Quietly(() =>
    {
        _keyboard.IsChecked = keyboardEnabled;
        _mouse.IsChecked = mouseEnabled;
    });

    public void SetSessionClipboardState(bool enabled) => Quietly(() => _clipboard.IsChecked = enabled);

    public void SetRecordingState(bool recording) => Quietly(() => _record.IsChecked = recording);

    /// <summary>The monitors to choose from, with the shared one selected; hidden with fewer than two.</summary>
    public void SetMonitors(IReadOnlyList<MonitorInfo> monitors, string? currentDevice) => Quietly(() =>
    {
        var choices = monitors
            .Select(m => new MonitorChoice(m.DeviceName,
                $"Display {m.Index + 1} ({m.Width}×{m.Height}){(m.IsPrimary ? ", main" : "")}"))
            .ToList();
        _monitors.ItemsSource = choices;
        _monitors.SelectedItem = choices.FirstOrDefault(c =>
            string.Equals(c.DeviceName, currentDevice, StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault(c => monitors.Any(m => m.IsPrimary && m.DeviceName == c.DeviceName));
        _monitors.Visibility = choices.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
    });

    private void Quietly(Action set)
    {
        _updating = true;
        try { set(); }
        finally { _updating = false; }
    }

    private void SetExpanded(bool expanded)
    {
        IsExpandedView = expanded;
        _body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        _expand.Content = expanded ? "▾" : "▸";
    }

    /// <summary>Places the bar on its remembered edge of the work area.</summary>
    private void PlaceOnEdge()
    {
        var area = SystemParameters.WorkArea;
        var s = _settings.Current;
        Left = s.HostDockOnRight ? area.Right - ActualWidth - 8 : area.Left + 8;
        Top = Math.Clamp(area.Top + s.HostDockOffsetY, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
    }

    /// <summary>Drags the bar; where it is let go decides the edge and the offset it keeps.</summary>
    private void Drag(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        DragMove();
        var area = SystemParameters.WorkArea;
        var s = _settings.Current;
        s.HostDockOnRight = Left + ActualWidth / 2 > area.Left + area.Width / 2;
        s.HostDockOffsetY = Math.Max(0, Top - area.Top);
        _settings.Save();
        PlaceOnEdge();
    }

    private static CheckBox Switch(string text, bool on = true) => new()
    {
        Content = text,
        IsChecked = on,
        Foreground = Brushes.White,
        Margin = new Thickness(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
}
