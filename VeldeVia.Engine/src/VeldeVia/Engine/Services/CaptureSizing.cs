using Diagnostics;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Sizing rules for repairing lost video packets on the viewer: whether to ask for a resend or a
/// keyframe, how long a gap is held for the resend, and how the NACK grace moves over time.
/// </summary>
internal static class CaptureSizing
{
    private const int DefaultHoldMs = 250;
    private const int LargeDefaultHoldMs = 600;
    private const int MarginMs = 20;
    private const int MinWindowMs = 120;
    private const int MaxWindowMs = 1000;
    private const int MaxNackPackets = 64;
    private const int MaxRetries = 2;
    private const double MaxRepairRttMs = 1000;
    private const int DefaultBandPackets = 64;
    private const int MinTrendSample = 20;
    private const int WindowsToAgree = 2;

    public static int GetDefaultSize() => DefaultHoldMs;

    public static int GetLargeDefaultSize() => LargeDefaultHoldMs;

    /// <summary>The hold ceiling for a gap: the default, or a round trip and two deviations when that is longer.</summary>
    public static int ComputeSizeWithDefault(double roundTripMs, double deviationMs)
        => Math.Max(DefaultHoldMs, RepairTime(roundTripMs, deviationMs));

    /// <summary>The hold ceiling for a gap in an awaited keyframe: twice the repair time, at least the large default.</summary>
    public static int ComputeSizeWithLargeDefault(double roundTripMs, double deviationMs)
        => Math.Max(LargeDefaultHoldMs, 2 * RepairTime(roundTripMs, deviationMs));

    /// <summary>
    /// How long the current gap is held for its resend: the repair time plus a margin, within the
    /// ceiling. 0 when no gap is held (<paramref name="heldForMs"/> negative).
    /// </summary>
    public static int ComputeCappedSize(long heldForMs, double roundTripMs, double deviationMs)
        => heldForMs < 0 ? 0 : Math.Min(ComputeSizeWithDefault(roundTripMs, deviationMs), RepairTime(roundTripMs, deviationMs) + MarginMs);

    public static int ComputeCappedLargeSize(long heldForMs, double roundTripMs, double deviationMs)
        => heldForMs < 0 ? 0 : Math.Min(ComputeSizeWithLargeDefault(roundTripMs, deviationMs), 2 * RepairTime(roundTripMs, deviationMs) + MarginMs);

    /// <summary>The reorder window while a resend is awaited, kept within 120..1000 ms.</summary>
    public static int ClampDimension(int windowMs) => Math.Clamp(windowMs, MinWindowMs, MaxWindowMs);

    /// <summary>
    /// Value0 asks for a resend; Value1 asks for a keyframe instead, when the run is too long, was
    /// already asked for twice, or the round trip is too long for a resend to help; Value2 asks for
    /// nothing, when the run is older than the keyframe already asked for.
    /// </summary>
    public static ChannelRole ChooseCaptureMode(int count, int priorBursts, double roundTripMs, bool newerThanReference)
    {
        if (!newerThanReference)
            return ChannelRole.Value2;
        if (count > MaxNackPackets || priorBursts >= MaxRetries || roundTripMs > MaxRepairRttMs)
            return ChannelRole.Value1;
        return ChannelRole.Value0;
    }

    /// <summary>
    /// A control-channel backlog this large would hold a repair past its 150 ms window (about
    /// 64 KB at 3.5 Mbps).
    /// </summary>
    public static bool IsLargeFrame(long queuedBytes) => queuedBytes >= 64 * 1024;

    /// <summary>The most packets the host resends for one request.</summary>
    public static int GetBandCount(int maxRepairPackets) => maxRepairPackets > 0 ? maxRepairPackets : DefaultBandPackets;

    /// <summary>
    /// The NACK grace a window of outcomes asks for: a quarter longer when more than a quarter of
    /// the requested packets arrived anyway (the request went out too early), a tenth shorter
    /// (never below the floor) when almost none did, else unchanged. Fewer than 20 requests are no
    /// evidence.
    /// </summary>
    public static int ComputeTrendSize(int holdCeilingMs, int floorMs, long requested, long alreadyArrived)
    {
        int current = Math.Max(holdCeilingMs, floorMs);
        if (requested < MinTrendSample)
            return current;
        double redundant = (double)alreadyArrived / requested;
        if (redundant > 0.25)
            return Math.Min(MaxWindowMs, current + Math.Max(10, current / 4));
        if (redundant < 0.05)
            return Math.Max(floorMs, current - Math.Max(10, current / 10));
        return current;
    }

    /// <summary>
    /// Moves to <paramref name="targetMs"/> only once two windows in a row ask to move the same
    /// way; <paramref name="streak"/> carries the count (positive up, negative down).
    /// </summary>
    public static int ApplyHysteresis(int currentMs, int targetMs, ref int streak)
    {
        int direction = Math.Sign(targetMs - currentMs);
        if (direction == 0)
        {
            streak = 0;
            return currentMs;
        }
        streak = Math.Sign(streak) == direction ? streak + direction : direction;
        if (Math.Abs(streak) < WindowsToAgree)
            return currentMs;
        streak = 0;
        return targetMs;
    }

    private static int RepairTime(double roundTripMs, double deviationMs)
        => (int)Math.Ceiling(Math.Max(0, roundTripMs) + 2 * Math.Max(0, deviationMs));
}
