using System.Windows;

namespace VeldeVia.Client.Viewer;

internal static class ViewerChromeMetrics
{
    // Fullscreen removes both the caption and the resize border; windowed mode
    // keeps the supplied values.
    public static (double CaptionHeight, Thickness ResizeBorder) For(
        bool fullscreen,
        double windowedCaptionHeight,
        Thickness windowedResizeBorder)
    {
        // Fullscreen ignores the supplied windowed values entirely.
        return fullscreen
            ? (0, new Thickness(0))
            : (windowedCaptionHeight, windowedResizeBorder);
    }
}
