using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using WinForms = System.Windows.Forms;

namespace VeldeVia.Client.Host;

/// <summary>
/// "You are sharing this screen": a banner flashed for a few seconds at the top of the shared
/// monitor when the first viewer arrives, so the person at the host sees that they are watched.
/// </summary>
internal sealed class SharingStartedBanner
{
    private readonly Dispatcher _dispatcher;
    private readonly ILogger _logger;
    private Window? _window;
    private DispatcherTimer? _timer;

    public SharingStartedBanner(Dispatcher dispatcher, ILogger logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>Shows the banner on <paramref name="monitorDevice"/> (empty: the primary monitor).</summary>
    public void Flash(string monitorDevice, int seconds = 3) => _dispatcher.InvokeAsync(() =>
    {
        try
        {
            Cancel();
            var screen = WinForms.Screen.AllScreens.FirstOrDefault(s =>
                string.Equals(s.DeviceName, monitorDevice, StringComparison.OrdinalIgnoreCase))
                ?? WinForms.Screen.PrimaryScreen;
            var window = _window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)),
                Left = -4000,
                Top = -4000,
                Content = new TextBlock
                {
                    Text = "You are sharing this screen",
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(24, 10, 24, 10),
                },
            };
            window.Show();
            if (screen is not null && PresentationSource.FromVisual(window)?.CompositionTarget is { } target)
            {
                // Screen bounds are device pixels; the window is placed in its own units.
                var b = screen.Bounds;
                var topLeft = target.TransformFromDevice.Transform(new Point(b.Left, b.Top));
                var size = target.TransformFromDevice.Transform(new Point(b.Width, b.Height));
                window.Left = topLeft.X + (size.X - window.ActualWidth) / 2;
                window.Top = topLeft.Y + 24;
            }
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(Math.Max(1, seconds)), DispatcherPriority.Normal,
                (_, _) => Cancel(), _dispatcher);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not show the sharing-started banner");
        }
    });

    /// <summary>Takes the banner down now, if it shows.</summary>
    public void Cancel()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(Cancel);
            return;
        }
        _timer?.Stop();
        _timer = null;
        _window?.Close();
        _window = null;
    }
}
