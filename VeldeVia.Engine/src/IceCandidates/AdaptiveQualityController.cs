/*
 * Plans and applies reference-frame recovery for an encoder that keeps two golden slots, and
 * compares parsed frame hashes. For each frame, BuildRequest runs first: it picks a recovery kind
 * from the slot state, the requested generation and the time since the last refresh, and returns
 * encoder flags. Resolve then applies that stored plan after encoding, assigning generations and
 * updating the slots. A generation lives in the slot given by its low bit, and its low five bits
 * are the key index carried in decisions. FrameHashing turns 64-character base-32 text into one
 * byte per digit and counts positions that differ by at least a tolerance.
 */
namespace IceCandidates;

/// <summary>
/// Plans encoder reference-frame recovery across two golden slots and tracks which frame
/// generation each slot holds.
/// </summary>
internal sealed class RecoveryController
{
    public const long RefreshGap = 1000L;
    public const long ResyncTimeoutMs = 15000L;
    public const int MaxKeyIndex = 31;
    public const int HoleThresholdPercent = 70;
    public const long MaxBudgetBytes = 20000L;

    /// <summary>
    /// Next generation to hand out; kept within 30 bits so it never goes negative.
    /// </summary>
    private int _nextGeneration;
    private long _lastRefreshMs;
    private bool _armed;
    private RecoveryKind _pendingKind;
    private bool _active;
    /// <summary>
    /// Generation of the latest encoded reference, or -1 when there is none and the next request
    /// must resync.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// Generation held by each slot, indexed by generation parity; -1 marks an empty slot.
    /// </summary>
    private readonly int[] _slots = { -1, -1 };
    private int _restoreGeneration = -1;
    private int _refreshSlot = -1;

    public static bool IsBelowHoleThreshold(int count, int total)
    {
        // True only when count is at least 70 percent of a positive total: for 7 of 10, 700 < 700
        // is false, so it returns true, while 6 of 10 returns false. The long arithmetic keeps
        // large counts from overflowing.
        return total > 0 && !(count * 100L < total * (long)HoleThresholdPercent);
    }

    public static bool SlotMatches(uint[] slots, int index, uint value)
    {
        // A null table accepts any value; otherwise a zero value never matches.
        if (slots == null) return true;
        if (index < 0 || index >= slots.Length) return false;
        return value != 0u && slots[index] == value;
    }

    public int CurrentIndex => _current;

    public int GetSlot(int index)
    {
        // Masking maps any index, negatives included, to slot 0 or 1.
        return _slots[index & 1];
    }

    public int ResolveSlot(int keyIdx)
    {
        if (keyIdx < 0 || keyIdx > MaxKeyIndex) return -1;
        int generation = _slots[keyIdx & 1];
        // The slot must be filled and its generation's low five bits must equal the key index;
        // generation 37 sits in slot 1 and resolves only for key index 5.
        if (generation < 0 || (generation & MaxKeyIndex) != keyIdx) return -1;
        return generation;
    }

    /// <summary>Returns the encoder flags for the next frame and remembers which recovery it plans.</summary>
    public long BuildRequest(long nowMs, bool enabled, bool suppressed, int requestedGeneration)
    {
        _active = enabled;
        // Cleared on every call so Resolve never reuses a slot or generation planned for an
        // earlier frame.
        _restoreGeneration = -1;
        _refreshSlot = -1;
        if (!enabled)
        {
            Reset();
            _pendingKind = RecoveryKind.Idle;
            // Disabling drops all slot state; the flag is still returned while armed, until
            // Resolve is called with disarm.
            return _armed ? 0x200000L : 0L;
        }
        if (suppressed)
        {
            _pendingKind = RecoveryKind.Idle;
            return 0L;
        }
        _armed = true;
        if (_current < 0)
        {
            _pendingKind = RecoveryKind.Resync;
            return 0xF00000L;
        }
        // Restore only while the requested generation still occupies its parity slot; otherwise a
        // newer generation of the same parity has replaced it.
        if (requestedGeneration >= 0 && _slots[requestedGeneration & 1] == requestedGeneration)
        {
            _pendingKind = RecoveryKind.GoldenRestore;
            _restoreGeneration = requestedGeneration;
            return 0xD10000L | SlotFlag(1 - (requestedGeneration & 1));
        }
        if (nowMs - _lastRefreshMs >= RefreshGap)
        {
            // Refreshes the slot opposite the current generation's parity, so the current
            // reference is kept.
            int slot = 1 - (_current & 1);
            _pendingKind = RecoveryKind.GoldenRefresh;
            _refreshSlot = slot;
            return 0x100000L | SlotFlag(slot) | (slot == 0 ? 0x880000L : 0x1400000L);
        }
        _pendingKind = RecoveryKind.Resync;
        return 0xD00000L | SlotFlag(1 - (_current & 1));
    }

    /// <summary>Applies the planned recovery once the frame has been encoded.</summary>
    public RecoveryDecision Resolve(long nowMs, bool enabled, bool keyFrame, bool disarm)
    {
        // Disarm applies even when the rest of the call returns idle.
        if (disarm) _armed = false;
        if (!enabled) return new RecoveryDecision(-1, false, false, RecoveryKind.Idle, -1);
        // Also idle when the latest BuildRequest ran disabled, as recorded in _active.
        if (!_active) return new RecoveryDecision(-1, false, false, RecoveryKind.Idle, -1);
        int generation;
        if (keyFrame)
        {
            // Uses the counter's own parity, so a key frame never skips a generation, and empties
            // the other slot because older references are dropped after it.
            generation = NextGeneration(_nextGeneration & 1);
            _slots[generation & 1] = generation;
            _slots[1 - (generation & 1)] = -1;
            _lastRefreshMs = nowMs;
            return new RecoveryDecision(generation & MaxKeyIndex, false, false, RecoveryKind.Idle, generation);
        }
        switch (_pendingKind)
        {
            case RecoveryKind.GoldenRefresh:
                // With the counter at 4 and slot 1 to refresh, NextGeneration gives 5 and moves
                // the counter to 6.
                generation = NextGeneration(_refreshSlot);
                _slots[generation & 1] = generation;
                _lastRefreshMs = nowMs;
                return new RecoveryDecision(generation & MaxKeyIndex, false, true, RecoveryKind.GoldenRefresh, generation);
            case RecoveryKind.GoldenRestore:
                generation = _restoreGeneration;
                _current = generation;
                // The restored generation becomes current and the other slot is emptied.
                _slots[1 - (generation & 1)] = -1;
                return new RecoveryDecision(generation & MaxKeyIndex, true, false, RecoveryKind.GoldenRestore, generation);
            case RecoveryKind.Resync:
                if (_current >= 0)
                    return new RecoveryDecision(_current & MaxKeyIndex, false, false, RecoveryKind.Resync, _current);
                break;
            case RecoveryKind.Idle:
                Reset();
                return new RecoveryDecision(-1, false, false, RecoveryKind.Idle, -1);
        }
        // Reached when a resync was planned but no current generation exists.
        return new RecoveryDecision(-1, false, false, RecoveryKind.Resync, -1);
    }

    private int NextGeneration(int parity)
    {
        int generation = _nextGeneration;
        // Bumps by one when the parity is wrong, then advances past the result, masking to 30
        // bits.
        if ((generation & 1) != parity) generation = (generation + 1) & 0x3FFFFFFF;
        _nextGeneration = (generation + 1) & 0x3FFFFFFF;
        _current = generation;
        return generation;
    }

    private void Reset()
    {
        _current = -1;
        _slots[0] = _slots[1] = -1;
    }

    private static long SlotFlag(int slot)
    {
        return slot != 0 ? 0x200000L : 0x20000L;
    }

    public readonly record struct RecoveryDecision(int KeyIdx, bool GoldenOnly, bool GoldenRefresh, RecoveryKind Kind, int Generation);

    public enum RecoveryKind
    {
        Idle = 0,
        Resync = 1,
        GoldenRefresh = 2,
        GoldenRestore = 3,
    }
}

/// <summary>Parsing and comparison of 64-character frame hashes.</summary>
internal static class FrameHashing
{
    public const int MaxDistance = 3;
    public const int ByteTolerance = 3;
    public const long StaleAfterMs = 3000L;

    public static byte[]? ParseHash(string text)
    {
        int length = 64;
        if (text.Length != length) return null;
        byte[] hash = new byte[length];
        for (int i = 0; i < length; i++)
        {
            char ch = text[i];
            // Digits give 0 to 9 and lowercase a to v give 10 to 31; uppercase or any other
            // character rejects the whole string.
            int value = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'v' ? ch - 'a' + 10 : -1;
            if (value < 0) return null;
            hash[i] = (byte)value;
        }
        return hash;
    }

    public static int CountDifferentBytes(byte[] first, byte[] second)
    {
        // Different lengths count as differing in every position of the longer array.
        if (first.Length != second.Length) return Math.Max(first.Length, second.Length);
        int count = 0;
        for (int i = 0; i < first.Length; i++)
        {
            // Values within 2 of each other count as equal: 10 and 12 are not counted, 10 and 13
            // are.
            if (Math.Abs(first[i] - second[i]) >= ByteTolerance) count++;
        }
        return count;
    }

    public static bool IsWithinDistance(int distance)
    {
        return distance <= MaxDistance;
    }
}
