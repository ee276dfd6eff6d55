using VeldeVia.Client.Viewer;

namespace VeldeVia.Tests.Client;

public class ViewerBorderStyleTests
{
    [Fact]
    public void TheOutlineIsClampedToOneToThreePixelsBeforeTheDpiScale()
    {
        Assert.Equal(2, ViewerBorderStyle.ToDips(3, 1.5));
        Assert.Equal(3, ViewerBorderStyle.ToDips(10, 1.0));
        Assert.Equal(1, ViewerBorderStyle.ToDips(0, 0));
    }

    [Fact]
    public void FullscreenHidesTheOutlineWithoutTurningItOff()
    {
        Assert.True(ViewerBorderStyle.IsShown(true, false));
        Assert.False(ViewerBorderStyle.IsShown(true, true));
        Assert.False(ViewerBorderStyle.IsShown(false, false));
    }
}
