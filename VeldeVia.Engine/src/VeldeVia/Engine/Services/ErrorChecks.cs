using FFmpeg.AutoGen;

namespace VeldeVia.Engine.Services;

internal static class ErrorChecks
{
    /// <summary>
    /// Throws when an FFmpeg call returned a negative error code, naming the call and FFmpeg's own
    /// error text.
    /// </summary>
    public static unsafe void ThrowIfFailed(int result, string operation)
    {
        if (result >= 0)
            return;
        const int size = 256;
        byte* buffer = stackalloc byte[size];
        string text = ffmpeg.av_strerror(result, buffer, size) == 0
            ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? ""
            : $"error {result}";
        throw new InvalidOperationException($"{operation} failed: {text} ({result})");
    }
}
