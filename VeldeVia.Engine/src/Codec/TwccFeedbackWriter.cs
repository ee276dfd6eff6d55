/*
 * Encodes packet arrival times as an RTCP transport-wide feedback packet in the layout
 * TwccFeedbackParser.Parse decodes. Build sorts and dedupes the arrivals, then treats every
 * sequence number from the oldest to the newest as one status. It quantises each arrival into a
 * delta from the previous encoded arrival, choosing the one-byte or two-byte form, or marking the
 * packet lost when neither fits. EncodeChunks packs the status symbols into run-length or two-bit
 * vector chunks. The packet is sized from the chunk and delta counts, padded to 32 bits, and
 * filled in header, chunk, delta order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Codec;

/// <summary>The arrival time of one received packet, keyed by its transport-wide sequence number.</summary>
internal readonly record struct TwccArrival(ushort SequenceNumber, long ArrivalMicros);

/// <summary>Builds an RTCP transport-wide feedback packet (PT 205, FMT 15) from observed arrivals.</summary>
internal static class TwccFeedbackWriter
{
    public const int DeltaUnitMicros = 250;
    private const int ReferenceTimeUnitMicros = 64000;
    private const byte RtpFeedbackPayloadType = 205;
    private const byte TransportFeedbackFmt = 15;
    private const int NotReceived = 0;
    private const int SmallDelta = 1;
    private const int LargeDelta = 2;
    /// <summary>
    /// Largest value the 13-bit run-length field can hold.
    /// </summary>
    private const int MaxRunLength = 8191;
    private const int VectorSymbols = 7;

    /// <summary>Returns the encoded packet, or null when there are no arrivals to report.</summary>
    public static byte[]? Build(uint senderSsrc, uint mediaSsrc, byte feedbackCount, IReadOnlyList<TwccArrival> arrivals)
    {
        if (arrivals.Count == 0) return null;

        List<TwccArrival> ordered = Normalize(arrivals);
        ushort baseSequence = ordered[0].SequenceNumber;
        // Counts every sequence number from oldest to newest inclusive, gaps included; first 65534
        // and last 1 give 4.
        int statusCount = StatusCount(baseSequence, ordered[^1].SequenceNumber);
        // The first arrival is floored to a 64 ms boundary, so the first delta is never negative.
        long referenceMicros = FloorDiv(ordered[0].ArrivalMicros, ReferenceTimeUnitMicros) * ReferenceTimeUnitMicros;

        var symbols = new int[statusCount];
        var deltas = new List<int>(ordered.Count);
        long previous = referenceMicros;
        int next = 0;
        for (int i = 0; i < statusCount; i++)
        {
            var sequence = (ushort)(baseSequence + i);
            // next walks the ordered arrivals in step with i; a sequence with no arrival gets
            // NotReceived and adds no delta.
            if (next >= ordered.Count || ordered[next].SequenceNumber != sequence)
            {
                symbols[i] = NotReceived;
                continue;
            }

            // RoundDiv rounds halves away from zero: 375 µs gives 2 units and -375 µs gives -2.
            long delta = RoundDiv(ordered[next].ArrivalMicros - previous, DeltaUnitMicros);
            next++;
            if (delta >= 0 && delta <= 255)
            {
                symbols[i] = SmallDelta;
                deltas.Add((int)delta);
            }
            else if (delta >= short.MinValue && delta <= short.MaxValue)
            {
                symbols[i] = LargeDelta;
                deltas.Add((int)delta);
            }
            else
            {
                // Too far from the previous arrival to encode; reported as not received.
                symbols[i] = NotReceived;
                // previous is left unchanged, so the next delta is measured from the last arrival
                // actually encoded.
                continue;
            }
            // Advancing by the quantised delta, not the true arrival, keeps rounding error from
            // building up: reference 64000 and arrival 64400 give delta 2 and previous 64500, then
            // an arrival at 64700 gives delta 1.
            previous += delta * DeltaUnitMicros;
        }

        List<ushort> chunks = EncodeChunks(symbols);
        int deltaBytes = 0;
        foreach (int delta in deltas)
            deltaBytes += delta >= 0 && delta <= 255 ? 1 : 2;

        // The 16 covers bytes 4 to 19 of the fixed header; the first four bytes are added in the
        // allocation below.
        int contentLength = 16 + chunks.Count * 2 + deltaBytes;
        // Rounds up to a multiple of 4, so 21 becomes 24; the extra bytes stay zero from the array
        // allocation.
        int paddedLength = (contentLength + 3) / 4 * 4;
        var packet = new byte[4 + paddedLength];
        Span<byte> span = packet;

        span[0] = 0x80 | TransportFeedbackFmt;
        span[1] = RtpFeedbackPayloadType;
        // Length is written in 32-bit words minus one, so a 28-byte packet writes 6.
        BinaryPrimitives.WriteUInt16BigEndian(span[2..], (ushort)(packet.Length / 4 - 1));
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], senderSsrc);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], mediaSsrc);
        BinaryPrimitives.WriteUInt16BigEndian(span[12..], baseSequence);
        BinaryPrimitives.WriteUInt16BigEndian(span[14..], (ushort)statusCount);

        // The field holds only 24 bits of 64 ms units, so larger reference times wrap.
        long referenceTime = FloorDiv(referenceMicros, ReferenceTimeUnitMicros) & 0xFFFFFF;
        span[16] = (byte)(referenceTime >> 16);
        span[17] = (byte)(referenceTime >> 8);
        span[18] = (byte)referenceTime;
        span[19] = feedbackCount;

        int offset = 20;
        foreach (ushort chunk in chunks)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span[offset..], chunk);
            offset += 2;
        }
        foreach (int delta in deltas)
        {
            if (delta >= 0 && delta <= 255)
            {
                span[offset++] = (byte)delta;
            }
            else
            {
                BinaryPrimitives.WriteInt16BigEndian(span[offset..], (short)delta);
                offset += 2;
            }
        }

        return packet;
    }

    /// <summary>
    /// Orders the arrivals from the oldest sequence number (allowing for wrap-around), earliest arrival
    /// first, and keeps one arrival per sequence number.
    /// </summary>
    private static List<TwccArrival> Normalize(IReadOnlyList<TwccArrival> arrivals)
    {
        ushort oldest = arrivals[0].SequenceNumber;
        foreach (TwccArrival arrival in arrivals)
        {
            // IsNewer(oldest, x) is true when oldest lies 1 to 32767 ahead of x, so x is older and
            // becomes the new start.
            if (IsNewer(oldest, arrival.SequenceNumber))
                oldest = arrival.SequenceNumber;
        }

        // Sorting by wrapped distance from the oldest puts wrapped numbers in order: 65534, 0 and
        // 65535 get keys 0, 2 and 1.
        List<TwccArrival> sorted = arrivals
            .OrderBy(x => (ushort)(x.SequenceNumber - oldest))
            .ThenBy(x => x.ArrivalMicros)
            .ToList();

        var unique = new List<TwccArrival>(sorted.Count);
        foreach (TwccArrival arrival in sorted)
        {
            // Duplicates are adjacent after sorting, with the earliest arrival first, so only that
            // one is kept.
            if (unique.Count != 0 && unique[^1].SequenceNumber == arrival.SequenceNumber)
                continue;
            unique.Add(arrival);
        }
        return unique;
    }

    private static bool IsNewer(ushort sequence, ushort than)
    {
        var distance = (ushort)(sequence - than);
        return distance > 0 && distance < 32768;
    }

    private static int StatusCount(ushort first, ushort last) => (ushort)(last - first) + 1;

    private static List<ushort> EncodeChunks(int[] symbols)
    {
        var chunks = new List<ushort>();
        int index = 0;
        while (index < symbols.Length)
        {
            int run = 1;
            while (index + run < symbols.Length && symbols[index + run] == symbols[index] && run < MaxRunLength)
                run++;

            // A run of seven or more becomes a run-length chunk, with the symbol in bits 13 and 14
            // and the length in the low 13 bits; shorter runs go into a two-bit vector chunk.
            if (run >= VectorSymbols)
            {
                chunks.Add((ushort)(symbols[index] << 13 | run));
                index += run;
            }
            else
            {
                int chunk = 0xC000;
                for (int i = 0; i < VectorSymbols; i++)
                {
                    // The last vector may reach past the end; those slots are filled with
                    // NotReceived and lie beyond the status count, so a reader drops them.
                    int symbol = index + i < symbols.Length ? symbols[index + i] : NotReceived;
                    chunk |= symbol << (12 - i * 2);
                }
                chunks.Add((ushort)chunk);
                // A vector always consumes seven symbols: [1,1,0,0,0,0,0,0,0,2] yields one vector
                // for indices 0 to 6, and a second for 7 to 9 plus four padding slots.
                index += VectorSymbols;
            }
        }
        return chunks;
    }

    private static long FloorDiv(long value, long divisor)
    {
        long quotient = value / divisor;
        // C# division truncates toward zero, so a negative value with a remainder is stepped down:
        // -1 / 64000 gives -1, not 0.
        if (value % divisor != 0 && (value < 0) != (divisor < 0))
            quotient--;
        return quotient;
    }

    private static long RoundDiv(long value, long divisor)
    {
        if (value < 0)
            return (value - divisor / 2) / divisor;
        return (value + divisor / 2) / divisor;
    }
}
