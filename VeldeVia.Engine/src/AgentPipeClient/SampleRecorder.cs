using System.Collections.Generic;
using System.Diagnostics;
using Codec;

namespace AgentPipeClient;

/// <summary>
/// Collects packet arrival times (in microseconds since construction) and
/// hands them to the feedback writer as one report per call.
/// Keeps at most <see cref="MaxPendingArrivals"/> entries; the oldest are
/// dropped and counted when the buffer is full.
/// </summary>
internal sealed class SampleRecorder
{
    private const int MaxPendingArrivals = 2048;

    private readonly object _lock = new object();
    private readonly List<TwccArrival> _arrivals = new List<TwccArrival>();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private byte _feedbackCount;
    private int _droppedCount;

    public long RecordedTotal { get; private set; }

    public int DroppedCount => _droppedCount;

    public void Record(ushort sequenceNumber)
    {
        lock (_lock)
        {
            RecordedTotal++;
            if (_arrivals.Count >= MaxPendingArrivals)
            {
                // Removing index 0 shifts the whole list, so a full buffer costs up to 2,047 moves
                // per arrival.
                _arrivals.RemoveAt(0);
                _droppedCount++;
            }
            // Stopwatch ticks are 100 ns each, so dividing by 10 gives microseconds; 25,000 ticks
            // become 2,500 µs.
            _arrivals.Add(new TwccArrival(sequenceNumber, _clock.Elapsed.Ticks / 10L));
        }
    }

    /// <summary>
    /// Builds a feedback report from everything recorded since the last call,
    /// or returns null when nothing arrived.
    /// </summary>
    public byte[]? TakeReport(uint senderSsrc, uint mediaSsrc)
    {
        TwccArrival[] arrivals;
        byte feedbackCount;
        lock (_lock)
        {
            if (_arrivals.Count == 0)
                return null;
            // The copy is taken and the list cleared under the lock, so building the report runs
            // outside it.
            arrivals = _arrivals.ToArray();
            _arrivals.Clear();
            // The counter is a byte and wraps from 255 back to 0 on the next report.
            feedbackCount = _feedbackCount++;
        }
        return TwccFeedbackWriter.Build(senderSsrc, mediaSsrc, feedbackCount, arrivals);
    }
}
