using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class YuvConverterTests
{
    [Fact]
    public void OddSizedPictureRoundsItsChromaPlanesUp()
    {
        // 5x3: 15 luma bytes, then two 3x2 chroma planes.
        Assert.Equal(15 + 2 * 6, YuvConverter.I420ByteLength(5, 3));
    }
}
