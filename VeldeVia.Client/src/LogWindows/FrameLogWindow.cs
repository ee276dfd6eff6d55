using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using VeldeVia.Client.Controls;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.LogWindows;

/// <summary>
/// The fate of the most recent video frames of the live <see cref="FrameTraceLog"/>, refreshed
/// every two seconds while the window is open and not paused.
/// </summary>
public sealed class FrameLogWindow : Window
{
    private readonly LogViewerControl _viewer = new();
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(2) };

    public FrameLogWindow()
    {
        Title = "Frame Log";
        Width = 900;
        Height = 600;
        Content = _viewer;
        _viewer.ConfigureTitle("\uE714", "Frame Log", "#00695C");
        _viewer.ConfigureStatusBar("#00695C", "#FFFFFF");
        _viewer.CopyAllClicked += (_, _) => LogWindowSupport.CopyAllToClipboard(_viewer);
        _viewer.CopySelectedClicked += (_, _) => LogWindowSupport.CopySelectedToClipboard(_viewer);
        _viewer.ClearClicked += (_, _) => _viewer.ClearItems();
        _refresh.Tick += (_, _) => { if (!_viewer.IsPaused) Refresh(); };
        Loaded += (_, _) => { Refresh(); _refresh.Start(); };
        Closed += (_, _) => _refresh.Stop();
    }

    private void Refresh()
    {
        var dump = new StringWriter();
        FrameTraceLog.DumpRing(dump);
        var lines = dump.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        _viewer.ClearItems();
        foreach (var line in lines)
            _viewer.AddItem(line);
        _viewer.SetStatusBar(FrameTraceLog.Live is { } live
            ? $"Live trace: {live.Role}"
            : "No frame trace is running: frames are recorded while a session streams video.");
        _viewer.SetEntryCount($"{_viewer.ItemCount} lines");
    }

    public static void ShowOrActivate() => LogWindowSupport.ShowOrActivate<FrameLogWindow>(null);
}
