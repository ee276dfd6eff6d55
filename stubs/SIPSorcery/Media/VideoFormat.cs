// Stand-in for SIPSorceryMedia.Abstractions: the video format, codec, pixel format and sample
// types that the engine uses.
namespace SIPSorceryMedia.Abstractions;

/// <summary>VP8 is 8: the engine casts 8 to it.</summary>
public enum VideoCodecsEnum
{
    VP8 = 8
}

public enum VideoPixelFormatsEnum
{
    Bgr,
    Bgra,
    I420
}

public sealed class VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatId, int clockRate, string? parameters = null)
    {
        Codec = codec;
        FormatID = formatId;
        ClockRate = clockRate;
    }

    public VideoCodecsEnum Codec { get; }

    public int FormatID { get; }

    public int ClockRate { get; }
}

public struct VideoSample
{
    public uint Width;
    public uint Height;
    public byte[] Sample;
}
