using Streaming.Host;

namespace VeldeVia.Tests.Engine;

public class EncoderSessionTests
{
    [Fact]
    public void LaneLayersAlternateAndAKeyframeRestartsAtTheBase()
    {
        var session = new EncoderSession(1);

        Assert.Null(session.NextLayer(false, false, 1));
        Assert.Equal(0, session.NextLayer(false, false, 2)!.Value.Layer);
        Assert.Equal(1, session.NextLayer(false, false, 2)!.Value.Layer);
        Assert.Equal(0, session.NextLayer(false, false, 2)!.Value.Layer);
        Assert.Equal(0, session.NextLayer(true, false, 2)!.Value.Layer);
        Assert.Equal(1, session.NextLayer(false, false, 2)!.Value.Layer);
    }
}
