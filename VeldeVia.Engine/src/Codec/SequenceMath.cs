using System.Threading;

namespace Codec;

/// <summary>
/// 16-bit sequence window arithmetic.
/// </summary>
internal static class SequenceMath
{
    public const int BufferSlots = 64;
    public const int PacketWindow = 48;
    public const int AckWindow = 60;
    public const long MaxAgeMs = 3000L;

    public static bool AllOf(bool first, bool second, bool third)
    {
        return first & second & third;
    }

    /// <summary>
    /// True when <paramref name="seq"/> is a legal 16-bit value ahead of
    /// <paramref name="baseSeq"/> by at most <paramref name="window"/>.
    /// </summary>
    public static bool IsInWindow(int seq, ushort baseSeq, int window)
    {
        // Values outside the 16-bit range are rejected before comparing.
        if (seq < 0 || seq > 65535) return false;
        // Plain comparison, not wraparound: a base of 65530 never admits 3, and seq equal to base
        // is outside.
        if (baseSeq >= seq) return false;
        // The window is inclusive, e.g. base 10 with window 48 admits 11 through 58.
        return seq - baseSeq <= window;
    }

    /// <summary>
    /// True when <paramref name="expected"/> holds, <paramref name="elapsedMs"/> lies in
    /// [0, <see cref="MaxAgeMs"/>] and <paramref name="seq"/> is behind
    /// <paramref name="lastSeq"/> by signed 16-bit distance.
    /// </summary>
    public static bool IsOlderSequence(ushort seq, int lastSeq, bool expected, long elapsedMs)
    {
        return expected
            && elapsedMs >= 0 && elapsedMs <= MaxAgeMs
            && lastSeq >= 0
            && unchecked((short)(seq - (ushort)lastSeq)) < 0;
    }
}

/// <summary>
/// Connect / ack / idle timeout rules.
/// </summary>
internal static class TimeoutRules
{
    public const int ConnectTimeoutMs = 5000;
    public const int AckTimeoutMs = 3000;
    public const int MaxIdleMs = 1200000;

    public static bool IsWithinIdle(long idleMs)
    {
        return idleMs < MaxIdleMs;
    }

    public static bool Negate(bool value)
    {
        return !value;
    }
}

/// <summary>
/// Retransmit slot bookkeeping and wire-value mapping.
/// </summary>
internal static class RetransmitRules
{
    internal const int ProtocolVersion = 1;
    internal const long StaleWindowMs = 1000L;

    internal static int ToWire(int value)
    {
        // Wire values 0 and 1 are reserved; value 0 goes out as 2.
        return 2 + value;
    }

    internal static int FromWire(int wire)
    {
        // Wire values below 2 map to -1, meaning no value.
        if (wire < 2) return -1;
        return wire - 2;
    }

    internal static bool IsAcknowledged(int wire, bool active, int value)
    {
        // Wire 1 acknowledges only while inactive; a negative value is matched as 0.
        if (wire == 1) return !active;
        if (active) return ToWire(value < 0 ? 0 : value) == wire;
        return false;
    }

    /// <summary>
    /// Try to claim <paramref name="owner"/> for <paramref name="token"/>.
    /// </summary>
    internal static AdvanceResult Advance(ref int owner, ref int expected, int token, bool ignoreExpected, bool enabled, bool active)
    {
        if (!enabled) return AdvanceResult.Disabled;
        if (!active)
        {
            Volatile.Write(ref expected, 0);
            return AdvanceResult.Cleared;
        }
        // Only one token can hold the slot; the slot is free only when owner is 0, so token 0
        // cannot claim it distinctly.
        if (Interlocked.CompareExchange(ref owner, token, 0) != 0) return AdvanceResult.Occupied;
        if (!ignoreExpected && Volatile.Read(ref expected) != token)
        {
            // The claim is given back only if this token still holds it, so a different owner is
            // never cleared.
            Interlocked.CompareExchange(ref owner, 0, token);
            return AdvanceResult.Aborted;
        }
        return AdvanceResult.Accepted;
    }

    /// <summary>Store the expected token (or 0) and release the slot if <paramref name="token"/> holds it.</summary>
    internal static void ResetSlot(ref int owner, ref int expected, int token, bool keep)
    {
        Volatile.Write(ref expected, keep ? token : 0);
        Interlocked.CompareExchange(ref owner, 0, token);
    }

    internal static bool IsStale(int id, long sentMs, int currentId, long nowMs)
    {
        // Stale when superseded by a newer id, or at 1000 ms or more since sending.
        return id != currentId || !(nowMs - sentMs < StaleWindowMs);
    }

    internal enum AdvanceResult
    {
        Accepted,
        Disabled,
        Cleared,
        Occupied,
        Aborted,
    }
}
