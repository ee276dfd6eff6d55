/*
 * Draws decoded video frames into a single WriteableBitmap shown by an Image, creating a new
 * bitmap only when the frame's width, height, channel order or bytes per pixel differ from the
 * current one. RenderFrame rebuilds the bitmap if needed, copies the pixels when the buffer is
 * large enough, and then raises FirstFrameRendered for the first frame or DimensionsChanged when a
 * later frame's size differs. UpdateScalingMode picks nearest-neighbour filtering only at 1:1
 * device pixels, and Snapshot returns a frozen copy of the current bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;

namespace VeldeVia.Client.Viewer;

/// <summary>
/// Owns the WPF video surface: a reusable WriteableBitmap rebuilt only when the
/// decoded geometry or pixel layout changes.
/// </summary>
public sealed class VideoSurfaceRenderer
{
    private readonly Window _window;
    private readonly Image _videoImage;
    private readonly ILogger _logger;
    private WriteableBitmap? _videoBitmap;
    private bool _bitmapIsRgb;
    private int _bitmapBytesPerPixel;
    private int _lastNotifiedW, _lastNotifiedH;

    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }

    public event Action<int, int>? FirstFrameRendered;
    public event Action<int, int>? DimensionsChanged;

    public VideoSurfaceRenderer(Window window, Image videoImage, ILogger logger)
    {
        _window = window;
        _videoImage = videoImage;
        _logger = logger;
    }

    public void RenderFrame(DecodedVideoFrame frame)
    {
        int w = frame.Width, h = frame.Height;
        bool first = VideoWidth == 0;
        // Any BytesPerPixel other than 4 is treated as packed 3-byte pixels; 4 maps to Bgr32.
        int format = frame.BytesPerPixel == 4 ? 4 : 3;
        // Before the first bitmap exists, the stored byte count is 0, so this is true for the
        // first frame as well.
        bool formatChanged = _bitmapIsRgb != frame.IsRgb || _bitmapBytesPerPixel != format;

        if (_videoBitmap == null || _videoBitmap.PixelWidth != w || _videoBitmap.PixelHeight != h || formatChanged)
        {
            _videoBitmap = new WriteableBitmap(w, h, 96, 96,
                format == 4 ? PixelFormats.Bgr32 : frame.IsRgb ? PixelFormats.Rgb24 : PixelFormats.Bgr24, null);
            _videoImage.Source = _videoBitmap;
            _bitmapIsRgb = frame.IsRgb;
            _bitmapBytesPerPixel = format;
            VideoWidth = w; VideoHeight = h;
            UpdateScalingMode();
            _logger.LogDebug("Video dimensions updated: {Width}x{Height} ({Order})",
                w, h, format == 4 ? "BGRA" : frame.IsRgb ? "RGB" : "BGR");
        }

        // Guard against a corrupt/truncated decode that would throw on write.
        int stride = w * format;
        // For example, 1920x1080 at 4 bytes gives a stride of 7680 and needs 8,294,400 bytes; a
        // shorter buffer skips the write and leaves the previous image showing.
        int needed = stride * h;
        if (frame.Pixels.Length >= needed)
        {
            _videoBitmap.WritePixels(new Int32Rect(0, 0, w, h), frame.Pixels, stride, 0);
        }
        else
        {
            _logger.LogWarning(
                "Decoded frame too small to render: {Actual} bytes for {Width}x{Height} (need {Expected}) — holding previous frame",
                frame.Pixels.Length, w, h, needed);
        }

        // Only notify when the dimensions actually change (or this is the first frame).
        if (first) FirstFrameRendered?.Invoke(w, h);
        else if (_lastNotifiedW != w || _lastNotifiedH != h) DimensionsChanged?.Invoke(w, h);
        // Recorded on every frame, so DimensionsChanged compares against the previous frame's
        // size.
        _lastNotifiedW = w; _lastNotifiedH = h;
    }

    public BitmapSource? Snapshot()
    {
        if (_videoBitmap == null) return null;
        var clone = _videoBitmap.Clone();
        // Freezing the clone lets the snapshot be used from other threads, and later WritePixels
        // calls do not alter it.
        clone.Freeze();
        return clone;
    }

    /// <summary>The stream is crisp only at exactly 1:1 DEVICE pixels; any other
    /// scale uses high-quality filtering.</summary>
    public void UpdateScalingMode()
    {
        double cw = _videoImage.ActualWidth, ch = _videoImage.ActualHeight;
        // Returns early until a frame has arrived and layout has given the image a size.
        if (VideoWidth <= 0 || VideoHeight <= 0 || cw <= 0 || ch <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(_window);
        // Both sides are measured in device pixels. A 1280 DIP image at 150% DPI is 1920 device
        // pixels, so a 1920-wide video gives a scale of 1.0.
        double scale = Math.Min((cw * dpi.DpiScaleX) / VideoWidth, (ch * dpi.DpiScaleY) / VideoHeight);
        var mode = Math.Abs(scale - 1.0) < 0.002
            ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality;
        if (RenderOptions.GetBitmapScalingMode(_videoImage) != mode)
        {
            RenderOptions.SetBitmapScalingMode(_videoImage, mode);
        }
    }
}
