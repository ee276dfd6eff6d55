using VeldeVia.Engine.Models;

namespace AgentPipeClient;

/// <summary>
/// The motion downscale: when full-size frames can't be encoded and sent within the motion floor
/// (25 fps, 40 ms a frame) the picture is scaled down, and the verdict is asked again later.
/// </summary>
internal static class StreamingPolicy
{
    public const double MotionFrameMs = 40d;
    public const long AffordHoldMs = 2000;
    public const int MaxReaskDoublings = 4;

    /// <summary>The side scale of a downscaled picture: half for autonomous remote (speed), three quarters for support assist.</summary>
    public static double GetScaleFactor(bool downscaled, ShareMode mode)
        => !downscaled ? 1d : mode == ShareMode.AutonomousRemote ? 0.5 : 0.75;

    public static (int Width, int Height) ComputeOutputSize(bool downscaled, ShareMode mode, int width, int height)
    {
        double scale = GetScaleFactor(downscaled, mode);
        return ((int)(width * scale) & ~1, (int)(height * scale) & ~1);
    }

    /// <summary>The frame time at full size predicted from one measured at the given side scale.</summary>
    public static double ComputeScaledRate(double scaledFrameMs, double scale)
        => scale > 0 ? scaledFrameMs / (scale * scale) : scaledFrameMs;

    /// <summary>Full size is predicted once it has been affordable for a while, longer after each confirmed verdict.</summary>
    public static bool IsStartupPhase(bool enabled, int confirmations, long affordForMs)
        => enabled && affordForMs >= 0 && affordForMs >= AffordHoldMs * (1 + Math.Max(0, confirmations));

    /// <summary>The verdict is asked again after the interval, doubled with each confirmation and capped.</summary>
    public static bool IsWithinClampedWindow(long sinceVerdictMs, int confirmations, long intervalMs)
        => sinceVerdictMs >= Math.Min(intervalMs << Math.Clamp(confirmations, 0, MaxReaskDoublings), TuningDefaults.MotionReaskCapMs);

    /// <summary>Encode times are kept as the warm-up peak only while a verdict is asked again.</summary>
    public static bool IsHighBitrate(bool reaskPending, double encodeMs) => reaskPending && encodeMs > 0d;

    /// <summary>True when a full-size frame misses the motion floor, so a downscale is justified.</summary>
    public static bool IsAcceptableRate(double fullFrameMs) => fullFrameMs > MotionFrameMs;

    public static bool IsAtLeast(long elapsedMs, long neededMs) => elapsedMs >= neededMs;

    /// <summary>A pending verdict is reported once the report may go out and the measure has settled either way.</summary>
    public static bool ShouldAdjust(bool reaskPending, bool reportOk, bool verdictUnder, bool under)
        => reaskPending && reportOk && (verdictUnder || !under);

    /// <summary>True when the downscaled picture meets the motion floor.</summary>
    public static bool IsSufficientArea(double fullFrameMs, double scale) => fullFrameMs * scale * scale <= MotionFrameMs;

    /// <summary>The frame rate a frame time allows.</summary>
    public static double ToIntervalMs(double frameMs) => frameMs > 0 ? 1000d / frameMs : 0d;

    /// <summary>0 full size, 1 downscaled, 2 downscaled aggressively; a forced full size wins.</summary>
    public static int GetEncoderLevel(bool motion, bool freezeScale, bool aggressive, bool forceFull)
        => forceFull || !motion || !freezeScale ? 0 : aggressive ? 2 : 1;
}
