namespace VeldeVia.Engine.Services;

/// <summary>
/// I420 layout and conversion: a full-size luma plane followed by two chroma planes at half
/// resolution, rounded up for odd sizes. Colours use BT.601 at full range, as the VP8 encoder
/// declares them.
/// </summary>
internal static class YuvConverter
{
    public static int I420ByteLength(int width, int height)
    {
        int chroma = ((width + 1) / 2) * ((height + 1) / 2);
        return width * height + 2 * chroma;
    }

    /// <summary>
    /// Converts tightly packed BGRA to I420; each chroma sample is the mean of its 2x2 block (the
    /// pixels of it that exist at an odd edge).
    /// </summary>
    public static byte[] BgraToI420(byte[] bgra, int width, int height)
    {
        int chromaWidth = (width + 1) / 2;
        int chromaHeight = (height + 1) / 2;
        var i420 = new byte[I420ByteLength(width, height)];
        int uPlane = width * height;
        int vPlane = uPlane + chromaWidth * chromaHeight;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = (y * width + x) * 4;
                i420[y * width + x] = (byte)((77 * bgra[p + 2] + 150 * bgra[p + 1] + 29 * bgra[p] + 128) >> 8);
            }
        }
        for (int cy = 0; cy < chromaHeight; cy++)
        {
            for (int cx = 0; cx < chromaWidth; cx++)
            {
                int r = 0, g = 0, b = 0, n = 0;
                for (int y = cy * 2; y < Math.Min(height, cy * 2 + 2); y++)
                {
                    for (int x = cx * 2; x < Math.Min(width, cx * 2 + 2); x++)
                    {
                        int p = (y * width + x) * 4;
                        b += bgra[p];
                        g += bgra[p + 1];
                        r += bgra[p + 2];
                        n++;
                    }
                }
                r /= n; g /= n; b /= n;
                int c = cy * chromaWidth + cx;
                i420[uPlane + c] = (byte)Math.Clamp(((-43 * r - 85 * g + 128 * b + 128) >> 8) + 128, 0, 255);
                i420[vPlane + c] = (byte)Math.Clamp(((128 * r - 107 * g - 21 * b + 128) >> 8) + 128, 0, 255);
            }
        }
        return i420;
    }

    /// <summary>
    /// Converts I420 planes to top-down BGRA, the inverse of <see cref="BgraToI420"/>; each chroma
    /// sample covers a 2x2 block of luma, and alpha is opaque.
    /// </summary>
    public static unsafe void ConvertI420ToBgra(byte* y, int yStride, byte* u, int uStride, byte* v, int vStride,
        byte* dst, int dstStride, int width, int height)
    {
        for (int row = 0; row < height; row++)
        {
            byte* yRow = y + row * yStride;
            byte* uRow = u + (row / 2) * uStride;
            byte* vRow = v + (row / 2) * vStride;
            byte* o = dst + row * dstStride;
            for (int x = 0; x < width; x++, o += 4)
            {
                int luma = (yRow[x] << 8) + 128;
                int d = uRow[x / 2] - 128;
                int e = vRow[x / 2] - 128;
                o[0] = (byte)Math.Clamp((luma + 454 * d) >> 8, 0, 255);
                o[1] = (byte)Math.Clamp((luma - 88 * d - 183 * e) >> 8, 0, 255);
                o[2] = (byte)Math.Clamp((luma + 359 * e) >> 8, 0, 255);
                o[3] = 255;
            }
        }
    }
}
