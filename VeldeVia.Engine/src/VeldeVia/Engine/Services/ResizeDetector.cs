namespace VeldeVia.Engine.Services;

/// <summary>
/// Tells a decoded frame whose size differs from the last painted one. Only a keyframe may
/// change the picture size; a delta frame at another size is held.
/// </summary>
internal static class ResizeDetector
{
    public static bool HasSizeChanged(bool isKeyFrame, int paintedWidth, int paintedHeight, int width, int height)
    {
        // Nothing painted yet (0x0) means there is no size to differ from.
        if (isKeyFrame || paintedWidth <= 0 || paintedHeight <= 0)
            return false;
        return width != paintedWidth || height != paintedHeight;
    }
}
