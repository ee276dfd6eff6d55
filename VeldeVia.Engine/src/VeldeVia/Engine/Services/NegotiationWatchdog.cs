namespace VeldeVia.Engine.Services;

/// <summary>
/// Host side: after this machine's network changed, a notice to its viewers falls due once the
/// host's own re-join has had <see cref="SettleMs"/> to settle. Each noted change is handed out
/// once.
/// </summary>
internal sealed class NegotiationWatchdog
{
    public const int SettleMs = 2000;

    private long notedAt;

    public void NoteNetworkChange(long now) => Interlocked.Exchange(ref notedAt, now == 0 ? 1 : now);

    /// <summary>True while a noted change waits for its notice.</summary>
    public bool ShouldProbe() => Interlocked.Read(ref notedAt) != 0;

    /// <summary>
    /// -1 when no notice is pending, the milliseconds left when one is not due yet, and 0 when it
    /// is due (it is then handed out and no longer pending).
    /// </summary>
    public int MillisecondsUntilDue(long now)
    {
        long noted = Interlocked.Read(ref notedAt);
        if (noted == 0)
            return -1;
        long left = noted + SettleMs - now;
        if (left > 0)
            return (int)left;
        return Interlocked.CompareExchange(ref notedAt, 0, noted) == noted ? 0 : MillisecondsUntilDue(now);
    }

    public void Reset() => Interlocked.Exchange(ref notedAt, 0);
}
