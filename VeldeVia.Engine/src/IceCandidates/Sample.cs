namespace IceCandidates;

/// <summary>
/// One window of encoder output from <see cref="FrameStats"/>: frames and keyframes, total bytes,
/// the mean size of inter frames and of keyframes, the quantizer's mean, min and max over the
/// frames that reported one, and how many of those sat at the quantizer ceiling.
/// </summary>
internal readonly record struct Sample(
    int WindowMs,
    int Frames,
    int KeyFrames,
    long TotalBytes,
    int InterFrameBytes,
    int KeyFrameBytes,
    double QMean,
    int QMin,
    int QMax,
    int Measured,
    int AtCeiling);
