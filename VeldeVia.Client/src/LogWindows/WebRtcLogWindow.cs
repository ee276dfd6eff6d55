using System.Windows;
using VeldeVia.Client.Controls;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.LogWindows;

/// <summary>
/// The engine's WebRTC diagnostics (<see cref="WebRtcLogService"/>) as they arrive.
/// </summary>
public sealed class WebRtcLogWindow : Window
{
    private readonly LogViewerControl _viewer = new();
    private readonly WebRtcLogService _log = WebRtcLogService.Instance;

    public WebRtcLogWindow()
    {
        Title = "WebRTC Log";
        Width = 900;
        Height = 600;
        Content = _viewer;
        _viewer.ConfigureTitle("\uE968", "WebRTC Log", "#6A1B9A");
        _viewer.ConfigureStatusBar("#6A1B9A", "#FFFFFF");
        _viewer.ItemTemplate = LogWindowSupport.StructuredEntryTemplate;
        _viewer.CopyAllClicked += (_, _) => LogWindowSupport.CopyAllToClipboard(_viewer);
        _viewer.CopySelectedClicked += (_, _) => LogWindowSupport.CopySelectedToClipboard(_viewer);
        _viewer.ClearClicked += (_, _) =>
        {
            _log.Clear();
            _viewer.ClearItems();
            UpdateCount();
        };

        foreach (var entry in _log.Entries)
            _viewer.AddItem(entry);
        UpdateCount();
        _log.OnEntryAdded += OnEntryAdded;
        Closed += (_, _) => _log.OnEntryAdded -= OnEntryAdded;
    }

    /// <summary>Entries come from the engine's threads; the list is only touched on the UI thread.</summary>
    private void OnEntryAdded(LogEntry entry) => Dispatcher.InvokeAsync(() =>
    {
        // While paused, new entries are not listed; they stay in the engine's buffer.
        if (_viewer.IsPaused) return;
        _viewer.AddItem(entry);
        UpdateCount();
    });

    private void UpdateCount() => _viewer.SetEntryCount($"{_viewer.ItemCount} entries");

    public static void ShowOrActivate() => LogWindowSupport.ShowOrActivate<WebRtcLogWindow>(null);
}
