using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.Viewer;

/// <summary>
/// A viewer's command strip, in one of two kinds:
///
///   top  - the strip under the title bar. Unpinned it rolls away entirely and
///          reveals itself when the pointer reaches that edge (Chrome's full
///          screen shape); pinned it sits there as a static 28 px strip that
///          nothing ever floats over - the remote picture starts under it.
///   side - a thin handle on the left or right edge with the strip in a panel
///          beside it. These collapse to their tab, as they always did.
///
/// The controls are the caller's own buttons: this just re-flows them between
/// the three places (main group, trailing group, its own panel), so every
/// handler, parameter and gate the window already wired carries over untouched.
/// </summary>
public sealed class ViewerCommandDock
{
    // Segoe MDL2 Assets glyphs.
    private const string ChevronLeft = "\uE76B";
    private const string ChevronRight = "\uE76C";
    private const string ChevronDown = "\uE70D";
    private const string PinGlyph = "\uE718";
    private const string CompactGlyph = "\uE76C\uE76B";
    private const string ExpandGlyph = "\uE76B\uE76C";
    private const string UnpinGlyph = "\uE77A";
    private const double PanelEdgeGap = 4;
    private const double PanelGap = 6;

    // Past this travel a press becomes a drag, not a click.
    private const double DragThresholdPx = 4;

    // How close to the window's top edge counts as "trying to open the bar".
    private const double TopRevealPx = 4;

    // While dragging a side handle, a release above this point docks to top.
    private const double TopSwitchPx = 48;

    private const int HideDelayMs = 900;

    /// <summary>Height of the pinned strip - several buttons still read at a glance.</summary>
    internal const double StripHeight = 28;

    // The strip is the most exposed state - nothing else is on screen - so its
    // colours travel with the state: the picture's own background while it
    // floats, the same surface on its own edge once it is docked.
    private static readonly Brush StripBackground = Frozen(22, 33, 62);
    private static readonly Brush StripBorder = Frozen(44, 58, 102);

    private readonly SettingsService _settings;

    private readonly Border _handle;
    private readonly TextBlock _chevron;
    private readonly Border _panel;
    private readonly StackPanel _panelStack;
    private readonly FrameworkElement _container;
    private readonly Button _pinButton;
    private readonly TextBlock _pinIcon;
    private readonly TextBlock _pinLabel;
    private readonly IReadOnlyList<(TextBlock Icon, TextBlock Label)> _compactable;

    // Buttons that keep their names on the top bar unless it goes icons-only.
    private readonly IReadOnlyList<(TextBlock Icon, TextBlock Label)> _alwaysLabelled;
    private readonly StackPanel _trailStack;
    private readonly DockPanel _layout;
    private readonly FrameworkElement _videoLayer;
    private readonly Style _chipStyle;
    private readonly Style _stripStyle;
    private readonly Brush _floatBackground;
    private readonly Brush _floatBorder;
    private readonly Button _compactButton;
    private readonly TextBlock _compactIcon;
    private bool _fullCompact;
    private readonly IReadOnlyList<Border> _separators;
    private readonly IReadOnlyList<Border> _topOnlySeparators;

    private ViewerDockEdge _edge;
    private bool _isExpanded;
    private bool _pinned;
    private bool _revealed;
    private bool _fullscreen;
    private bool _docked;

    // Set when the labels do not fit the window's width: the top bar then
    // shows icons only until the window is widened again.
    private bool _autoIconsOnly;

    private DispatcherTimer? _hideTimer;

    // Drag state: press a handle, drag far enough to move the bar, release to
    // drop it - onto a side edge, or onto the very top for the pinnable strip.
    private bool _mouseDown;
    private bool _dragging;
    private Point _pressPoint;
    private Point _grabOffset;
    private FrameworkElement? _dragTarget;

    // Vertical position of the side handle.
    private double _offsetY = 12;

    /// <summary>The last thing the bar said to a screen reader, so it is said once (K2).</summary>
    private string _lastDescribed = "";

    public sealed class Parts
    {
        public required Border Handle { get; init; }
        public required TextBlock Chevron { get; init; }
        public required Border Panel { get; init; }
        public required StackPanel PanelStack { get; init; }
        public required FrameworkElement Container { get; init; }
        public required Button PinButton { get; init; }
        public required TextBlock PinIcon { get; init; }
        public required TextBlock PinLabel { get; init; }
        public required IReadOnlyList<(TextBlock Icon, TextBlock Label)> CompactableButtons { get; init; }
        public required IReadOnlyList<(TextBlock Icon, TextBlock Label)> AlwaysLabelledButtons { get; init; }
        public required StackPanel TrailStack { get; init; }
        public required DockPanel Layout { get; init; }
        public required FrameworkElement VideoLayer { get; init; }
        public required Style ChipStyle { get; init; }
        public required Style StripStyle { get; init; }
        public required Button CompactButton { get; init; }
        public required TextBlock CompactIcon { get; init; }
        public required IReadOnlyList<Border> Separators { get; init; }
        public required IReadOnlyList<Border> TopOnlySeparators { get; init; }
    }

    public ViewerCommandDock(SettingsService settings, Parts parts)
    {
        _settings = settings;
        _handle = parts.Handle;
        _chevron = parts.Chevron;
        _panel = parts.Panel;
        _panelStack = parts.PanelStack;
        _container = parts.Container;
        _pinButton = parts.PinButton;
        _pinIcon = parts.PinIcon;
        _pinLabel = parts.PinLabel;
        _compactable = parts.CompactableButtons;
        _alwaysLabelled = parts.AlwaysLabelledButtons;
        _trailStack = parts.TrailStack;
        _layout = parts.Layout;
        _videoLayer = parts.VideoLayer;
        _chipStyle = parts.ChipStyle;
        _stripStyle = parts.StripStyle;
        _floatBackground = _panel.Background;
        _floatBorder = _panel.BorderBrush;

        // The strip starts wherever the ever-present arrow leaves it (K3 - the
        // loaded size stands; the window never owns these settings).
        _fullCompact = settings.Current.ViewerTopBarCompact;
        _compactButton = parts.CompactButton;
        _compactIcon = parts.CompactIcon;
        _compactButton.Click += (_, _) => ToggleCompact();

        _separators = parts.Separators;
        _topOnlySeparators = parts.TopOnlySeparators;

        _handle.MouseLeftButtonDown += Drag_MouseLeftButtonDown;
        _handle.MouseMove += Drag_MouseMove;
        _handle.MouseLeftButtonUp += Drag_MouseLeftButtonUp;
        _handle.LostMouseCapture += Drag_LostMouseCapture;

        _panel.MouseLeftButtonDown += Drag_MouseLeftButtonDown;
        _panel.MouseMove += Drag_MouseMove;
        _panel.MouseLeftButtonUp += Drag_MouseLeftButtonUp;
        _panel.LostMouseCapture += Drag_LostMouseCapture;

        // A resize can change whether labels fit and where the side handle may sit, so the whole
        // layout is applied again.
        _container.SizeChanged += (_, _) => ApplyLayout();
        _panel.SizeChanged += (_, _) =>
        {
            // Only side panels are placed by hand. A top strip is skipped inside LayoutPanel, and
            // a closed panel has no position to keep.
            if (IsPanelOpen) LayoutPanel(null);
        };

        _container.PreviewMouseMove += Container_PreviewMouseMove;

        _panel.MouseEnter += (_, _) => CancelHide();
        _panel.MouseLeave += (_, _) => ScheduleHide();

        // Button menus live in two hosts; when one closes the pointer may be
        // over nothing at all and the strip should go.
        foreach (var button in AllButtons())
        {
            if (button.ContextMenu is { } menu)
                menu.Closed += (_, _) => { if (!_panel.IsMouseOver) ScheduleHide(); };
        }
    }

    /// <summary>The top strip changed between floating and docked - for the video layer's top row.</summary>
    public event Action<bool>? DockedChanged;

    /// <summary>
    /// The bar's state in plain words - its position, whether it is shown, its
    /// labels (K2). Cards alone cannot say this.
    /// </summary>
    public event Action<string>? StateDescribed;

    private void Describe(string state)
    {
        // Repeated layouts with no visible change say nothing new to a screen reader.
        if (state == _lastDescribed) return;
        _lastDescribed = state;
        StateDescribed?.Invoke(state);
    }

    /// <summary>Words for the top bar: floating or docked, its mode, and what is hidden.</summary>
    internal static string DescribeTop(bool docked, bool fullscreen, bool userIconsOnly, bool autoIconsOnly)
    {
        var where = !docked
            ? (fullscreen ? "fullscreen, hides until the pointer reaches the top" : "floating, hides until the pointer reaches the top")
            : string.Create(CultureInfo.InvariantCulture, $"pinned as a {StripHeight:F0} px strip");

        return where + (userIconsOnly ? ", icons only (chosen)"
            : autoIconsOnly ? ", icons only (the window is too narrow for labels)"
            : ", with labels");
    }

    /// <summary>Words for a side-docked bar.</summary>
    internal static string DescribeSide(bool onRight, bool expanded) =>
        $"on the {(onRight ? "right" : "left")} side, {(expanded ? "open" : "collapsed to its tab")}, with labels";

    private IEnumerable<Button> AllButtons()
    {
        foreach (var host in new[] { _panelStack, _trailStack })
            foreach (var child in host.Children)
            {
                if (child is Button b) yield return b;
                else if (child is Panel p)
                    foreach (var nested in p.Children.OfType<Button>()) yield return nested;
            }
    }

    /// <summary>
    /// The window tells us it went fullscreen or back. In fullscreen the top
    /// strip is never pinned: it rolls away and comes back at the top edge.
    /// Either change collapses an unpinned strip so it does not stay open with
    /// nothing under the pointer.
    /// </summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (_fullscreen == fullscreen) return;
        _fullscreen = fullscreen;

        CancelHide();
        _revealed = false;
        ApplyLayout();
    }

    public void ApplySavedState()
    {
        _edge = ParseEdge(_settings.Current.ViewerToolbarEdge, _settings.Current.ViewerToolbarOnRight);
        // Side bars always start collapsed to their tab, even if the last session left them open.
        _isExpanded = false;
        // A pin saved while the bar sat on a side never carries over to the top.
        _pinned = _edge == ViewerDockEdge.Top && _settings.Current.ViewerTopBarPinned;

        // Side mode keeps its own slot; Top no longer stores one (the strip is
        // plain under the title bar).
        _offsetY = _settings.Current.ViewerToolbarOffsetY;
        _revealed = false;
        ApplyLayout();
    }

    private static ViewerDockEdge ParseEdge(string? stored, bool legacyOnRight) =>
        stored?.Trim().ToLowerInvariant() switch
        {
            "top" => ViewerDockEdge.Top,
            "left" => ViewerDockEdge.Left,
            "right" => ViewerDockEdge.Right,

            // Any other stored value (or a fresh profile) falls back to the
            // legacy setting, so an old "ViewerToolbarOnRight=false" still opens
            // on the left.
            _ => legacyOnRight ? ViewerDockEdge.Right : ViewerDockEdge.Left
        };

    private bool IsTop => _edge == ViewerDockEdge.Top;

    /// <summary>
    /// The panel (the strip itself for the top edge) is on screen: a pinned top
    /// strip always, an unpinned one only while revealed, a side panel while
    /// its tab is open.
    /// </summary>
    private bool IsPanelOpen => IsTop ? PinnedNow || _revealed : _isExpanded;

    /// <summary>
    /// Fullscreen overrides the stored pin without changing it.
    /// </summary>
    private bool PinnedNow => _pinned && !_fullscreen;

    /// <summary>The top strip as it actually renders - plain, next to the title bar.</summary>
    private bool IsDocked => IsTop && PinnedNow;

    public void ToggleExpanded()
    {
        // While the top bar is rolled away, the handle (off-screen but still hit
        // testable) brings it down - even fullscreen, even a pinned session -
        // instead of toggling a strip that is not even enabled.
        if (IsTop && _fullscreen)
        {
            RevealTopBar();
            return;
        }

        if (IsTop)
        {
            TogglePinned();
            return;
        }

        _isExpanded = !_isExpanded;
        ApplyLayout();
        Persist();
    }

    /// <summary>
    /// Pin or unpin the top strip. Pinned, it stays next to the title bar as a
    /// strip under the title; unpinned, it is out of the way until the pointer
    /// reaches that edge again. Only meaningful on the top bar outside
    /// fullscreen; otherwise it is ignored.
    /// </summary>
    public void TogglePinned()
    {
        // Fullscreen keeps _pinned untouched, so the pinned state comes back when the window
        // leaves fullscreen.
        if (!IsTop || _fullscreen) return;

        _pinned = !_pinned;
        // Unpinning leaves the strip revealed and starts the hide timer, so it rolls away after
        // the delay rather than disappearing under the pointer.
        _revealed = !_pinned;
        if (!_pinned) ScheduleHide();

        ApplyLayout();
        Persist();
    }

    /// <summary>
    /// The top edge as an "I want the bar" line: while the pointer is still
    /// there - even with a button held - the top strip comes back. A pinned
    /// strip is always open, so it has nothing to reveal. Moving the pointer
    /// down (off whatever the press landed on) lets the strip go again.
    /// </summary>
    private void Container_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!IsTop || PinnedNow) return;

        // A drag in progress must not roll the strip away under the pointer.
        if (_mouseDown) return;

        var y = e.GetPosition(_container).Y;
        if (y <= TopRevealPx)
        {
            RevealTopBar();
        }
        else if (_revealed && y > _panel.ActualHeight + TopRevealPx)
        {
            ScheduleHide();
        }
    }

    private void RevealTopBar()
    {
        if (!IsTop) return;

        CancelHide();
        if (_revealed) return;

        _revealed = true;
        ApplyLayout();
    }

    private bool IsAnyMenuOpen() =>
        AllButtons().Any(b => b.ContextMenu is { IsOpen: true });

    private void ScheduleHide()
    {
        if (!IsTop || PinnedNow || !_revealed) return;

        // A drag in progress must not roll the strip away under the pointer
        // while it runs past the strip's bottom edge.
        if (_mouseDown) return;

        // A selector menu (controls, magnification, keyboard policy) opens from
        // a button in the strip; leaving that button with the menu open must
        // not pull the strip out from under it.
        if (IsAnyMenuOpen()) return;

        // One timer is made lazily and reused; restarting it on each call pushes the hide back to
        // a full 900 ms after the last trigger.
        if (_hideTimer is null)
        {
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HideDelayMs) };
            _hideTimer.Tick += (_, _) =>
            {
                _hideTimer.Stop();
                // Conditions are checked again at tick time: the pointer may have come back onto
                // the strip, a menu may have opened, or the bar may have moved off the top edge
                // during the delay.
                if (!IsTop || PinnedNow || _panel.IsMouseOver || IsAnyMenuOpen()) return;

                _revealed = false;
                ApplyLayout();
            };
        }

        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void CancelHide() => _hideTimer?.Stop();

    private void Drag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;

        _dragTarget = element;
        _mouseDown = true;
        _dragging = false;
        _pressPoint = e.GetPosition(_container);
        _grabOffset = e.GetPosition(element);
        CancelHide();
        element.CaptureMouse();

        // Keep a plain click as a toggle. Clicks on the strip itself are not
        // swallowed - its buttons are the whole point.
        if (ReferenceEquals(element, _handle)) e.Handled = true;
    }

    private void Drag_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_mouseDown || _dragTarget is not { } element || !element.IsMouseCaptured) return;

        var position = e.GetPosition(_container);

        if (!_dragging)
        {
            // Uses the larger of the two axis distances, so a move of 5 px in either direction
            // alone is enough to start a drag.
            var delta = Math.Max(Math.Abs(position.X - _pressPoint.X), Math.Abs(position.Y - _pressPoint.Y));
            if (delta > DragThresholdPx) _dragging = true;
        }
        if (!_dragging) return;

        // The element keeps the point under the pointer where it was grabbed, and stays fully
        // inside the container horizontally.
        var x = Clamp(position.X - _grabOffset.X, 0, Math.Max(0, _container.ActualWidth - element.ActualWidth));
        _offsetY = ClampOffsetY(position.Y - _grabOffset.Y);

        element.HorizontalAlignment = HorizontalAlignment.Left;
        element.VerticalAlignment = VerticalAlignment.Top;
        element.Margin = new Thickness(x, _offsetY, 0, 0);

        // An open side panel follows the handle while it is dragged, centred under it.
        if (ReferenceEquals(element, _handle) && IsPanelOpen) LayoutPanel(x);

        e.Handled = true;
    }

    private void Drag_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be stolen by a menu or by releasing over another control;
        // never leave a press half-open.
        _mouseDown = false;
        _dragging = false;
        _dragTarget = null;
    }

    private void Drag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_mouseDown) return;

        var from = _dragTarget;
        _mouseDown = false;
        var wasDragging = _dragging;
        // Releasing capture raises LostMouseCapture, which also clears the drag state. _dragging
        // is read before that state is cleared.
        from?.ReleaseMouseCapture();
        _dragTarget = null;

        if (ReferenceEquals(from, _handle)) e.Handled = true;

        if (!wasDragging)
        {
            // A press that never moved past the slop is a plain click on the
            // handle - toggle it, exactly as before.
            if (ReferenceEquals(from, _handle)) ToggleExpanded();
            return;
        }
        _dragging = false;

        var position = e.GetPosition(_container);

        // Dropping up against the top edge docks to the strip: middle of the
        // window, under the title bar. Dropping on the strip itself (the grab
        // point is where it sits) stays a strip.
        if (position.Y - _grabOffset.Y <= TopSwitchPx)
        {
            _edge = ViewerDockEdge.Top;
        }
        else
        {
            var handleX = position.X - _grabOffset.X;
            var middle = handleX + _handle.ActualWidth / 2;
            // The side is picked by where the handle's centre lands relative to the window's
            // middle. A dropped side bar always opens.
            _edge = middle < _container.ActualWidth / 2 ? ViewerDockEdge.Left : ViewerDockEdge.Right;
            _isExpanded = true;
        }

        ApplyLayout();
        Persist();
    }

    private void ApplyLayout()
    {
        if (IsTop) ApplyTopLayout();
        else ApplySideLayout();
    }

    /// <summary>
    /// The top strip, two shapes: unpinned, a tab under the title bar's middle
    /// that rolls the strip down on demand and a pin button that keeps it; on
    /// fullscreen the pin is not available (the strip rolls away after
    /// interaction and comes back at the top edge). Pinned, the strip is
    /// always open - under the chrome, in a video row of its own, so the
    /// picture never sits under a floating bar.
    /// </summary>
    private void ApplyTopLayout()
    {
        var open = IsPanelOpen;
        var docked = IsDocked;

        _handle.Width = 44;
        _handle.Height = 14;
        _handle.HorizontalAlignment = HorizontalAlignment.Center;
        _handle.VerticalAlignment = VerticalAlignment.Top;
        _handle.Margin = new Thickness(0);
        _handle.CornerRadius = new CornerRadius(0, 0, 8, 8);
        _handle.BorderThickness = new Thickness(1, 0, 1, 1);
        // The pull-down tab is shown only while the strip is away; an open strip hides it.
        _handle.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        _chevron.Text = ChevronDown;

        _panel.Width = double.NaN;
        _panel.VerticalAlignment = VerticalAlignment.Top;
        _panel.Margin = new Thickness(0);
        _panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;

        if (docked)
        {
            _panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            _panel.Height = StripHeight;
            _panel.CornerRadius = new CornerRadius(0);
            _panel.BorderThickness = new Thickness(0, 0, 0, 1);
            _panel.Background = StripBackground;
            _panel.BorderBrush = StripBorder;
        }
        else
        {
            _panel.HorizontalAlignment = HorizontalAlignment.Center;
            _panel.Height = double.NaN;
            _panel.CornerRadius = new CornerRadius(0, 0, 10, 10);
            _panel.BorderThickness = new Thickness(1, 0, 1, 1);
            _panel.Background = _floatBackground;
            _panel.BorderBrush = _floatBorder;
        }

        // Docked, the picture lives in its own top row - the strip never sits
        // above it or on top of it.
        _videoLayer.Margin = docked ? new Thickness(0, StripHeight, 0, 0) : new Thickness(0);

        // Fullscreen never pins, so its pin button is hidden there.
        _pinButton.Visibility = _fullscreen ? Visibility.Collapsed : Visibility.Visible;

        // The compact switch is ever-present - its arrow is how the words come
        // back after the window narrows (K4), so it never leaves either state.
        _compactButton.Visibility = Visibility.Visible;

        // Chips only float; the docked strip has its own metrics and bare
        // flat buttons (the user's tinting is left alone).
        ApplyButtonStyle(docked ? _stripStyle : _chipStyle);
        // The group boundary separators appear only on the horizontal top bar.
        ApplySeparators(true);

        _panelStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
        _trailStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
        DockPanel.SetDock(_trailStack, Dock.Right);
        DockPanel.SetDock(_panelStack, Dock.Left);
        _layout.VerticalAlignment = docked ? VerticalAlignment.Center : VerticalAlignment.Stretch;
        _panelStack.Margin = docked ? new Thickness(8, 0, 4, 0) : new Thickness(10, 5, 4, 5);
        _trailStack.Margin = docked ? new Thickness(4, 0, 2, 0) : new Thickness(6, 5, 4, 5);
        ApplyChildMargins(true);
        // On the top bar the compactable buttons always show icons only; only the always-labelled
        // ones follow the icons-only state below.
        ApplyCompaction(compact: true);

        // What fits wins over what the button says: if the words do not fit,
        // the persistent buttons' names are hidden as well, the same as the
        // user's own icons-only choice.
        _autoIconsOnly = !_fullCompact && !LabelsFit();
        var iconsOnly = _fullCompact || _autoIconsOnly;
        ApplyFullCompaction(iconsOnly);
        _compactIcon.Text = iconsOnly ? ExpandGlyph : CompactGlyph;
        _compactButton.ToolTip = _fullCompact
            ? "Show the button labels again"
            : _autoIconsOnly
                ? "Labels are hidden because the window is too narrow for them - widen it to bring them back"
                : "Compact bar: icons only (hover any button for its name)";

        _pinIcon.Text = _pinned ? UnpinGlyph : PinGlyph;
        _pinLabel.Text = _pinned ? "Unpin" : "Pin";
        _pinButton.ToolTip = _pinned
            ? "Unpin: the bar hides until the pointer touches the top edge, and the picture gets the whole window"
            : "Pin: keep this bar on screen as a strip under the title bar - it never covers the picture";

        SetDocked(docked);
        Describe(DescribeTop(docked, _fullscreen, _fullCompact, _autoIconsOnly));
    }

    /// <summary>
    /// A left/right docked bar: the handle hugs its edge at a dragged height,
    /// with the tabbed panel beside it.
    /// </summary>
    private void ApplySideLayout()
    {
        CancelHide();
        _revealed = false;
        // The clamp is applied again because the window may be smaller than when this offset was
        // saved.
        _offsetY = ClampOffsetY(_offsetY);

        var onRight = _edge == ViewerDockEdge.Right;

        SetDocked(false);
        _videoLayer.Margin = new Thickness(0);

        _handle.Width = 22;
        _handle.Height = 44;
        _handle.Visibility = Visibility.Visible;
        _handle.VerticalAlignment = VerticalAlignment.Top;
        _handle.HorizontalAlignment = onRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _handle.Margin = new Thickness(0, _offsetY, 0, 0);
        _handle.CornerRadius = onRight
            ? new CornerRadius(10, 0, 0, 10)
            : new CornerRadius(0, 10, 10, 0);
        _handle.BorderThickness = onRight
            ? new Thickness(1, 1, 0, 1)
            : new Thickness(0, 1, 1, 1);
        // The chevron points where a click would move the panel. On the right side, an open panel
        // shows a right chevron; on the left, an open panel shows a left one.
        _chevron.Text = onRight == _isExpanded ? ChevronRight : ChevronLeft;

        _panel.Width = 172;
        _panel.Height = double.NaN;
        _panel.CornerRadius = new CornerRadius(8);
        _panel.BorderThickness = new Thickness(1);
        _panel.Background = _floatBackground;
        _panel.BorderBrush = _floatBorder;
        _panel.Visibility = _isExpanded ? Visibility.Visible : Visibility.Collapsed;

        _pinButton.Visibility = Visibility.Collapsed;
        _compactButton.Visibility = Visibility.Collapsed;
        ApplyButtonStyle(_chipStyle);
        // Side bars always show every label, whatever the top bar's compact setting is.
        ApplyFullCompaction(false);
        ApplyCompaction(compact: false);
        ApplySeparators(false);

        _panelStack.Orientation = System.Windows.Controls.Orientation.Vertical;
        _trailStack.Orientation = System.Windows.Controls.Orientation.Vertical;
        DockPanel.SetDock(_trailStack, Dock.Top);
        DockPanel.SetDock(_panelStack, Dock.Top);
        _layout.VerticalAlignment = VerticalAlignment.Stretch;
        _trailStack.Margin = new Thickness(6, 6, 6, 0);
        _panelStack.Margin = new Thickness(6, 4, 6, 6);
        ApplyChildMargins(false);

        if (_isExpanded) LayoutPanel(null);

        Describe(DescribeSide(onRight, _isExpanded));
    }

    /// <summary>
    /// Spacing between the children of both groups: separators get room on
    /// both sides, every other child a small gap after it, along the bar's
    /// direction.
    /// </summary>
    private void ApplyChildMargins(bool horizontal)
    {
        foreach (var child in _panelStack.Children.Cast<System.Windows.UIElement>()
                     .Concat(_trailStack.Children.Cast<System.Windows.UIElement>()))
        {
            if (child is not FrameworkElement fe) continue;
            // Both lists count as separators. A Border in neither list gets normal button spacing.
            var flatSeparator = child is Border b && System.Linq.Enumerable.Contains(_separators, b);
            var topSeparator = child is Border t && _topOnlySeparators.Contains(t);
            var separator = flatSeparator || topSeparator;
            fe.Margin = horizontal
                ? (separator ? new Thickness(3, 0, 9, 0) : new Thickness(0, 0, 6, 0))
                : (separator ? new Thickness(0, 4, 0, 6) : new Thickness(0, 0, 0, 2));
        }
    }

    /// <summary>
    /// Compact mode: each collapsible button loses its label run and the icon
    /// its gap (the top bar); off, the labels return (the side bar). The
    /// persistent buttons are handled separately by the full compaction.
    /// </summary>
    private void ApplyCompaction(bool compact)
    {
        foreach (var (icon, label) in _compactable)
        {
            label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            icon.Margin = compact
                ? new Thickness(0)
                : new Thickness(0, 0, 4, 0);
        }
    }

    /// <summary>Icons-only mode hides the persistent buttons' labels entirely (icon stays); off restores.</summary>
    private void ApplyFullCompaction(bool compact)
    {
        // A margin parked on the label run would outlive the run itself and
        // leave a gap between an icon and its control: both shapes zero it.
        foreach (var (icon, label) in _alwaysLabelled)
        {
            label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            icon.Margin = compact
                ? new Thickness(0)
                : new Thickness(0, 0, 4, 0);
        }
    }

    /// <summary>
    /// Whether the strip fits the window AT LABELS - measured with the buttons'
    /// names visible and unconstrained, so the answer is about the words alone.
    /// </summary>
    private bool LabelsFit()
    {
        var available = _container.ActualWidth;
        // Before the first layout the width is 0, and every row would fail to fit, so an unsized
        // window keeps its labels.
        if (available <= 0) return true;              // not laid out yet: assume the labels fit

        // Measuring needs the labels showing, or a strip already in icons-only mode would always
        // seem to fit and could never switch back. The caller applies the real label state
        // straight after.
        ApplyFullCompaction(false);
        _layout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // The 24 px is slack on top of the measured row, so labels give way a little before they
        // would touch the window's sides. At 800 px wide, a row measuring 777 px or more goes
        // icons-only.
        var fits = _layout.DesiredSize.Width + 24 <= available;
        // The measure above used unbounded space; invalidating it makes the next layout pass
        // measure against the real width again.
        _layout.InvalidateMeasure();
        return fits;
    }

    /// <summary>Gives every button the given style, leaving those that already have it.</summary>
    private void ApplyButtonStyle(Style style)
    {
        foreach (var button in AllButtons())
        {
            // Styles are set only where they differ, so repeated layouts do not restyle every
            // button.
            if (button.Style != style) button.Style = style;
        }
    }

    /// <summary>
    /// Tell a listener (the window) whether the strip is docked under the
    /// chrome - its video layer gets a row of its own then.
    /// </summary>
    private void SetDocked(bool docked)
    {
        // Listeners hear only real transitions, not every layout pass.
        if (_docked == docked) return;
        _docked = docked;
        DockedChanged?.Invoke(docked);
    }

    private void ToggleCompact()
    {
        _fullCompact = !_fullCompact;
        _settings.Current.ViewerTopBarCompact = _fullCompact;
        _settings.Save();
        ApplyLayout();
    }

    /// <summary>
    /// The strip's separators, both halves: the plain ones for every region,
    /// the group boundaries the strip alone has. Off the strip only the plain
    /// ones show (as horizontal lines in a side bar) - the boundaries have no
    /// meaning there.
    /// </summary>
    private void ApplySeparators(bool horizontalBar)
    {
        foreach (var sep in _separators.Concat(_topOnlySeparators))
        {
            if (_topOnlySeparators.Contains(sep) && !horizontalBar)
            {
                sep.Visibility = Visibility.Collapsed;
                continue;
            }

            sep.Visibility = Visibility.Visible;
            if (horizontalBar)
            {
                // Vertical segment between neighbouring buttons
                sep.Width = 1;
                sep.Height = 18;
                sep.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else
            {
                // Horizontal segment in a vertical stack
                sep.Width = double.NaN;
                sep.Height = 1;
                sep.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
    }

    private void LayoutPanel(double? previewX)
    {
        if (IsTop) return;

        var panelHeight = _panel.ActualHeight;
        // A panel that has not been laid out yet is assumed to be 200 px tall, so the first
        // placement still keeps clear of the bottom edge.
        if (panelHeight <= 0) panelHeight = 200;

        var alignedTop = _offsetY + _handle.Height + PanelGap;
        // The panel opens below the handle but is pushed up to stay 4 px above the bottom. On a
        // window shorter than the panel it pins to the top.
        var maxTop = Math.Max(0, _container.ActualHeight - panelHeight - PanelEdgeGap);
        alignedTop = Math.Min(alignedTop, maxTop);

        if (previewX is { } x)
        {
            // Dragging the handle: keep the panel centered under it.
            var alignedLeft = Clamp(x + _handle.Width / 2 - _panel.Width / 2,
                PanelEdgeGap, Math.Max(PanelEdgeGap, _container.ActualWidth - _panel.Width - PanelEdgeGap));

            _panel.HorizontalAlignment = HorizontalAlignment.Left;
            _panel.Margin = new Thickness(alignedLeft, alignedTop, 0, 0);
        }
        else
        {
            _panel.HorizontalAlignment = _edge == ViewerDockEdge.Right
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left;
            _panel.Margin = _edge == ViewerDockEdge.Right
                ? new Thickness(0, alignedTop, PanelEdgeGap, 0)
                : new Thickness(PanelEdgeGap, alignedTop, 0, 0);
        }
    }

    /// <summary>Keeps the side handle inside the container, 4 px clear of either edge.</summary>
    private double ClampOffsetY(double y)
        => Clamp(y, 4, Math.Max(4, _container.ActualHeight - _handle.Height - 4));

    private static double Clamp(double v, double min, double max) => Math.Min(Math.Max(v, min), max);

    private void Persist()
    {
        _settings.Current.ViewerToolbarEdge = _edge.ToString();

        // Legacy flag, kept in step for a downgrade (left/right only; Top has
        // no equivalent).
        if (_edge != ViewerDockEdge.Top)
            _settings.Current.ViewerToolbarOnRight = _edge == ViewerDockEdge.Right;

        _settings.Current.ViewerToolbarVisible = _isExpanded;
        _settings.Current.ViewerTopBarPinned = _pinned;
        _settings.Current.ViewerToolbarOffsetY = _offsetY;
        _settings.Save();
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brushes read-only and lets them be used across threads.
        brush.Freeze();
        return brush;
    }
}
