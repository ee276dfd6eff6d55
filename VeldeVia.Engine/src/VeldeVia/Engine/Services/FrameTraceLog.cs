using System.Globalization;
using System.IO;
using System.Text;
using IceCandidates;
using System.Linq;
using System;
using AgentPipeClient;
using VeldeVia.Shared.Helpers;
namespace VeldeVia.Engine.Services;

/// <summary>
/// A compact, append-only record of one peer's per-frame fate — delivered, hole-assembled,
/// or dropped — with timestamps. The cross-peer logs say THAT a loss happened; this line says
/// exactly what happened to a given frame.
/// </summary>
/// <remarks>
/// Every instance records into a bounded ring of <see cref="RingCapacity"/> records, whether or
/// not a trace file is written, so <see cref="DumpRing"/> can attach the frame tail to a crash
/// log. The trace file itself is only created when the instance is constructed enabled, and
/// stops growing once <see cref="MaxLines"/> data lines have been written.
/// </remarks>
public sealed class FrameTraceLog : IDisposable
{
    /// <summary>Frame records retained for handoff to peers via telemetry.</summary>
    public const int RingCapacity = 2_000;
    private readonly FrameRecord[] _ring = new FrameRecord[RingCapacity];
    private long _ringWritten;
    private int _ringHead;

    /// <summary>
    /// The most recently constructed trace log, for <see cref="DumpRing"/>'s crash-path
    /// caller. Assigned by the constructor rather than handed around because that caller runs
    /// from an unhandled-exception handler, where there is no reference to the app or the
    /// service to reach the instance through. Nulled again by <see cref="Dispose"/> while it
    /// still refers to the disposed instance.
    /// </summary>
    public static FrameTraceLog? Live { get; private set; }

    /// <summary>
    /// Writes the last <see cref="RingCapacity"/> records of <see cref="Live"/> to
    /// <paramref name="writer"/>, oldest first.
    /// </summary>
    /// <remarks>
    /// Writes nothing when there is no live instance or nothing was recorded yet.
    /// </remarks>
    public static void DumpRing(TextWriter writer)
    {
        FrameTraceLog? log = Live;
        if (log is null) return;
        FrameRecord[] snapshot;
        long written;
        string role;
        lock (log._gate)
        {
            written = log._ringWritten;
            role = log.Role;
            // Returning inside the lock still releases it; nothing is written to the crash log
            // when no frame was ever recorded.
            if (written == 0) return;
            int count = (int)Math.Min(written, RingCapacity);
            snapshot = new FrameRecord[count];
            // Index of the oldest retained record: with 2,500 written, count is 2,000 and copying
            // starts at slot 500, which is also where the next write would land.
            int first = (int)((written - count) % RingCapacity);
            for (int i = 0; i < count; i++) snapshot[i] = log._ring[(first + i) % RingCapacity];
        }
        // Formatting happens outside the lock on the copied snapshot, so a slow crash-log writer
        // never holds up Frame callers.
        writer.WriteLine();
        writer.WriteLine(new string('-', 100));
        writer.WriteLine(
            $"the last {snapshot.Length} of {written} frames ({role}), oldest first. " +
            "ms is relative to the start of this trace, the same clock as the frame trace file if one was being written.");
        writer.WriteLine("ms\torder\toutcome\tkf\tsize\tbytes\terrFlags\thole\tnote");
        foreach (var r in snapshot)
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{r.Ms}\t{r.Order}\t{r.Outcome}\t{(r.IsKeyFrame ? 1 : 0)}\t{r.Width}x{r.Height}\t{r.EncodedBytes}\t0x{r.ErrFlags2:X2}\t{(r.Hole ? 1 : 0)}\t{r.Note2 ?? "-"}"));
    }

    /// <summary>Hard ceiling on data lines. A trace that somehow never reports clean still can't outgrow the drive.</summary>
    private const long MaxLines = 300_000;

    /// <summary>Data lines that are always flushed right away, whatever their kind.</summary>
    private const long EarlyFlushLines = 256;

    /// <summary>Frame traces kept in the log directory, counting the one about to be created.</summary>
    private const int MaxTraceFiles = 10;

    private readonly object _gate = new();
    private readonly long _t0 = Environment.TickCount64;
    private readonly string _role = "";

    public string Role => _role;
    private StreamWriter? _writer;
    private System.Threading.Timer? _flushTimer;
    private bool _disposed;

    /// <summary>
    /// The delivered line written for <see cref="_pendingOutcomeOrder"/>, held back so the
    /// renderer's "shown" outcome for the same frame can be folded in as a paint column instead
    /// of a second line. Anything else written in between resolves it as its own line first.
    /// </summary>
    private string? _pendingDelivered;
    private long _pendingOutcomeOrder = -1;
    private long _dataLines;
    private bool _capped;

    /// <summary>
    /// Creates a trace log. Every instance keeps <see cref="Live"/> and <see cref="DumpRing"/>
    /// working; when <paramref name="enabled"/> is true a trace file is also created. If the
    /// file cannot be created, a ring-only instance is returned instead.
    /// </summary>
    public static FrameTraceLog TryCreate(bool enabled, string role)
    {
        try
        {
            return new FrameTraceLog(role, enabled);
        }
        catch
        {
            // Falls back to ring-only so Live and DumpRing keep working when the trace directory
            // or file cannot be created.
            try { return enabled ? new FrameTraceLog(role, false) : null!; }
            catch { return null!; }
        }
    }

    private FrameTraceLog(string role, bool enabled)
    {
        _role = role;
        // Set before any file work, so even an instance whose file creation throws has already
        // become Live.
        Live = this;
        if (!enabled) return;
        string dir = LogPaths.FramesDirectory;
        Directory.CreateDirectory(dir);
        // Pruning runs before the new file exists, so the kept count leaves room for it.
        PruneOldFrameTraces(dir);
        var now = DateTime.UtcNow;
        string appVer = CaptureDiagnostics.FileToken(VeldeVia.Shared.Helpers.AppVersion.Current);
        string path = Path.Combine(dir, $"frames-{now:yyyy-MM-dd_HH-mm-ss}-{role}-v{appVer}-s{SessionIdentity.FileToken}.log");

        _writer = new StreamWriter(
            new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false));
        _writer.WriteLine(
            $"# VeldeVia {AppVersion.Current} frame trace ({role}) " +
            $"— started {now:yyyy-MM-dd HH:mm:ss}Z on {Environment.MachineName}, session {SessionIdentity.FileToken}");
        _writer.WriteLine("# ms\torder\toutcome\tkf\tsize\tbytes\terrFlags\thole\tpaint\tnote");
        // The timer resolves a delivered frame that never received its "shown", so it reaches the
        // file within about two seconds.
        _flushTimer = new System.Threading.Timer(_ => FlushFromTimer(), null, dueTime: 2_000, period: 2_000);
    }

    /// <summary>
    /// Deletes old frame-trace files, best-effort and silently.
    /// </summary>
    /// <remarks>
    /// Applies the shared age-based retention first, then keeps only the newest files by last
    /// write time so that, together with the file about to be created, at most
    /// <see cref="MaxTraceFiles"/> remain.
    /// </remarks>
    private static void PruneOldFrameTraces(string dir)
    {
        try
        {
            LogRetention.Prune(dir, "frames-*.log", 7);
            FileInfo[] files = new DirectoryInfo(dir).GetFiles("frames-*.log");
            if (files.Length <= MaxTraceFiles) return;
            // Skipping MaxTraceFiles - 1 keeps nine existing files, so ten remain once the new
            // trace is created.
            foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxTraceFiles - 1))
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Records one frame and its fate.
    /// </summary>
    /// <remarks>
    /// The record always goes into the ring. While a trace file is open it is also written
    /// there; a "delivered" frame without a note is held back so that a following "shown" for
    /// the same <paramref name="order"/> can be folded into the same line.
    /// </remarks>
    public void Frame(long order, string outcome, bool isKeyFrame,
                      int width, int height, int encodedBytes,
                      int errFlags, bool assembledAroundHole, string? note = null)
    {
        lock (_gate)
        {
            if (_disposed) return;

            long ms = Environment.TickCount64 - _t0;

            // The ring is filled before the file checks, so frames keep being recorded after the
            // line cap or when no file is open.
            _ring[_ringHead] = new FrameRecord(ms, order, outcome, isKeyFrame, width, height,
                encodedBytes, errFlags, assembledAroundHole, note);
            _ringHead = (_ringHead + 1) % RingCapacity;
            _ringWritten++;

            if (_writer is null || _capped) return;

            // Folding only applies when the shown frame's order matches the held-back delivered
            // line; any other shown frame is written as its own line.
            if (outcome == "shown" && _pendingOutcomeOrder == order && _pendingDelivered is not null)
            {
                // The delivered line carries no paint column yet, so the tab-delimited outcome is
                // swapped and the paint time is appended as the ninth column.
                string folded = _pendingDelivered.Replace("\tdelivered\t", "\tshown\t", StringComparison.Ordinal) +
                                $"\t{ms.ToString(CultureInfo.InvariantCulture)}";
                _pendingDelivered = null;
                _pendingOutcomeOrder = -1;
                EmitLine(folded, urgent: true);
                return;
            }

            // Any held-back delivered line is written before this one, so lines stay in recording
            // order.
            ResolvePendingOutcome();

            var sb = new StringBuilder(96);
            sb.Append(ms.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(order.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(outcome).Append('\t');
            sb.Append(isKeyFrame ? '1' : '0').Append('\t');
            sb.Append(width).Append('x').Append(height).Append('\t');
            sb.Append(encodedBytes.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append("0x").Append(errFlags.ToString("X2", CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(assembledAroundHole ? '1' : '0');

            // A delivered frame with a note is written straight away, because folding would put
            // the paint time after the note column.
            if (outcome == "delivered" && string.IsNullOrEmpty(note))
            {
                _pendingDelivered = sb.ToString();
                _pendingOutcomeOrder = order;
                return;
            }

            // The dash fills the paint column, which only folded lines carry.
            sb.Append("\t-");
            if (!string.IsNullOrEmpty(note)) sb.Append('\t').Append(note);
            string line = sb.ToString();
            // Classification uses the first letter only, so any outcome beginning with 'd' or 's'
            // counts as urgent here; the outcome must be non-empty or this throws.
            char first = outcome[0];
            bool urgent = first == 'd' /*dropped*/ || first == 's' /*stalled*/;
            EmitLine(line, urgent);
        }
    }

    /// <summary>
    /// Writes one data line, enforcing the line cap. The first <see cref="EarlyFlushLines"/>
    /// lines are flushed immediately; after that only lines not marked urgent are, the rest
    /// waiting for the flush timer.
    /// </summary>
    private void EmitLine(string line, bool urgent)
    {
        if (_writer is null || _capped) return;
        _dataLines++;
        // The line that crosses the cap is replaced by the cap marker, and a held-back delivered
        // line is discarded rather than written.
        if (_dataLines > MaxLines)
        {
            _capped = true;
            _pendingDelivered = null;
            _pendingOutcomeOrder = -1;
            _writer.WriteLine($"# line cap ({MaxLines:N0}) reached — tracing stopped for this session");
            FlushNow();
            return;
        }
        _writer.WriteLine(line);
        // Past the early lines, urgent lines skip the flush and wait for the timer.
        if (_dataLines <= EarlyFlushLines || !urgent) FlushNow();
    }

    /// <summary>
    /// Gives the currently-pending frame its own line (paint outcome unknown) and clears the pairing.
    /// </summary>
    private void ResolvePendingOutcome()
    {
        if (_pendingDelivered is null) return;
        string line = _pendingDelivered + "\t-";
        _pendingDelivered = null;
        _pendingOutcomeOrder = -1;
        EmitLine(line, urgent: true);
    }

    /// <summary>Appends a freeform line (sync markers, codec-state transitions). Best-effort.</summary>
    public void Note(string text)
    {
        lock (_gate)
        {
            if (_disposed || _writer is null || _capped) return;
            ResolvePendingOutcome();
            // Resolving the pending line can hit the cap, which would otherwise let a note be
            // written after the cap marker.
            if (_capped) return;
            // Notes are not counted toward MaxLines and have no place in the ring.
            _writer.WriteLine($"{Environment.TickCount64 - _t0}\t-\tnote\t-\t-\t-\t-\t-\t-\t{text}");
            FlushNow();
        }
    }

    private void FlushFromTimer()
    {
        lock (_gate)
        {
            if (_disposed) return;
            ResolvePendingOutcome();
            FlushNow();
        }
    }

    private void FlushNow()
    {
        try { _writer?.Flush(); } catch { }
    }

    /// <summary>
    /// Stops the flush timer, writes out any pending frame and a closing line, and closes the
    /// file; each step is best-effort. Clears <see cref="Live"/> when it still refers to this
    /// instance. Idempotent.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            try { _flushTimer?.Dispose(); } catch { }
            _flushTimer = null;
            try { ResolvePendingOutcome(); } catch { }
            try
            {
                _writer?.WriteLine($"# {_dataLines:N0} frames traced — closed {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch { }
            _writer = null;
        }
        // Keyed on identity: a stale instance disposing late must not blank the pointer a newer
        // instance has since installed.
        if (ReferenceEquals(Live, this)) Live = null;
    }

    private readonly record struct FrameRecord(
        long Ms, long Order, string Outcome, bool IsKeyFrame, int Width, int Height,
        int EncodedBytes, int ErrFlags2, bool Hole, string? Note2);
}
