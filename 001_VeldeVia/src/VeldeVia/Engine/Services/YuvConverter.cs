namespace VeldeVia.Engine.Services;

/// <summary>
/// I420 layout arithmetic: a full-size luma plane followed by two chroma planes at half
/// resolution, rounded up for odd sizes.
/// </summary>
internal static class YuvConverter
{
    public static int I420ByteLength(int width, int height)
    {
        int chroma = ((width + 1) / 2) * ((height + 1) / 2);
        return width * height + 2 * chroma;
    }
}
