using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.Logging;
using Path = System.Windows.Shapes.Path;

namespace VeldeVia.Client.Shell.Tour;

/// <summary>
/// Walks through the main window one element at a time: the window is dimmed except for the
/// element, with a callout beside it. Steps whose element is missing or hidden are passed over.
/// Escape, a click on the dimmed area or a resize of the window ends the tour.
/// </summary>
public sealed class GuidedTour
{
    private readonly Window _window;
    private readonly Grid _root;
    private readonly IReadOnlyDictionary<string, Func<FrameworkElement?>> _targets;
    private readonly ILogger _logger;
    private readonly Canvas _overlay = new() { Background = Brushes.Transparent };
    private IReadOnlyList<GuidedTourStep> _steps = [];
    private int _index;

    /// <summary>Raised once per run when the tour ends, with how it ended.</summary>
    public event Action<string>? Ended;

    public GuidedTour(Window window, Grid root, IReadOnlyDictionary<string, Func<FrameworkElement?>> targets, ILogger logger)
    {
        _window = window;
        _root = root;
        _targets = targets;
        _logger = logger;
        Panel.SetZIndex(_overlay, int.MaxValue);
        _overlay.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == _overlay || e.OriginalSource is Path) End("clicked outside"); };
    }

    public bool IsRunning => _overlay.Parent is not null;

    public void Start(IReadOnlyList<GuidedTourStep> steps, string origin)
    {
        if (IsRunning) End("restarted");
        _steps = steps;
        _logger.LogInformation("Guided tour started from {Origin}", origin);
        Grid.SetRowSpan(_overlay, Math.Max(1, _root.RowDefinitions.Count));
        Grid.SetColumnSpan(_overlay, Math.Max(1, _root.ColumnDefinitions.Count));
        _root.Children.Add(_overlay);
        _window.PreviewKeyDown += OnKeyDown;
        _window.SizeChanged += OnSizeChanged;
        Show(0, +1);
    }

    /// <summary>Shows the nearest step from <paramref name="index"/> in the given direction whose element is visible.</summary>
    private void Show(int index, int direction)
    {
        for (; index >= 0 && index < _steps.Count; index += direction)
        {
            if (!_targets.TryGetValue(_steps[index].Target, out var find)) continue;
            var target = find();
            if (target is null || !target.IsVisible || target.ActualWidth <= 0) continue;
            _index = index;
            Draw(_steps[index], target);
            return;
        }
        if (direction > 0) End("finished");
        else Show(0, +1);
    }

    private void Draw(GuidedTourStep step, FrameworkElement target)
    {
        _overlay.Children.Clear();
        var bounds = target.TransformToAncestor(_root).TransformBounds(new Rect(target.RenderSize));
        bounds.Inflate(4, 4);
        var whole = new Rect(0, 0, _root.ActualWidth, _root.ActualHeight);
        _overlay.Children.Add(new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
            Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(whole),
                new RectangleGeometry(bounds, 6, 6)),
        });

        var next = new Button { Content = _index == LastVisibleIndex() ? "Done" : "Next", Padding = new Thickness(12, 3, 12, 3), IsDefault = true };
        next.Click += (_, _) => Show(_index + 1, +1);
        var back = new Button { Content = "Back", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 6, 0), IsEnabled = _index > 0 };
        back.Click += (_, _) => Show(_index - 1, -1);
        var skip = new Button { Content = "Skip tour", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 6, 0) };
        skip.Click += (_, _) => End("skipped");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(skip);
        buttons.Children.Add(back);
        buttons.Children.Add(next);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = $"{_index + 1} of {_steps.Count}", Foreground = Brushes.Gray, FontSize = 11 });
        text.Children.Add(new TextBlock { Text = step.Title, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 2, 0, 4) });
        text.Children.Add(new TextBlock { Text = step.Body, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(buttons);
        var callout = new Border
        {
            Width = 300,
            Padding = new Thickness(14),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(6),
            Child = text,
        };
        callout.Measure(new Size(300, double.PositiveInfinity));
        var height = callout.DesiredSize.Height;
        // Below the element when it fits, else above it; never past the window's edges.
        var top = bounds.Bottom + 8 + height <= whole.Height ? bounds.Bottom + 8 : Math.Max(0, bounds.Top - 8 - height);
        var left = Math.Clamp(bounds.Left, 0, Math.Max(0, whole.Width - 300));
        Canvas.SetLeft(callout, left);
        Canvas.SetTop(callout, top);
        _overlay.Children.Add(callout);
        next.Focus();
    }

    private int LastVisibleIndex()
    {
        for (var i = _steps.Count - 1; i >= 0; i--)
            if (_targets.TryGetValue(_steps[i].Target, out var find) && find() is { IsVisible: true })
                return i;
        return -1;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        End("escape");
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => End("window resized");

    private void End(string how)
    {
        if (!IsRunning) return;
        _window.PreviewKeyDown -= OnKeyDown;
        _window.SizeChanged -= OnSizeChanged;
        _overlay.Children.Clear();
        _root.Children.Remove(_overlay);
        _logger.LogInformation("Guided tour ended ({How}) at step {Step} of {Count}", how, _index + 1, _steps.Count);
        Ended?.Invoke(how);
    }
}
