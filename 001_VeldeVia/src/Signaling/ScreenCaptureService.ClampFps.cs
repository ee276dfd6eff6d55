namespace Signaling;

/// <summary>
/// The frame-rate range capture supports. The rest of the class stands in its own file.
/// </summary>
partial class ScreenCaptureService
{
    public const int MinFps = 8;
    public const int MaxFps = 60;

    /// <summary>
    /// Clamps a requested capture rate into <see cref="MinFps"/>..<see cref="MaxFps"/>.
    /// </summary>
    public static int ClampFps(int fps) => Math.Clamp(fps, MinFps, MaxFps);
}
