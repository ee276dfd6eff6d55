using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class FrameFingerprintTests
{
    private static byte[] Bgra(int width, int height, byte shade)
    {
        var pixels = new byte[width * height * 4];
        Array.Fill(pixels, shade);
        return pixels;
    }

    [Fact]
    public void ChangedFrameGetsAnotherHashAndUnchangedTheSame()
    {
        var first = Bgra(64, 64, 40);
        var same = Bgra(64, 64, 40);
        var changed = Bgra(64, 64, 40);
        // Brighten the top-left eighth of the picture.
        for (int y = 0; y < 8; y++)
            Array.Fill(changed, (byte)240, y * 64 * 4, 8 * 4);

        uint a = FrameFingerprint.ComputeFingerprint(first, 64, 64, 4, 2, 1, 0, out var cells);
        uint b = FrameFingerprint.ComputeFingerprint(same, 64, 64, 4, 2, 1, 0, out _);
        uint c = FrameFingerprint.ComputeFingerprint(changed, 64, 64, 4, 2, 1, 0, out _);

        Assert.NotEqual(0u, a);
        Assert.Equal(a, b);
        Assert.NotEqual(a, c);
        Assert.Equal(64, FrameFingerprint.EncodeBase32(cells!).Length);
    }
}
