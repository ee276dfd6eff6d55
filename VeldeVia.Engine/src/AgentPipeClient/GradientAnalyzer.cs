/*
 * Condenses an ordered batch of packet reports into one TransportGradient. Each received report is
 * joined with the record that lookup returns for its sequence number. The loop counts received and
 * matched reports and sums bytes. It also takes a delay gradient between each pair of consecutive
 * matched reports. An unreceived or unmatched report breaks that chain, so no gradient spans it.
 * Throughput comes from the bytes over the span of report timestamps.
 */
namespace AgentPipeClient;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal static class GradientAnalyzer
{
    public static TransportGradient Analyze(System.Collections.Generic.IReadOnlyList<TwccPacketReport> reports, System.Func<ushort, (bool Matched, long ArrivalMicros, int WireBytes)> lookup)
    {
        int receivedCount = 0, matchedCount = 0;
        bool haveFirst = false;
        long firstMicros = 0, lastMicros = 0, spanBytes = 0, matchedBytes = 0;
        bool havePrevious = false;
        long previousMicros = 0, previousArrival = 0, gradientSum = 0;
        int gradientCount = 0;
        long maxGradient = long.MinValue;

        foreach (TwccPacketReport report in reports)
        {
            if (!report.Received || report.ArrivalMicros == null)
            {
                havePrevious = false; // a burst gap breaks gradient continuity.
                continue;
            }
            receivedCount++;
            long reportMicros = report.ArrivalMicros.Value;
            var (matched, arrival, wirebytes) = lookup(report.SequenceNumber);
            if (!matched)
            {
                havePrevious = false; // receiver gap breaks continuity.
                continue;
            }
            matchedCount++;
            matchedBytes += wirebytes;
            // spanBytes leaves out the first matched packet, so it holds only the bytes of the
            // packets that close each interval between firstMicros and lastMicros.
            if (!haveFirst) { haveFirst = true; firstMicros = reportMicros; } else { spanBytes += wirebytes; }
            lastMicros = reportMicros;
            if (havePrevious)
            {
                // This is the change in report time minus the change in lookup arrival time. For
                // example, reports at 1000 then 3000 (2000) with arrivals at 500 then 2000 (1500)
                // give 500.
                long gradient = (reportMicros - previousMicros) - (arrival - previousArrival);
                gradientSum += gradient; gradientCount++;
                if (gradient > maxGradient) { maxGradient = gradient; }
            }
            previousMicros = reportMicros; previousArrival = arrival; havePrevious = true;
        }

        // The -1 remains when fewer than two packets matched or the span is zero.
        int thr = -1;
        long span = lastMicros - firstMicros;
        if (matchedCount >= 2 && span > 0)
        {
            // The result is bits over seconds, then divided by 1000. For example, 12 500 bytes
            // over 100 000 µs is 100 000 bits / 0.1 s, which gives 1000 kbps.
            thr = (int)(System.Math.Round(spanBytes * 8.0 / (span / 1e6) / 1000.0));
        }
        // The mean truncates by integer division. Both gradients are 0 when no pair formed, and
        // the last arrival is 0 when nothing matched.
        return new TransportGradient(receivedCount, matchedCount,
            thr,
            gradientCount > 0 ? (int)(gradientSum / gradientCount) : 0,
            gradientCount > 0 ? (int)maxGradient : 0,
            matchedBytes, haveFirst ? lastMicros : 0L);
    }
}
