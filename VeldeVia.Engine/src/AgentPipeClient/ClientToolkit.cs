/*
 * Rewrites SDP text so each VP8 payload type gets RTCP feedback lines, and estimates send rates
 * from timed samples in three independent classes. RateTracker spreads each recorded interval over
 * 250 ms buckets kept per track, in up to eight tracks, and derives a bitrate and a peak rate from
 * the last sixteen buckets. PacketHistory keeps send time and length per sequence number in a
 * 4096-slot ring for lookups and windowed sums. RateWindow keeps five seconds of byte samples with
 * a running total. In each rate class, every method that reads or writes instance state takes a
 * private lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AgentPipeClient;
 
internal static class SdpFeedbackMunger
{
    /// <summary>
    /// Matches a whole VP8 rtpmap line, including its line break, and captures the payload type; an
    /// rtpmap on a last line with no break is not matched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Vp8RtpMapRegex = new System.Text.RegularExpressions.Regex("a=rtpmap:(\\d+) VP8/90000\\r?\\n", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches an rtcp-fb line with pli as a whole word anywhere after the payload field, so a nack
    /// pli line also counts, for any payload number.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PliFeedbackRegex = new System.Text.RegularExpressions.Regex("a=rtcp-fb:\\S+ .*\\bpli\\b", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex FirFeedbackRegex = new System.Text.RegularExpressions.Regex("a=rtcp-fb:\\S+ .*\\bccm fir\\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Inserts feedback lines after every VP8 rtpmap line, reusing its payload type. E.g.
    /// 'a=rtpmap:96 VP8/90000\r\n' gains 'a=rtcp-fb:96 pli\r\n' and 'a=rtcp-fb:96 ccm fir\r\n'.
    /// </summary>
    public static string AddRtcpFeedback(string value, string remoteSdp = null)
    {
        FeedbackRewriteContext context = new();
        if (string.IsNullOrEmpty(value)) {
            return value;
        }
        // With remoteSdp null both kinds are added; otherwise each kind is added only if remoteSdp
        // already has it, and with neither, value is returned unchanged.
        context.AddPli = (remoteSdp == null || PliFeedbackRegex.IsMatch(remoteSdp));
        context.AddFir = remoteSdp == null || FirFeedbackRegex.IsMatch(remoteSdp);
        bool rewrite = context.AddPli || context.AddFir;
        return rewrite
            ? Vp8RtpMapRegex.Replace(value, context.AppendFeedback)
            : value;
    }
    private sealed class FeedbackRewriteContext
    {
        public bool AddPli;
        public bool AddFir;

        internal string AppendFeedback(System.Text.RegularExpressions.Match match)
        {
            string pt = match.Groups[1].Value;
            // The matched text is kept, so the rtpmap line keeps its own break; added lines always
            // end in CRLF, even after a bare LF.
            var fb = new System.Text.StringBuilder(match.Value);
            if (AddPli) {
                fb.Append("a=rtcp-fb:").Append(pt).Append(" pli\r\n");
            }
            if (AddFir) {
                fb.Append("a=rtcp-fb:").Append(pt).Append(" ccm fir\r\n");
            }
            return fb.ToString();
        }
    }
}
 
/// <summary>
/// Sums two per-record values, an interval and a sent amount, into a sixteen-slot ring of 250 ms
/// buckets per track, covering 4000 ms.
/// </summary>
internal sealed class RateTracker
{
    public const double MinimumActiveBytes = 500.0;
    public const long RateWindowMs = 4000L;
    public const double DefaultScaleFactor = 0.5;
    public const long WarmupMs = 2000L;

    private const long BucketMs = 250L;
    private const int BucketCount = 16;
    public const int MaxTracks = 8;

    private readonly object _gate = new object();
    private readonly Track[] _tracks = new Track[MaxTracks];
    /// <summary>
    /// Set only by the first record after construction or Reset; both fields count as unset while
    /// _historyEndMs is zero.
    /// </summary>
    private long _historyStartMs;
    private long _historyEndMs;

    public void Record(long timestampMs, double intervalMs, long sentTimestampMs = 0)
    {
        RecordWithTrack(timestampMs, intervalMs, sentTimestampMs, 0, 0L);
    }

    /// <summary>
    /// With split timing off, the socket arguments are ignored and the whole sample goes to track 0
    /// in the bucket of timestampMs. With it on, the sample is spread back from timestampMs over
    /// the longer of intervalMs and the socket's age.
    /// </summary>
    public void RecordWithTrack(long timestampMs, double intervalMs, long sentTimestampMs, int socketTrackId, long socketCreateMs)
    {
        // Zero, negative and NaN intervals are dropped; a negative sent value becomes zero.
        if (intervalMs <= 0 || double.IsNaN(intervalMs)) return;
        double sentMs = Math.Max(0L, sentTimestampMs);
        if (!TuningDefaults.WireSplitTiming) {
            lock (_gate) {
                Track track = FindTrack(0, timestampMs);
                if (_historyEndMs == 0L) {
                    _historyEndMs = _historyStartMs = timestampMs;
                }
                Add(track, timestampMs / BucketMs, intervalMs, sentMs);
            }
            return;
        }
        double effectiveIntervalMs = Math.Max(intervalMs, socketCreateMs > 0L && socketCreateMs < timestampMs ? (double)(timestampMs - socketCreateMs) : 0.0);
        double startMs = timestampMs - effectiveIntervalMs;
        lock (_gate) {
            Track track = FindTrack(socketTrackId, timestampMs);
            if (_historyEndMs == 0L) {
                _historyEndMs = timestampMs;
                _historyStartMs = (long)Math.Floor(startMs);
            }
            long lastBucket = timestampMs / BucketMs;
            // Only the sixteen buckets ending at timestampMs are filled; any earlier part of a
            // long span is lost.
            long firstBucket = Math.Max((long)Math.Floor(startMs / BucketMs), lastBucket - BucketCount + 1);

            for (long bucket = firstBucket; bucket <= lastBucket; bucket++) {
                double bucketStartMs = Math.Max(startMs, (double)(bucket * BucketMs));
                double bucketEndMs = Math.Min(timestampMs, (bucket + 1) * BucketMs);
                if (bucketEndMs <= bucketStartMs) continue;
                // Each bucket gets its overlap's share of the span. E.g. timestampMs 1000,
                // intervalMs 500, no socket time: start 500, buckets 2 and 3 each get half, and
                // bucket 4 has no overlap and is skipped.
                double intervalFraction = (bucketEndMs - bucketStartMs) / effectiveIntervalMs;
                Add(track, bucket, intervalMs * intervalFraction, sentMs * intervalFraction);
            }
        }
    }


    /// <summary>
    /// A slot still holding an older bucket id is zeroed before adding, which drops data that has
    /// left the window.
    /// </summary>
    private static void Add(Track track, long bucket, double intervalMs, double sentMs)
    {
        int index = (int)(bucket % BucketCount);
        if (track.BucketIds[index] != bucket) {
            track.BucketIds[index] = bucket;
            track.BucketBytes[index] = 0.0;
            track.BucketPadding[index] = 0.0;
        }

        track.BucketBytes[index] += intervalMs;
        track.BucketPadding[index] += sentMs;
    }


    /// <summary>
    /// Slots fill from the front and only Reset empties them, so reaching an empty slot means the
    /// id has no track yet. With all eight in use, the least recently updated track is given to the
    /// new id.
    /// </summary>
    private Track FindTrack(int id, long timestampMs)
    {
        Track stale = null;
        for (int i = 0; i < _tracks.Length; i++) {
            Track slot = _tracks[i];
            if (slot == null) {
                _tracks[i] = new Track { TrackKey = id };
                slot = _tracks[i];
                slot.LastUpdate = timestampMs;
                return slot;
            }
            if (slot.TrackKey == id) {
                slot.LastUpdate = timestampMs;
                return slot;
            }
            if (stale == null || slot.LastUpdate < stale.LastUpdate) {
                stale = slot;
            }
        }
        stale.TrackKey = id;
        stale.LastUpdate = timestampMs;
        return stale;
    }

    /// <summary>
    /// Counts only buckets within the sixteen ending at currentBucket, ignoring leftovers from
    /// earlier laps of the ring.
    /// </summary>
    private static (double Delay, double Sent) Totals(Track track, long currentBucket)
    {
        double delayTotal = 0.0;
        double sentTotal = 0.0;
        for (int i = 0; i < BucketCount; i++) {
            if (track.BucketIds[i] > currentBucket - BucketCount && track.BucketIds[i] <= currentBucket) {
                delayTotal += track.BucketBytes[i];
                sentTotal += track.BucketPadding[i];
            }
        }
        return (delayTotal, sentTotal);
    }

    /// <summary>
    /// Uses the largest interval total of any track but the sum of sent totals over all tracks.
    /// E.g. sent 50000 over interval 1000 gives 400; an interval under 500 or no sent value gives
    /// 0.
    /// </summary>
    public int GetBitrate(long timestampMs)
    {
        long currentBucket = timestampMs / BucketMs;
        double totalDelay = 0.0;
        double totalSent = 0.0;

        lock (_gate) {
            foreach (var track in _tracks) {
                if (track == null) continue;
                var totals = Totals(track, currentBucket);
                double delay = totals.Delay;
                double sent = totals.Sent;
                totalDelay = Math.Max(totalDelay, delay);
                totalSent += sent;
            }
        }

        if (totalDelay < MinimumActiveBytes || totalSent <= 0.0) {
            return 0;
        }

        return (int)Math.Min(int.MaxValue, Math.Round(totalSent * 8.0 / totalDelay));
    }

    /// <summary>
    /// Returns 0 until 2000 ms after the first record, then divides the largest track interval
    /// total by the time since history start, capped at 4000 ms. E.g. a total of 2000 gives 0.667
    /// after 3000 ms, 0.5 after 10000 ms.
    /// </summary>
    public double GetPeakRate(long timestampMs)
    {
        long currentBucket = timestampMs / BucketMs;
        double maxDelayMs = 0.0;

        lock (_gate) {
            if (_historyEndMs == 0) {
                return 0.0;
            }

            if (timestampMs - _historyEndMs < WarmupMs) {
                return 0.0;
            }

            foreach (var track in _tracks) {
                if (track != null) {
                    maxDelayMs = Math.Max(maxDelayMs, Totals(track, currentBucket).Delay);
                }
            }
            long currentSpanMs = timestampMs - _historyStartMs;
            long capturedSpanMs = Math.Min(RateWindowMs, currentSpanMs);

            return capturedSpanMs <= 0 ? 0.0 : maxDelayMs / capturedSpanMs;
        }
    }

    public void Reset()
    {
        lock (_gate) {
            Array.Clear(_tracks);
            _historyStartMs = 0L;
            _historyEndMs = 0L;
        }
    }

    private sealed class Track
    {
        public int TrackKey;
        public long LastUpdate;
        public readonly long[] BucketIds = new long[BucketCount];
        public readonly double[] BucketBytes = new double[BucketCount];
        public readonly double[] BucketPadding = new double[BucketCount];
    }
} 
/// <summary>
/// The ring is indexed by the low 12 bits of the sequence number, so numbers 4096 apart share a
/// slot and the later one overwrites.
/// </summary>
internal sealed class PacketHistory
{
    private const int Capacity = 4096;
    private const int _mask = Capacity - 1;
    private readonly ushort[] _seq = new ushort[Capacity];
    private readonly long[] _time = new long[Capacity];
    private readonly int[] _lengths = new int[Capacity];
    private readonly bool[] _has = new bool[Capacity];
    private readonly object _gate = new object();

    private static readonly double _toMicrosFactor = 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency;

    public static long NowMicros() => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * _toMicrosFactor);

    public void RecordSent(ushort seq, long time, int len)
    {
        int index = seq & _mask;

        lock (_gate) {
            _seq[index] = seq;
            _time[index] = time;
            _lengths[index] = len;
            _has[index] = true;
        }
    }

    public bool TryGetSent(ushort seq, out long time, out int length)
    {
        int index = seq & _mask;

        lock (_gate) {
            // Comparing the stored number makes a slot reused by another sequence report a miss.
            if (_has[index] && _seq[index] == seq) {
                time = _time[index];
                length = _lengths[index];

                return true;
            }
        }

        time = 0L;
        length = 0;

        return false;
    }

    /// <summary>
    /// Sums lengths with time in [now - window, now] and returns bytes times 8000 over window. E.g.
    /// 12500 bytes over a window of 1000 gives 100000.
    /// </summary>
    public int MeasureRate(long now, long window)
    {
        long minTime = now - window;

        long totalBytes = 0L;
        int found = 0;

        lock (_gate) {
            for (int i = 0; i < Capacity; i++) {
                if (!_has[i]) continue;
                if (_time[i] < minTime || _time[i] > now) continue;

                totalBytes += _lengths[i];
                found++;
            }
        }

        // When every slot lies in the window, older packets from it may already be overwritten, so
        // -1 is returned instead of the sum.
        if (found == Capacity) return -1;

        if (window <= 0) return 0;

        return (int)((totalBytes * 8L * 1000L) / window);
    }

    /// <summary>
    /// Only presence flags are cleared; stale values are ignored until RecordSent overwrites them.
    /// </summary>
    public void Clear()
    {
        lock (_gate) {
            Array.Clear(_has, 0, Capacity);
        }
    }
} 
internal sealed class RateWindow
{
    public const long WindowMs = 5000L;
    public const long MinSpanMs = 1000L;
    private readonly object _gate = new object();
    private readonly Queue<(long Timestamp, int Bytes)> _queue = new Queue<(long, int)>();
    private long _totalBytes;
    /// <summary>
    /// -1 until the first positive sample; Reset alone moves it back.
    /// </summary>
    private long _startMs = -1L;

    public void AddSample(long timestampMs, int bytes)
    {
        if (bytes <= 0) return;

        lock (_gate) {
            if (_startMs < 0) _startMs = timestampMs;
            _queue.Enqueue((timestampMs, bytes));

            _totalBytes += bytes;

            Prune(timestampMs);
        }
    }

    public int ComputeRate(long timestampMs)
    {
        lock (_gate) {
            // -1 before any sample and until 1000 ms have passed since the first.
            if (_startMs < 0) return -1;

            long elapsed = timestampMs - _startMs;

            if (elapsed < MinSpanMs) return -1;

            Prune(timestampMs);

            // Bytes times 8 over ms gives kbps. Before the 5000 ms window has filled, the elapsed
            // time is the divisor. E.g. 25000 bytes after 2000 ms gives 100.
            long denom = Math.Min(WindowMs, elapsed);

            return (int)((_totalBytes * 8L) / denom);
        }
    }

    public void Reset()
    {
        lock (_gate) {
            _queue.Clear();
            _totalBytes = 0;
            _startMs = -1;
        }
    }

    /// <summary>
    /// Drops samples older than 5000 ms from the front and subtracts their bytes; this relies on
    /// samples arriving in time order.
    /// </summary>
    private void Prune(long now)
    {
        while (_queue.Count > 0 && (now - _queue.Peek().Timestamp) > WindowMs) _totalBytes -= _queue.Dequeue().Bytes;
    }
}
