namespace VeldeVia.Engine.Services;

/// <summary>
/// A coarse picture fingerprint that host and viewer can compare across the codec: the frame is
/// cut into an 8x8 grid and each cell's mean luma is kept at 5 bits (0-31), so the small
/// differences lossy coding leaves do not matter.
/// </summary>
internal static class FrameFingerprint
{
    private const int Grid = 8;
    private const string Alphabet = "0123456789abcdefghijklmnopqrstuv";

    /// <summary>
    /// Fingerprints a frame and returns a non-zero hash of its cells, or 0 (and null cells) when
    /// the buffer is too small for the stated size. <paramref name="r"/>, <paramref name="g"/> and
    /// <paramref name="b"/> are the byte offsets of the colours within a pixel; with one byte per
    /// pixel the data is a luma plane and they are ignored.
    /// </summary>
    public static uint ComputeFingerprint(byte[] pixels, int width, int height, int bytesPerPixel, int r, int g, int b, out byte[]? cells)
    {
        cells = null;
        if (pixels == null || width < Grid || height < Grid || bytesPerPixel < 1
            || (long)width * height * bytesPerPixel > pixels.Length)
            return 0;

        var sums = new long[Grid * Grid];
        var counts = new int[Grid * Grid];
        // Every fourth row and column is sampled; that is plenty for a mean.
        for (int y = 0; y < height; y += 4)
        {
            int row = y * Grid / height * Grid;
            int offset = y * width * bytesPerPixel;
            for (int x = 0; x < width; x += 4)
            {
                int p = offset + x * bytesPerPixel;
                int luma = bytesPerPixel == 1
                    ? pixels[p]
                    : (pixels[p + r] * 77 + pixels[p + g] * 150 + pixels[p + b] * 29) >> 8;
                int cell = row + x * Grid / width;
                sums[cell] += luma;
                counts[cell]++;
            }
        }

        cells = new byte[Grid * Grid];
        uint hash = 2166136261;
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = (byte)(sums[i] / Math.Max(1, counts[i]) >> 3);
            hash = (hash ^ cells[i]) * 16777619;
        }
        return hash == 0 ? 1u : hash;
    }

    /// <summary>
    /// One character per 5-bit value, 0-9 then a-v: the form FrameHashing.ParseHash reads.
    /// </summary>
    public static string EncodeBase32(byte[] values)
    {
        var chars = new char[values.Length];
        for (int i = 0; i < values.Length; i++)
            chars[i] = Alphabet[values[i] & 31];
        return new string(chars);
    }
}
