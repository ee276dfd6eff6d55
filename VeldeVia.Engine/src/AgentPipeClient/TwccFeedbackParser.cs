/*
 * Decodes an RTCP transport-wide congestion control feedback packet into one report per sequence
 * number, and returns null rather than throwing on malformed input. Parse checks the fixed 20-byte
 * header and trims the span to its declared length. It then expands the packet status chunks into
 * one symbol per sequence number. Finally it walks those symbols in order, consuming one or two
 * delta bytes for each received packet and adding them to the reference time to get arrival times.
 * Bytes after the last delta, such as padding, are ignored.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AgentPipeClient;

/// <summary>One packet's entry in a transport-wide congestion control feedback message.</summary>
internal readonly record struct TwccPacketReport(ushort SequenceNumber, bool Received, long? ArrivalMicros);

/// <summary>A decoded transport-wide congestion control feedback message.</summary>
internal sealed record TwccFeedback(
    uint SenderSsrc,
    uint MediaSsrc,
    ushort BaseSequenceNumber,
    byte FeedbackPacketCount,
    IReadOnlyList<TwccPacketReport> Reports)
{
    public int ReceivedCount => Reports.Count(r => r.Received);

    /// <summary>
    /// Any entry not decoded as a small or large delta counts here, including the reserved symbol
    /// value 3.
    /// </summary>
    public int LostCount => Reports.Count(r => !r.Received);
}

/// <summary>Decodes an RTCP transport-wide feedback packet (PT 205, FMT 15).</summary>
internal static class TwccFeedbackParser
{
    private const int ReferenceTimeUnitMicros = 64000;
    private const byte RtpFeedbackPayloadType = 205;
    private const byte TransportFeedbackFmt = 15;
    private const int NotReceived = 0;
    private const int SmallDelta = 1;
    private const int LargeDelta = 2;
    private const int HeaderLength = 20;
    private const int MaxStatusCount = 8192;
    private const long DeltaUnitMicros = 250;

    /// <summary>Returns the decoded feedback, or null when the packet is not a well-formed feedback message.</summary>
    public static TwccFeedback? Parse(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < HeaderLength) return null;
        // The top two bits are the RTP version, which must be 2; the low five bits carry the
        // feedback message type.
        if ((packet[0] & 0xC0) != 0x80) return null;
        if ((packet[0] & 0x1F) != TransportFeedbackFmt) return null;
        if (packet[1] != RtpFeedbackPayloadType) return null;

        // The length field counts 32-bit words minus one, so a value of 4 means (4 + 1) * 4 = 20
        // bytes; trimming to it keeps later reads out of trailing data.
        int length = (BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) + 1) * 4;
        if (length < HeaderLength || length > packet.Length) return null;
        packet = packet[..length];

        uint senderSsrc = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        uint mediaSsrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);
        ushort baseSequence = BinaryPrimitives.ReadUInt16BigEndian(packet[12..]);
        int statusCount = BinaryPrimitives.ReadUInt16BigEndian(packet[14..]);
        // The 24-bit reference time is in 64 ms units, so a field value of 2 gives 128000 µs.
        long referenceMicros = (packet[16] << 16 | packet[17] << 8 | packet[18]) * (long)ReferenceTimeUnitMicros;
        byte feedbackCount = packet[19];

        // A zero count is rejected, and the cap bounds the symbol and report lists allocated
        // below.
        if (statusCount > MaxStatusCount || statusCount == 0) return null;

        var symbols = new List<int>(statusCount);
        int offset = HeaderLength;
        while (symbols.Count < statusCount)
        {
            if (offset + 2 > packet.Length) return null;
            ushort chunk = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            offset += 2;

            if ((chunk & 0x8000) == 0)
            {
                // Run-length chunk: one symbol repeated.
                int symbol = chunk >> 13 & 3;
                int runLength = chunk & 0x1FFF;
                if (runLength == 0) return null;
                // A run may be longer than the statuses still wanted; the excess is dropped.
                for (int i = 0; i < runLength && symbols.Count < statusCount; i++)
                    symbols.Add(symbol);
            }
            else if ((chunk & 0x4000) != 0)
            {
                // Status vector of seven two-bit symbols.
                for (int i = 0; i < 7 && symbols.Count < statusCount; i++)
                    symbols.Add(chunk >> (12 - i * 2) & 3);
            }
            else
            {
                // Status vector of fourteen one-bit symbols.
                for (int i = 0; i < 14 && symbols.Count < statusCount; i++)
                    symbols.Add((chunk >> (13 - i) & 1) == 1 ? SmallDelta : NotReceived);
            }
        }

        var reports = new List<TwccPacketReport>(statusCount);
        long arrival = referenceMicros;
        for (int i = 0; i < statusCount; i++)
        {
            // Sequence numbers wrap, so base 65535 with i = 1 gives 0.
            var sequence = (ushort)(baseSequence + i);
            switch (symbols[i])
            {
                case SmallDelta:
                    if (offset + 1 > packet.Length) return null;
                    // A small delta is one unsigned byte of 250 µs units, so 0 to 63.75 ms after
                    // the previous arrival.
                    arrival += packet[offset++] * DeltaUnitMicros;
                    reports.Add(new TwccPacketReport(sequence, true, arrival));
                    continue;
                case LargeDelta:
                    if (offset + 2 > packet.Length) return null;
                    // A large delta is a signed 16-bit value, so an arrival time may move
                    // backwards.
                    long delta = BinaryPrimitives.ReadInt16BigEndian(packet[offset..]) * DeltaUnitMicros;
                    offset += 2;
                    arrival += delta;
                    reports.Add(new TwccPacketReport(sequence, true, arrival));
                    continue;
            }
            // Symbol 0 and the reserved symbol 3 both land here without consuming any delta bytes.
            reports.Add(new TwccPacketReport(sequence, false, null));
        }

        return new TwccFeedback(senderSsrc, mediaSsrc, baseSequence, feedbackCount, reports);
    }
}
