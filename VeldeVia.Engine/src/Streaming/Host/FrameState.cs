namespace Streaming.Host;

/// <summary>
/// What one encode of the shared stream produced and the rate-control figures it ran with, kept
/// on the stack while a frame is processed and described in the rate-control log line.
/// </summary>
internal struct FrameState
{
    /// <summary>The host service processing the frame.</summary>
    public object Host;
    public byte[]? FrameBytes;
    /// <summary>The encode was a rebuild keyframe.</summary>
    public bool IsDirty;
    /// <summary>The frame was sampled against the keyframe budget and found over it.</summary>
    public bool IsKeyFrame;
    /// <summary>Max intra rate, in percent.</summary>
    public int Bitrate;
    /// <summary>The frame size cap, in bytes.</summary>
    public int ByteCount;
    /// <summary>The multiplier on the cap that gives the intended size.</summary>
    public double Duration;
    /// <summary>The intended size in bytes (cap times multiplier).</summary>
    public double TimeStamp;
    /// <summary>Target rate, kbps.</summary>
    public int Stride;
    /// <summary>Encoder frame rate.</summary>
    public int Height;
    /// <summary>Keyframe budget, in bytes.</summary>
    public int Width;
    /// <summary>The quantizer the frame was coded with.</summary>
    public int State;
    /// <summary>Bits available in the rate-control buffer.</summary>
    public double Scale;
}
