using IceCandidates;

namespace Signaling;

/// <summary>
/// The frame-rate range capture supports. The rest of the class stands in its own file.
/// </summary>
partial class ScreenCaptureService
{
    /// <summary>
    /// Clamps a requested capture rate into the frame-rate tiers' range (8..60).
    /// </summary>
    public static int ClampFps(int fps) => Math.Clamp(fps, FrameRate.MinFps, FrameRate.FpsTiers[0]);
}
