using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class YuvConverterTests
{
    [Fact]
    public void WhiteAndRedBlocksConvertToTheirBt601Values()
    {
        // 4x2 BGRA: the left 2x2 block white, the right 2x2 block red.
        byte[] white = { 255, 255, 255, 255 }, red = { 0, 0, 255, 255 };
        var bgra = new[] { white, white, red, red, white, white, red, red }.SelectMany(p => p).ToArray();

        byte[] i420 = YuvConverter.BgraToI420(bgra, 4, 2);

        Assert.Equal(YuvConverter.I420ByteLength(4, 2), i420.Length);
        Assert.Equal(new byte[] { 255, 255, 77, 77, 255, 255, 77, 77 }, i420[..8]);
        Assert.Equal(new byte[] { 128, 85 }, i420[8..10]);
        Assert.Equal(new byte[] { 128, 255 }, i420[10..12]);
    }
}
