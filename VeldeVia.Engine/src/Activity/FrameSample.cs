namespace Activity;

/// <summary>
/// One interval of arrival statistics: packets reported and lost, the span over
/// which they arrived, and their average size.
/// </summary>
internal readonly record struct FrameSample(int PacketsReported, int PacketsLost, long ArrivalSpanMicros, int AverageBytesPerPacket);
