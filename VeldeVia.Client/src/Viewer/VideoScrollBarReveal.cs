using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace VeldeVia.Client.Viewer;

/// <summary>
/// Fullscreen scrollbar reveal: the fullscreen video surface's scrollbars
/// are hidden by default and appear when near the bottom-right, with a brief
/// reveal after non-interactive surface changes.
/// </summary>
internal sealed class VideoScrollBarReveal
{
    public const double EdgeZone = 20;        // px inside the bottom/right edge that reveals
    public const int BriefShowMs = 1500;      // brief reveal on data/layout change
    private readonly ScrollViewer _scroll;
    private readonly DispatcherTimer _briefTimer;
    private bool _nearRight, _nearBottom, _brief;

    public VideoScrollBarReveal(ScrollViewer scroll)
    {
        _scroll = scroll;
        _briefTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BriefShowMs) };
        // One-shot timer: each tick stops it and clears the brief flag, so bars then hide unless
        // the pointer is near an edge or a thumb drag is active.
        _briefTimer.Tick += (_, _) => { _briefTimer.Stop(); _brief = false; Apply(); };

        scroll.PreviewMouseMove += (_, e) =>
        {
            // For example, with a width of 800, X from 780 to 800 reveals the vertical bar.
            var (right, bottom) = NearEdges(e.GetPosition(scroll), scroll.ActualWidth, scroll.ActualHeight);
            _nearRight = right; _nearBottom = bottom; Apply();
        };
        // Leaving clears both edge flags, but a bar holding mouse capture stays visible through
        // the check in Set.
        scroll.MouseLeave += (_, _) => { _nearRight = _nearBottom = false; Apply(); };

        // Content/viewport size changes (frame-size arrivals, layout) flash the
        // scrollbars briefly even without mouse movement. Pure image scrolling does
        // not change the surface geometry and must not reveal the bars.
        scroll.ScrollChanged += (_, e) =>
        {
            if (e.ExtentWidthChange != 0 || e.ExtentHeightChange != 0
                || e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0)
            {
                ShowBriefly();
            }
        };
    }

    /// <summary>Which scrollbars the pointer at <paramref name="pointer"/> (in the
    /// scroller's own coordinates) is near — bottom-right only. Pure.
    /// Width/height ≤ 0 (unmeasured) reveal nothing.</summary>
    public static (bool Right, bool Bottom) NearEdges(Point pointer, double width, double height) =>
        (width > 0 && pointer.X >= width - EdgeZone && pointer.X <= width,
         height > 0 && pointer.Y >= height - EdgeZone && pointer.Y <= height);

    private void ShowBriefly()
    {
        _brief = true;
        // Restarting the timer means a burst of changes keeps the bars shown until 1500 ms after
        // the last change, not the first.
        _briefTimer.Stop();
        _briefTimer.Start();
        Apply();
    }

    private void Apply()
    {
        Set("PART_VerticalScrollBar", _nearRight);
        Set("PART_HorizontalScrollBar", _nearBottom);
    }

    private void Set(string part, bool near)
    {
        // Nothing happens before the template is applied or if the part is absent.
        if (_scroll.Template?.FindName(part, _scroll) is not ScrollBar bar) return;
        // visible while near an edge, briefly after a change, or while the owner is
        // dragging the thumb (a bar must never vanish under an active drag)
        bool show = near || _brief || bar.IsMouseCaptureWithin;
        // hit-test only while shown: keep a hidden bar from covering video
        // pixels over the bottom/right edge.
        if (bar.IsHitTestVisible != show)
        {
            // Both properties are always written together, so IsHitTestVisible doubles as the
            // shown flag compared above, and unchanged state writes nothing.
            bar.Opacity = show ? 1 : 0;
            bar.IsHitTestVisible = show;
        }
    }
}
