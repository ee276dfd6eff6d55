// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegInit: keeps the library path it is given.
namespace SIPSorceryMedia.FFmpeg;

public static class FFmpegInit
{
    public static string? LibPath { get; private set; }

    public static void Initialise(object? options, string libPath) => LibPath = libPath;
}
