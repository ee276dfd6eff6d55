/*
 * Shows the entries of the shared DebugLogService in a log viewer control, filtered by a minimum
 * level and a case-insensitive search text. New entries arrive through the service's OnEntryAdded
 * event and are handed to the window's dispatcher. While the viewer is paused, they wait in a
 * local queue, and the filter decides which of them to add when it resumes. Changing the level or
 * the search text rebuilds the shown list from the service's full entry list. Closing only hides
 * the window, so the same instance and its subscription stay live.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Services;
using VeldeVia.Engine.Services;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.LogWindows;

/// <summary>
/// Debug Log viewer window. Shows all application log entries with filtering,
/// pause/resume, and copy support.
/// </summary>
public partial class DebugLogWindow : Window
{
    private readonly DebugLogService _logService;
    private LogLevel _minDisplayLevel = LogLevel.Trace;
    /// <summary>
    /// Entries that arrived while paused. They are kept unfiltered, so the filter in force at
    /// resume decides which ones are shown, and they are only touched on the dispatcher thread.
    /// </summary>
    private readonly Queue<LogEntry> _pendingEntries = new();
    private string _filterText = string.Empty;

    public DebugLogWindow()
    {
        InitializeComponent();

        _logService = DebugLogService.Instance;

        logViewer.ConfigureTitle("\uE943", "Debug Log", "#0078D4");
        logViewer.ConfigureStatusBar("#007ACC", "#A0FFA0");
        logViewer.ShowFilterBar = true;
        logViewer.ItemTemplate = LogWindowSupport.StructuredEntryTemplate;
        WireFilterBar();

        logViewer.CopyAllClicked += (_, _) => LogWindowSupport.CopyAllToClipboard(logViewer);
        logViewer.CopySelectedClicked += (_, _) => LogWindowSupport.CopySelectedToClipboard(logViewer);
        logViewer.ClearClicked += (_, _) =>
        {
            // All three stores are cleared together; keeping the pending queue would let old
            // entries reappear on resume.
            _logService.Clear();
            logViewer.ClearItems();
            _pendingEntries.Clear();
            UpdateCounts();
        };

        _logService.OnEntryAdded += OnNewLogEntry;

        // Entries logged before the window loaded are replayed through OnNewLogEntry, so they get
        // the same pause and filter handling as live ones.
        Loaded += (_, _) =>
        {
            foreach (var entry in _logService.Entries)
                OnNewLogEntry(entry);
            UpdateCounts();
        };
    }

    private void SendToSupport_Click(object sender, RoutedEventArgs e)
    {
        var uploader = ClientServices.Current?.ConnectionLogReporter;
        if (uploader == null) { txtSendStatus.Text = "Log upload is unavailable."; return; }
        btnSendToSupport.IsEnabled = false;
        txtSendStatus.Text = "Sending logs to support…";
        uploader.UploadNow("client", null, "user-uploaded log (debug window)");
        // The button and status text are restored by a fixed three-second timer that stops itself
        // on its first tick.
        var done = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        done.Tick += (_, _) =>
        {
            done.Stop();
            btnSendToSupport.IsEnabled = true;
            txtSendStatus.Text = "Logs sent to support.";
        };
        done.Start();
    }

    private void WireFilterBar()
    {
        logViewer.LevelFilterChanged += (_, levelIndex) =>
        {
            // Index 1 hides Trace and Debug, index 2 also hides Information, and index 3 shows
            // only Error and Critical; any other index shows everything.
            _minDisplayLevel = levelIndex switch
            {
                1 => LogLevel.Information,
                2 => LogLevel.Warning,
                3 => LogLevel.Error,
                _ => LogLevel.Trace
            };
            // Before load the list is not rebuilt; the Loaded replay applies the new values
            // instead.
            if (IsLoaded) ReapplyFilter();
        };

        logViewer.SearchTextChanged += (_, text) =>
        {
            _filterText = text;
            if (IsLoaded) ReapplyFilter();
        };

        logViewer.PauseResumeToggled += (_, paused) =>
        {
            if (!paused)
            {
                while (_pendingEntries.Count > 0)
                {
                    var e = _pendingEntries.Dequeue();
                    if (PassesFilter(e))
                        logViewer.AddItem(e);
                }
            }
            UpdateCounts();
        };
    }

    private void OnNewLogEntry(LogEntry entry)
    {
        // The paused check, the pending queue and the viewer are only used on the window's
        // dispatcher thread, whatever thread raised the event.
        Dispatcher.InvokeAsync(() =>
        {
            if (logViewer.IsPaused)
            {
                _pendingEntries.Enqueue(entry);
                return;
            }
            if (!PassesFilter(entry)) return;
            logViewer.AddItem(entry);
        });
    }

    private bool PassesFilter(LogEntry entry)
    {
        if (entry.Level < _minDisplayLevel) return false;

        if (!string.IsNullOrEmpty(_filterText))
        {
            // Example: the search text "Conn" matches the message "Connection lost" because both
            // sides are lowercased before comparing.
            var filter = _filterText.ToLowerInvariant();
            return entry.Message.ToLowerInvariant().Contains(filter) ||
                   entry.Category.ToLowerInvariant().Contains(filter) ||
                   entry.LevelLabel.ToLowerInvariant().Contains(filter);
        }
        return true;
    }

    private void ReapplyFilter()
    {
        logViewer.ClearItems();
        foreach (var entry in _logService.Entries)
            if (PassesFilter(entry) && !_pendingEntries.Contains(entry))
                logViewer.AddItem(entry);
    }

    private void UpdateCounts()
    {
        logViewer.SetEntryCount($"{_logService.Entries.Count} total, {logViewer.ItemCount} shown");
        logViewer.SetStatusBar(
            $"Level: {logViewer.SelectedLevelIndex} | " +
            $"Paused: {logViewer.IsPaused} | " +
            $"Pending: {_pendingEntries.Count}");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide(); // Hide instead of close so re-showing is fast
        base.OnClosing(e);
    }

    public static void ShowOrActivate(Window owner)
    {
        LogWindowSupport.ShowOrActivate<DebugLogWindow>(owner);
    }
}
