namespace VeldeVia.Engine.Services;

/// <summary>
/// Viewer side: interarrival jitter of the video stream as RFC 3550 defines it, from the RTP
/// timestamps (90 kHz) and the arrival times in milliseconds, smoothed by 1/16. The caller
/// serialises access.
/// </summary>
internal sealed class JitterEstimator
{
    private const double RtpTicksPerMs = 90.0;

    private bool hasPrevious;
    private uint previousTimestamp;
    private long previousArrivalMs;
    private double jitterMs;

    public void AddSample(uint rtpTimestamp, long arrivalMs)
    {
        if (hasPrevious && rtpTimestamp != previousTimestamp)
        {
            double sentGapMs = unchecked((int)(rtpTimestamp - previousTimestamp)) / RtpTicksPerMs;
            double difference = (arrivalMs - previousArrivalMs) - sentGapMs;
            jitterMs += (Math.Abs(difference) - jitterMs) / 16;
        }
        // Packets of one frame share a timestamp: only the first of them is a sample.
        if (!hasPrevious || rtpTimestamp != previousTimestamp)
        {
            previousTimestamp = rtpTimestamp;
            previousArrivalMs = arrivalMs;
            hasPrevious = true;
        }
    }

    public double EstimateMs() => jitterMs;

    /// <summary>Starts over for a new peer.</summary>
    public void Reset()
    {
        hasPrevious = false;
        jitterMs = 0;
    }
}
