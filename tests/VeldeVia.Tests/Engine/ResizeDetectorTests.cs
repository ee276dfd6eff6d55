using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class ResizeDetectorTests
{
    [Fact]
    public void OnlyADeltaFrameAtAnotherSizeIsHeld()
    {
        Assert.True(ResizeDetector.HasSizeChanged(false, 1920, 1080, 1280, 720));
        Assert.False(ResizeDetector.HasSizeChanged(true, 1920, 1080, 1280, 720));
        Assert.False(ResizeDetector.HasSizeChanged(false, 1920, 1080, 1920, 1080));
    }
}
