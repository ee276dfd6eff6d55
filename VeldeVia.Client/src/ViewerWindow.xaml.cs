using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Recording;
using VeldeVia.Client.Services;
using VeldeVia.Client.Viewer;
using VeldeVia.Client.Views;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client;

/// <summary>
/// The remote-view window: paints the frames the viewer service decodes, sends the person's mouse
/// and keyboard to the host as input events, carries the command bar, and at the session's end
/// offers the feedback card when the prompt policy says so.
/// </summary>
public partial class ViewerWindow : Window
{
    private readonly IWebRtcViewerService _webrtc;
    private readonly string _hostId;
    private readonly SettingsService _settings;
    private readonly ILogger _logger;
    private readonly VideoSurfaceRenderer _renderer;
    private readonly ViewerCommandDock _dock;
    private readonly VideoScrollBarReveal _scrollReveal;
    private readonly DispatcherTimer? _statsTimer;

    // Only the newest decoded frame waits for the UI thread; one it never got to is handed back.
    private DecodedVideoFrame? _pendingFrame;
    private int _paintQueued;

    private readonly Stopwatch _renderedClock = new();
    private SessionRecorder? _recorder;
    private bool _fullscreen;
    private bool _actualSize;
    private WindowState _stateBeforeFullscreen;
    private string? _endReason;

    // The host's display info and notices, and the viewport report to it.
    private readonly DispatcherTimer _viewportTimer = new();
    private readonly Stopwatch _layoutClock = new();
    private readonly DispatcherTimer _noteTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private string? _monitorNote, _inputNotice;
    private bool _hostShuttingDown;

    internal ViewerWindow(
        IWebRtcViewerService webrtc,
        string hostId,
        SettingsService settings,
        ILogger logger,
        DiagnosticToolVisibility diagnosticTools)
    {
        InitializeComponent();
        _webrtc = webrtc;
        _hostId = hostId;
        _settings = settings;
        _logger = logger;

        Title = $"{RecentHostsStore.GetFriendlyName(hostId) ?? hostId} — VeldeVia";
        txtTitle.Text = Title;

        _renderer = new VideoSurfaceRenderer(this, videoImage, logger);
        _renderer.FirstFrameRendered += (w, h) =>
        {
            _renderedClock.Start();
            txtStatus.Visibility = Visibility.Collapsed;
            _logger.LogInformation("First picture from host {HostId}: {Width}x{Height}", _hostId, w, h);
        };
        _renderer.DimensionsChanged += (w, h) =>
            _logger.LogInformation("Picture from host {HostId} is now {Width}x{Height}", _hostId, w, h);
        _scrollReveal = new VideoScrollBarReveal(videoScroll);

        _dock = new ViewerCommandDock(settings, new ViewerCommandDock.Parts
        {
            Handle = dockHandle,
            Chevron = dockChevron,
            Panel = dockPanel,
            PanelStack = dockStack,
            Container = rootGrid,
            PinButton = btnPin,
            PinIcon = pinIcon,
            PinLabel = pinLabel,
            CompactableButtons = new[] { (actualSizeIcon, actualSizeLabel), (monitorIcon, monitorLabel), (screenshotIcon, screenshotLabel), (lockIcon, lockLabel) },
            AlwaysLabelledButtons = new[] { (fullscreenIcon, fullscreenLabel), (recordIcon, recordLabel), (disconnectIcon, disconnectLabel) },
            TrailStack = dockTrail,
            Layout = dockLayout,
            VideoLayer = videoLayer,
            ChipStyle = (Style)Resources["ChipStyle"],
            StripStyle = (Style)Resources["StripStyle"],
            CompactButton = btnCompact,
            CompactIcon = compactIcon,
            Separators = new[] { separator1 },
            TopOnlySeparators = new[] { separator2 },
        });
        btnPin.Click += (_, _) => _dock.TogglePinned();
        _dock.DockedChanged += _ => _renderer.UpdateScalingMode();
        _dock.StateDescribed += state => AutomationProperties.SetHelpText(dockPanel, "Command bar: " + state);

        _webrtc.OnVideoFrameReady += OnVideoFrameReady;
        _webrtc.OnConnected += OnConnected;
        _webrtc.OnDisconnected += OnDisconnected;
        _webrtc.OnIceStateChanged += OnIceStateChanged;

        videoImage.MouseMove += (_, e) => SendPointer(InputEventType.MouseMove, e);
        videoImage.MouseDown += Video_MouseDown;
        videoImage.MouseUp += Video_MouseUp;
        videoImage.MouseWheel += (_, e) =>
        {
            // The wheel scrolls the remote screen, not the picture at actual size.
            SendPointer(InputEventType.MouseWheel, e, delta: e.Delta);
            e.Handled = true;
        };
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += (_, e) => SendKey(InputEventType.KeyUp, e);

        SizeChanged += (_, _) => _renderer.UpdateScalingMode();
        DpiChanged += (_, _) => RefreshWindowEdge();
        Loaded += (_, _) =>
        {
            ApplyChrome();
            _dock.ApplySavedState();
            RefreshWindowEdge();
        };
        Closed += ViewerWindow_Closed;

        // The host's display info and notices come in on the control channel; the picture area's
        // size goes back on it as ViewportReportPolicy paces it.
        _viewportTimer.Tick += (_, _) => ReportViewport();
        _noteTimer.Tick += (_, _) =>
        {
            _noteTimer.Stop();
            _monitorNote = null;
            ShowNotices();
        };
        videoScroll.SizeChanged += (_, _) => ScheduleViewportReport();
        DpiChanged += (_, _) => ScheduleViewportReport();
        _webrtc.ControlChannelOpened += OnControlChannelOpened;
        _webrtc.ControlChannelReady += OnControlChannelReady;
        if (_webrtc.Control is { } control) OnControlChannelOpened(control);
        Closed += (_, _) => DetachHostControl();

        // The developer build shows the live path figures in a corner.
        if (diagnosticTools.DeveloperToolsEnabled)
        {
            txtStats.Visibility = Visibility.Visible;
            _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _statsTimer.Tick += (_, _) =>
                txtStats.Text = _webrtc.PeerLatencySummary + (_webrtc.IsMediaRelayed ? " · relayed" : "");
            _statsTimer.Start();
        }
    }

    /// <summary>Whether the signaling hub is still reachable; set by the window's owner.</summary>
    public Func<bool>? SignalingReachable { get; set; }

    /// <summary>The session ended: why, and whether the person ended it themselves (nothing to report).</summary>
    public event Action<string, bool>? TerminalReason;

    /// <summary>The hub moved this session to another route while signaling stayed up: make sure the media followed.</summary>
    public void RequestHostConnectionRecover()
    {
        _logger.LogInformation("Host {HostId}: the signaling route changed — checking that the media followed", _hostId);
        _webrtc.VerifyMediaAfterRouteChange();
    }

    /// <summary>Applies the outline settings again (after the settings window saved them).</summary>
    public void RefreshWindowEdge()
    {
        var current = _settings.Current;
        var shown = ViewerBorderStyle.IsShown(current.ViewerBorderEnabled, _fullscreen);
        var dips = ViewerBorderStyle.ToDips(current.ViewerBorderThickness, VisualTreeHelper.GetDpi(this).DpiScaleX);
        streamBorder.BorderThickness = new Thickness(shown ? dips : 0);
        streamBorder.BorderBrush = new SolidColorBrush(ViewerBorderStyle.ParseColor(current.ViewerBorderColor));
    }

    // ------------------------------------------------------------------ picture

    private void OnVideoFrameReady(DecodedVideoFrame frame)
    {
        Interlocked.Exchange(ref _pendingFrame, frame)?.Release();
        if (Interlocked.Exchange(ref _paintQueued, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Render, PaintPendingFrame);
    }

    private void PaintPendingFrame()
    {
        Interlocked.Exchange(ref _paintQueued, 0);
        var frame = Interlocked.Exchange(ref _pendingFrame, null);
        if (frame is null) return;
        try
        {
            _recorder?.PushViewerFrame(frame);
            if (WindowState == WindowState.Minimized && _webrtc.SkipRenderWhileMinimised)
            {
                _webrtc.NoteRenderSkippedMinimised();
                return;
            }
            var started = Stopwatch.GetTimestamp();
            _renderer.RenderFrame(frame);
            _webrtc.NoteRendered(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        finally
        {
            frame.Release();
        }
    }

    private void OnConnected() => Dispatcher.BeginInvoke(() =>
    {
        if (_renderedClock.IsRunning) txtStatus.Visibility = Visibility.Collapsed;
        else ShowStatus("Connected — waiting for the picture…");
    });

    private void OnDisconnected() => Dispatcher.BeginInvoke(ShowInterrupted);

    private void OnIceStateChanged(RtcConnectionState state) => Dispatcher.BeginInvoke(() =>
    {
        if (state != RtcConnectionState.Failed || _endReason is not null) return;
        if (SignalingReachable?.Invoke() == true)
        {
            ShowInterrupted();
            return;
        }
        // Neither the media nor the hub reaches the host any more: the session is over.
        _endReason = "the connection to the host was lost";
        ShowStatus("The connection to the host was lost. Close this window and connect again.");
        TerminalReason?.Invoke(_endReason, false);
    });

    private void ShowStatus(string text)
    {
        txtStatus.Text = text;
        txtStatus.Visibility = Visibility.Visible;
    }

    /// <summary>A host that said it is shutting down is not coming back: its notice stays.</summary>
    private void ShowInterrupted() =>
        ShowStatus(_hostShuttingDown ? ShutdownStreamPolicy.ViewerNotice : "Connection interrupted — reconnecting…");

    // ------------------------------------------------------------------ host's display and notices

    private void OnControlChannelOpened(ControlChannel channel) => channel.ControlReceived += OnHostControl;

    private void OnControlChannelReady(ControlChannel channel) => Dispatcher.BeginInvoke(ScheduleViewportReport);

    private void DetachHostControl()
    {
        _webrtc.ControlChannelOpened -= OnControlChannelOpened;
        _webrtc.ControlChannelReady -= OnControlChannelReady;
        if (_webrtc.Control is { } control) control.ControlReceived -= OnHostControl;
        _viewportTimer.Stop();
        _noteTimer.Stop();
    }

    private void OnHostControl(ControlEnvelope envelope)
    {
        switch (envelope.Kind)
        {
            case ControlMessageKind.RecordingPolicy:
                OnRecordingPolicy(envelope);
                break;
            case ControlMessageKind.DisplayInfo:
                if (JsonSerializer.Deserialize<DisplayInfoDto>(envelope.PayloadJson ?? "null", ControlChannel.PayloadJson) is { } info)
                    Dispatcher.BeginInvoke(() => ShowDisplayInfo(info));
                break;
            case ControlMessageKind.HostShuttingDown:
                Dispatcher.BeginInvoke(() =>
                {
                    _hostShuttingDown = true;
                    ShowStatus(ShutdownStreamPolicy.ViewerNotice);
                });
                break;
            case ControlMessageKind.InputRefused:
                // An administrator window on the host refuses this viewer's input, or is gone again.
                var blocked = JsonNode.Parse(envelope.PayloadJson ?? "{}")?["blocked"]?.GetValue<bool>() == true;
                Dispatcher.BeginInvoke(() =>
                {
                    _inputNotice = blocked ? UserAgentNotices.AdminWindowBlocked : UserAgentNotices.AdminWindowGone;
                    ShowNotices();
                });
                break;
        }
    }

    /// <summary>Offers the host's monitors when there is a choice the host allows, and shows its note.</summary>
    private void ShowDisplayInfo(DisplayInfoDto info)
    {
        var menu = btnMonitor.ContextMenu;
        menu.Items.Clear();
        foreach (var (device, label) in info.Monitors ?? new())
        {
            var item = new MenuItem { Header = label, IsChecked = MonitorSwitchHelper.DeviceNamesEqual(device, info.SharedMonitorDevice) };
            item.Click += (_, _) => _webrtc.Control?.Post(ControlMessageKind.SelectMonitor, new SelectMonitorDto { DeviceName = device });
            menu.Items.Add(item);
        }
        btnMonitor.Visibility = info.CanSwitchMonitor && menu.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (string.IsNullOrEmpty(info.MonitorNote)) return;
        _monitorNote = info.MonitorNote;
        ShowNotices();
        _noteTimer.Stop();
        _noteTimer.Start();
    }

    private void ShowNotices()
    {
        txtNotice.Text = string.Join("\n", new[] { _inputNotice, _monitorNote }.Where(note => !string.IsNullOrEmpty(note)));
        txtNotice.Visibility = txtNotice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The picture area changed: report it once the layout settles, as ViewportReportPolicy paces it.</summary>
    private void ScheduleViewportReport()
    {
        if (!_layoutClock.IsRunning && videoScroll.ActualWidth > 0) _layoutClock.Start();
        _viewportTimer.Stop();
        _viewportTimer.Interval = TimeSpan.FromMilliseconds(
            ViewportReportPolicy.DebounceMs(_layoutClock.IsRunning ? _layoutClock.ElapsedMilliseconds : -1));
        _viewportTimer.Start();
    }

    /// <summary>The host sizes its capture to the picture area in device pixels; at actual size it sends native (0×0).</summary>
    private void ReportViewport()
    {
        _viewportTimer.Stop();
        if (_webrtc.Control is not { IsOpen: true } channel) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var (width, height) = _actualSize ? (0, 0)
            : ((int)Math.Round(videoScroll.ActualWidth * dpi.DpiScaleX), (int)Math.Round(videoScroll.ActualHeight * dpi.DpiScaleY));
        channel.Post(ControlMessageKind.ViewportSize, new ViewportRequest(width, height, !_settings.Current.ViewerMaintainAspectRatio));
    }

    // ------------------------------------------------------------------ input

    private void Video_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        videoImage.CaptureMouse();
        SendPointer(InputEventType.MouseDown, e, ButtonOf(e.ChangedButton));
        e.Handled = true;
    }

    private void Video_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendPointer(InputEventType.MouseUp, e, ButtonOf(e.ChangedButton));
        if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released)
            videoImage.ReleaseMouseCapture();
        e.Handled = true;
    }

    private static int ButtonOf(MouseButton button) => button switch
    {
        MouseButton.Middle => 1,
        MouseButton.Right => 2,
        _ => 0,
    };

    /// <summary>The pointer goes to the host as a position within the picture, 0..1 on each axis.</summary>
    private void SendPointer(InputEventType type, MouseEventArgs e, int button = 0, int delta = 0)
    {
        double width = videoImage.ActualWidth, height = videoImage.ActualHeight;
        if (width <= 0 || height <= 0) return;
        var at = e.GetPosition(videoImage);
        _webrtc.SendInputEvent(new InputEventDto
        {
            EventType = type,
            X = Math.Clamp(at.X / width, 0, 1),
            Y = Math.Clamp(at.Y / height, 0, 1),
            Button = button,
            Delta = delta,
        });
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        SendKey(InputEventType.KeyDown, e);
    }

    /// <summary>Keys go to the host as Windows virtual-key codes; Alt and F10 then open nothing here.</summary>
    private void SendKey(InputEventType type, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0 || key == Key.F11) return;
        _webrtc.SendInputEvent(new InputEventDto { EventType = type, KeyCode = virtualKey });
        e.Handled = true;
    }

    // ------------------------------------------------------------------ command bar

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            _stateBeforeFullscreen = WindowState;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Normal first, so the maximise covers the taskbar too.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _stateBeforeFullscreen;
        }
        fullscreenLabel.Text = _fullscreen ? "Exit fullscreen" : "Fullscreen";
        ApplyChrome();
        _dock.SetFullscreen(_fullscreen);
        RefreshWindowEdge();
    }

    /// <summary>The window draws its own caption; fullscreen takes the caption and the resize border away.</summary>
    private void ApplyChrome()
    {
        var (caption, resizeBorder) = ViewerChromeMetrics.For(
            _fullscreen, SystemParameters.CaptionHeight, SystemParameters.WindowResizeBorderThickness);
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = caption,
            ResizeBorderThickness = resizeBorder,
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
        });
        titleBar.Height = caption;
        titleBar.Visibility = caption > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnMaximize_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void BtnActualSize_Click(object sender, RoutedEventArgs e)
    {
        // Fitted, the picture scales into the window; at actual size it scrolls.
        _actualSize = !_actualSize;
        videoImage.Stretch = _actualSize ? Stretch.None : Stretch.Uniform;
        var bars = _actualSize ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        videoScroll.HorizontalScrollBarVisibility = bars;
        videoScroll.VerticalScrollBarVisibility = bars;
        actualSizeLabel.Text = _actualSize ? "Fit to window" : "Actual size";
        ScheduleViewportReport();
    }

    private void BtnMonitor_Click(object sender, RoutedEventArgs e)
    {
        btnMonitor.ContextMenu.PlacementTarget = btnMonitor;
        btnMonitor.ContextMenu.IsOpen = true;
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_recorder is { } running)
        {
            _recorder = null;
            recordLabel.Text = "Record";
            // Stop waits for the file to be finished; that stays off the UI thread.
            _ = Task.Run(running.Dispose);
            TellHostRecording(false);
            _logger.LogInformation("Stopped recording host {HostId} to {Path}", _hostId, running.FilePath);
            return;
        }

        var path = SessionRecorder.BuildOutputPath(_settings.Current.RecordingPath, "viewer", _hostId, DateTime.UtcNow);
        if (path is null)
        {
            MessageBox.Show(this, "The recordings folder could not be created. Choose another one in Settings.",
                "Record", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _recorder = new SessionRecorder(path, _logger);
        recordLabel.Text = "Stop recording";
        TellHostRecording(true);
        _logger.LogInformation("Recording host {HostId} to {Path}", _hostId, path);
    }

    private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
    {
        var picture = _renderer.Snapshot();
        if (picture is null) return;
        var path = SessionRecorder.BuildScreenshotPath(_settings.Current.RecordingPath, _hostId, DateTime.UtcNow);
        if (path is null) return;
        try
        {
            using var file = File.Create(path);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            encoder.Save(file);
            _logger.LogInformation("Saved a screenshot of host {HostId} to {Path}", _hostId, path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the screenshot to {Path}", path);
        }
    }

    private void BtnLock_Click(object sender, RoutedEventArgs e) =>
        _webrtc.SendInputEvent(new InputEventDto { EventType = InputEventType.LockWorkstation });

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------ the host's recording rule

    /// <summary>The host is told when this viewer starts and stops recording.</summary>
    private void TellHostRecording(bool recording) =>
        _webrtc.Control?.SendControlAsync(ControlMessageKind.RecordingState, new RecordingStateDto { Recording = recording });

    /// <summary>
    /// The host's "Let viewers record or take screenshots": Record and Screenshot follow it, and a
    /// recording it no longer allows stops.
    /// </summary>
    private void OnRecordingPolicy(ControlEnvelope envelope)
    {
        if (string.IsNullOrEmpty(envelope.PayloadJson)) return;
        var allowed = JsonSerializer.Deserialize<RecordingPolicyDto>(envelope.PayloadJson, ControlChannel.PayloadJson)?.AllowViewerRecording ?? true;
        Dispatcher.BeginInvoke(() =>
        {
            btnRecord.IsEnabled = btnScreenshot.IsEnabled = allowed;
            if (!allowed && _recorder is not null) BtnRecord_Click(btnRecord, new RoutedEventArgs());
        });
    }

    // ------------------------------------------------------------------ end

    private void ViewerWindow_Closed(object? sender, EventArgs e)
    {
        _webrtc.OnVideoFrameReady -= OnVideoFrameReady;
        _webrtc.OnConnected -= OnConnected;
        _webrtc.OnDisconnected -= OnDisconnected;
        _webrtc.OnIceStateChanged -= OnIceStateChanged;
        _statsTimer?.Stop();
        Interlocked.Exchange(ref _pendingFrame, null)?.Release();
        if (_recorder is { } recorder)
        {
            _recorder = null;
            _ = Task.Run(recorder.Dispose);
            TellHostRecording(false);
        }

        var abnormal = _endReason is not null;
        var reason = _endReason ?? "closed by the viewer";
        if (!abnormal) TerminalReason?.Invoke(reason, true);
        OfferFeedback(reason, abnormal);
    }

    private void OfferFeedback(string reason, bool abnormalEnd)
    {
        var current = _settings.Current;
        var now = DateTime.UtcNow;
        var verdict = SessionFeedbackPromptPolicy.Decide(
            current.AskForSessionFeedback, _renderedClock.IsRunning, _renderedClock.Elapsed,
            abnormalEnd, current.LastFeedbackPromptUtc, now);
        _logger.LogInformation("Session feedback for host {HostId}: {Outcome}",
            _hostId, SessionFeedbackPromptPolicy.Describe(verdict));
        if (verdict != SessionFeedbackPromptPolicy.Verdict.Show) return;

        current.LastFeedbackPromptUtc = now;
        _settings.Save();
        var label = $"{Title} · {(int)_renderedClock.Elapsed.TotalMinutes} min of picture";
        new SessionFeedbackWindow(_hostId, label, reason, _logger, _settings).Show();
    }
}
