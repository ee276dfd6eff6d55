using Activity;

namespace VeldeVia.Engine.Services;

/// <summary>Viewer side: what the data-channel watchdog does about channels that are not open.</summary>
internal static class RecoveryPolicy
{
    /// <summary>How long channels may stay closed after connecting while the SCTP association is not up.</summary>
    public const int BaseGraceMs = 10000;

    /// <summary>
    /// The wait for the channels is over after <see cref="BaseGraceMs"/>, or after
    /// <paramref name="graceMs"/> when the association is up and the channels may still open.
    /// </summary>
    public static bool IsGraceOver(long elapsedMs, bool associationUp, int graceMs) =>
        elapsedMs >= (associationUp ? Math.Max(graceMs, BaseGraceMs) : BaseGraceMs);

    /// <summary>Stop waiting once both channels are open, or once the association has closed and they never can.</summary>
    public static bool ShouldStopWaiting(bool inputOpen, bool controlOpen, bool associationClosed, long elapsedMs) =>
        (inputOpen && controlOpen) || associationClosed;

    /// <summary>
    /// Value0: nothing to judge (a replaced or unconnected peer). Value1: both channels are open.
    /// Value2: rebuild the transport. Value3: give up, once this outage used its rebuilds
    /// (<paramref name="limitBeforeOpen"/>, or <paramref name="limitAfterOpen"/> when the channels
    /// have been open before) or the connection used <paramref name="limitTotal"/>.
    /// </summary>
    public static ProbeKind Decide(bool isCurrent, bool connected, bool inputOpen, bool controlOpen,
        int outageRebuilds, int limitBeforeOpen, bool everOpen, int totalRebuilds, int limitAfterOpen, int limitTotal)
    {
        if (!isCurrent || !connected)
            return ProbeKind.Value0;
        if (inputOpen && controlOpen)
            return ProbeKind.Value1;
        int limit = everOpen ? limitAfterOpen : limitBeforeOpen;
        return outageRebuilds >= limit || totalRebuilds >= limitTotal ? ProbeKind.Value3 : ProbeKind.Value2;
    }
}
