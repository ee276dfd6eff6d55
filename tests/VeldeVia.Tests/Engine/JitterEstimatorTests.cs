using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class JitterEstimatorTests
{
    [Fact]
    public void EvenArrivalsGiveNoJitterAndALateFrameRaisesIt()
    {
        var estimator = new JitterEstimator();
        // 30 fps: 3000 RTP ticks (33.3 ms) apart, arriving 33 or 34 ms apart, two packets a frame.
        for (uint frame = 0; frame < 30; frame++)
        {
            estimator.AddSample(frame * 3000, frame * 100 / 3);
            estimator.AddSample(frame * 3000, frame * 100 / 3 + 1);
        }
        Assert.True(estimator.EstimateMs() < 1);

        estimator.AddSample(30 * 3000, 1000 + 160);
        Assert.True(estimator.EstimateMs() > 5);

        estimator.Reset();
        Assert.Equal(0, estimator.EstimateMs());
    }
}
