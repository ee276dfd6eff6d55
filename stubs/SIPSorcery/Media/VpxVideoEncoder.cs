// Stand-in for SIPSorceryMedia.Encoders' VP8 encoder. No codec is rebuilt: a "frame" is the
// picture itself, packed as [frame tag][width][height][pixel format][pixels]. The frame tag keeps
// VP8's meaning of its lowest bit (0 on a keyframe), which the engine reads.
using System.Buffers.Binary;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public sealed class VpxVideoEncoder : IDisposable
{
    private const int HeaderLength = 10;

    private bool _keyFrameDue = true;

    public void ForceKeyFrame() => _keyFrameDue = true;

    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        int length = PixelBytes(width, height, pixelFormat);
        if (width <= 0 || height <= 0 || sample.Length < length)
            throw new ArgumentException($"{pixelFormat} sample of {sample.Length} bytes is too short for {width}x{height}");

        var frame = new byte[HeaderLength + length];
        frame[0] = (byte)(_keyFrameDue ? 0 : 1);
        _keyFrameDue = false;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), width);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(5), height);
        frame[9] = (byte)pixelFormat;
        Buffer.BlockCopy(sample, 0, frame, HeaderLength, length);
        return frame;
    }

    /// <summary>Gives the packed picture back in the asked pixel format (Bgr or Bgra, or I420 as it went in).</summary>
    public IEnumerable<VideoSample> DecodeVideo(byte[] frame, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        if (frame.Length < HeaderLength)
            return Array.Empty<VideoSample>();
        int width = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(1));
        int height = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(5));
        var source = (VideoPixelFormatsEnum)frame[9];
        if (width <= 0 || height <= 0 || frame.Length < HeaderLength + PixelBytes(width, height, source))
            return Array.Empty<VideoSample>();

        byte[] pixels;
        if (source == pixelFormat)
        {
            pixels = frame.AsSpan(HeaderLength).ToArray();
        }
        else if (pixelFormat == VideoPixelFormatsEnum.I420)
        {
            throw new NotSupportedException($"{source} frames are not converted to I420");
        }
        else
        {
            int step = pixelFormat == VideoPixelFormatsEnum.Bgra ? 4 : 3;
            pixels = new byte[width * height * step];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * step;
                    (pixels[o], pixels[o + 1], pixels[o + 2]) = ReadBgr(frame, source, width, height, x, y);
                    if (step == 4)
                        pixels[o + 3] = 255;
                }
            }
        }
        return new[] { new VideoSample { Width = (uint)width, Height = (uint)height, Sample = pixels } };
    }

    public void Dispose()
    {
    }

    private static int PixelBytes(int width, int height, VideoPixelFormatsEnum format) => format switch
    {
        VideoPixelFormatsEnum.Bgr => width * height * 3,
        VideoPixelFormatsEnum.Bgra => width * height * 4,
        _ => width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2),
    };

    private static (byte B, byte G, byte R) ReadBgr(byte[] frame, VideoPixelFormatsEnum format, int width, int height, int x, int y)
    {
        if (format != VideoPixelFormatsEnum.I420)
        {
            int o = HeaderLength + (y * width + x) * (format == VideoPixelFormatsEnum.Bgra ? 4 : 3);
            return (frame[o], frame[o + 1], frame[o + 2]);
        }

        // BT.601 limited range, the usual meaning of I420 video.
        int chromaWidth = (width + 1) / 2;
        int chromaIndex = (y / 2) * chromaWidth + x / 2;
        int uStart = HeaderLength + width * height;
        int c = frame[HeaderLength + y * width + x] - 16;
        int d = frame[uStart + chromaIndex] - 128;
        int e = frame[uStart + chromaWidth * ((height + 1) / 2) + chromaIndex] - 128;
        return (Clamp((298 * c + 516 * d + 128) >> 8), Clamp((298 * c - 100 * d - 208 * e + 128) >> 8), Clamp((298 * c + 409 * e + 128) >> 8));
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
