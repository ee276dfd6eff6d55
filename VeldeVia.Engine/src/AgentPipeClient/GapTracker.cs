namespace AgentPipeClient;

/// <summary>
/// Tracks the highest received sequence number (16-bit wrap-aware) and counts
/// packets missing between received ranges. Gaps larger than
/// <see cref="MaxTrackedGap"/> are treated as a jump and counted separately.
/// </summary>
internal sealed class GapTracker
{
    private const int MaxTrackedGap = 600;

    private int? _highestSequence;

    public long LostPackets { get; private set; }

    public long LostInLargeGaps { get; private set; }

    public int LargeGapCount { get; private set; }

    public long SmallGapLost { get; private set; }

    public int SmallGapCount { get; private set; }

    /// <summary>
    /// Registers <paramref name="count"/> consecutive packets starting at
    /// <paramref name="firstSequence"/>. Returns the number of missing packets
    /// before them when <paramref name="retransmitWindow"/> is positive and the
    /// gap is small enough to be re-requested; otherwise 0.
    /// </summary>
    public int ReceiveRange(ushort firstSequence, int count, int retransmitWindow = 0)
    {
        if (count <= 0)
            return 0;

        // This can exceed 65535; Advance compares only the low 16 bits.
        int lastSequence = firstSequence + count - 1;
        if (!_highestSequence.HasValue)
        {
            _highestSequence = lastSequence;
            return 0;
        }

        // Casting the 16-bit difference to short makes wraparound work: highest 65535 and first 2
        // give delta 3, meaning 2 missing.
        int delta = (short)(firstSequence - (ushort)_highestSequence.Value);
        // Zero or negative means a duplicate, reordered or overlapping range; it may still extend
        // the highest value but is never counted as loss.
        if (delta <= 0)
        {
            Advance(lastSequence);
            return 0;
        }

        int missing = delta - 1;
        Advance(lastSequence);
        if (missing <= 0)
            return 0;

        // More than 600 missing is treated as a jump such as a stream restart and kept out of
        // LostPackets.
        if (missing > MaxTrackedGap)
        {
            LostInLargeGaps += missing;
            LargeGapCount++;
            return 0;
        }

        if (retransmitWindow <= 0)
        {
            LostPackets += missing;
            SmallGapLost += missing;
            SmallGapCount++;
            return 0;
        }

        // Gaps returned for re-request count as lost but are not added to the small-gap
        // statistics.
        LostPackets += missing;
        return missing;
    }

    private void Advance(int sequence)
    {
        if (!_highestSequence.HasValue)
        {
            _highestSequence = sequence;
            return;
        }
        if ((short)((ushort)sequence - (ushort)_highestSequence.Value) > 0)
            _highestSequence = sequence;
    }

    public void Reset()
    {
        _highestSequence = null;
        LostPackets = 0L;
        LostInLargeGaps = 0L;
        LargeGapCount = 0;
        SmallGapLost = 0L;
        SmallGapCount = 0;
    }
}
