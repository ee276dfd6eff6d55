using System.Buffers.Binary;

namespace VeldeVia.Shared.Protocol;

/// <summary>
/// The payload of a <c>Frame</c> message: width and height (int32, little-endian), then the I420
/// picture - the Y plane (width x height), then the U and V planes (each half the width and half
/// the height, rounded up). A payload of any other length is refused.
/// </summary>
public static class PipeFrameCodec
{
    public const int HeaderSize = 8;

    /// <summary>The frame's size, when the payload holds exactly one I420 picture of that size.</summary>
    public static bool TryReadHeader(byte[] payload, out int width, out int height)
    {
        width = height = 0;
        if (payload.Length < HeaderSize)
        {
            return false;
        }

        var w = BinaryPrimitives.ReadInt32LittleEndian(payload);
        var h = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
        if (w <= 0 || h <= 0 || payload.Length - HeaderSize != LumaBytes(w, h) + 2 * ChromaBytes(w, h))
        {
            return false;
        }

        width = w;
        height = h;
        return true;
    }

    /// <summary>The frame's size and its Y, U and V planes, copied out of the payload.</summary>
    public static bool TryDecode(byte[] payload, out int width, out int height, out byte[] y, out byte[] u, out byte[] v)
    {
        y = u = v = Array.Empty<byte>();
        if (!TryReadHeader(payload, out width, out height))
        {
            return false;
        }

        var luma = (int)LumaBytes(width, height);
        var chroma = (int)ChromaBytes(width, height);
        y = payload.AsSpan(HeaderSize, luma).ToArray();
        u = payload.AsSpan(HeaderSize + luma, chroma).ToArray();
        v = payload.AsSpan(HeaderSize + luma + chroma, chroma).ToArray();
        return true;
    }

    private static long LumaBytes(int width, int height) => (long)width * height;

    private static long ChromaBytes(int width, int height) => ((width + 1L) / 2) * ((height + 1L) / 2);
}
