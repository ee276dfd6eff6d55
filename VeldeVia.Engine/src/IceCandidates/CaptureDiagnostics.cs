using System.Globalization;
using System.Text;
using VeldeVia.Engine.Services;

namespace IceCandidates;

/// <summary>
/// The session quality log of one host or viewer: a text file in <see cref="LogPaths.QualityDirectory"/>.
/// Notes and events are written as they happen; per-packet and per-frame figures are counted
/// and summed, and written as a summary every ten seconds and when the log is closed. A log
/// whose file cannot be created keeps counting and writes nothing.
/// </summary>
internal sealed class CaptureDiagnostics : IDisposable
{
    private const long SummaryIntervalMs = 10_000;

    private readonly object gate = new();
    private readonly StreamWriter? writer;
    private readonly Dictionary<string, long> counts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Count, double Sum, double Max)> figures = new(StringComparer.Ordinal);
    private readonly long startTick = Environment.TickCount64;
    private long lastSummaryTick = Environment.TickCount64;
    private bool disposed;

    public CaptureDiagnostics(string role)
    {
        try
        {
            string dir = LogPaths.QualityDirectory;
            Directory.CreateDirectory(dir);
            LogRetention.Prune(dir, "quality-*.log", 7);
            string path = Path.Combine(dir, $"quality-{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}-{FileToken(role)}-{Environment.ProcessId}.log");
            writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            LogPath = path;
            Write($"# VeldeVia session quality log ({role}) on {Environment.MachineName}, started {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            writer = null;
        }
    }

    /// <summary>The file written, or null when none could be created.</summary>
    public string? LogPath { get; }

    /// <summary>The codec's own statistics, written with each summary.</summary>
    public Func<IReadOnlyList<(string Name, RuntimeStatistics Value)>>? FormatSource { get; set; }

    /// <summary>Text made safe for a file name: letters, digits, '.', '-' and '_' stay, the rest become '_'.</summary>
    public static string FileToken(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "unknown";
        var token = new StringBuilder(text.Length);
        foreach (char ch in text)
            token.Append(char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '_' ? ch : '_');
        return token.ToString();
    }

    // Lines written as they happen.
    public void Note(string text) => Write(text);
    public void AddNote(string text) => Write(text);
    public void Append(string text) => Write(text);
    public void Log(string text) => Write(text);
    public void Info(string text) => Write(text);
    public void RecordEvent(string name) { Count("event." + name); Write("event " + name); }
    public void RecordViewerIdentity(string name, string? version, string? appId, string viewerId, string? note)
        => Write($"viewer {viewerId} is '{name}' (App ID {appId ?? "-"}, version {version ?? "-"}){(note == null ? "" : " " + note)}");
    public void NoteHostIdentity(string? machine, string? version, string? hostId, string? note, string? selfAppId)
        => Write($"host {hostId ?? "-"} on {machine ?? "-"}, version {version ?? "-"}, this viewer's App ID {selfAppId ?? "-"}{(note == null ? "" : " " + note)}");
    public void RecordFeedback(string viewerId, params object?[] values) => Write($"feedback {viewerId}: {Join(values)}");
    public void RecordBandwidth(int estimateKbps, int cleanEstimateKbps, int chosenKbps)
        => Write($"bandwidth estimate {estimateKbps}kbps, clean {cleanEstimateKbps}kbps, chosen {chosenKbps}kbps");
    public void RecordFrameRateTarget(int targetFps, int ceilingFps, object? frameIntervalMs, int targetKbps)
        => Write($"frame rate target {targetFps}fps (ceiling {ceilingFps}, interval {Join(frameIntervalMs)}ms) at {targetKbps}kbps");
    public void RecordKeyframeBudget(int bytes) => Write($"keyframe budget {bytes} bytes");
    public void RecordKeyframeDemand(int suppressed, int queued, int unanswered, int undelivered)
        => Write($"keyframe demand: suppressed {suppressed}, queued {queued}, unanswered {unanswered}, undelivered {undelivered}");
    public void RecordViewers(bool sharing, int viewers, int lanes) => Write($"viewers {viewers}, lanes {lanes}, shared {sharing}");
    public void RecordScaleRange(double min, double max, double current) => Write($"scale range {Num(min)}..{Num(max)} (now {Num(current)})");
    public void RecordDataChannels(bool recovered) { Count(recovered ? "dataChannels.recovered" : "dataChannels.down"); Write($"data channels {(recovered ? "recovered" : "down")}"); }
    public void RecordFrameFingerprint(uint rtpTimestamp, uint hash, string? cells) => Write($"fingerprint ts={rtpTimestamp} hash={hash:x8} cells={cells ?? "-"}");
    public void RecordKeyframeFingerprint(uint rtpTimestamp, uint hash, string? cells) => Write($"keyframe fingerprint ts={rtpTimestamp} hash={hash:x8} cells={cells ?? "-"}");
    public void RecordKeyFrameFingerprint(uint rtpTimestamp, uint hash, string? cells) => RecordKeyframeFingerprint(rtpTimestamp, hash, cells);
    public void RecordCorruptFrame(int errorFlags, bool withheld) { Count("frames.corrupt"); Write($"corrupt frame, flags {errorFlags}, {(withheld ? "withheld" : "painted")}"); }
    public void RepairGivenUp(int firstSequence) { Count("repair.givenUp"); Write($"repair given up from seq {firstSequence}"); }

    // Counts.
    public void CountInputQueued() => Count("input.queued");
    public void CountInputDropped(int dropped) => Count("input.dropped", dropped);
    public void CountInputReplayed(int replayed) => Count("input.replayed", replayed);
    public void CountBudgetSkip() => Count("skip.budget");
    public void CountEncoderKeyframe() => Count("encoder.keyframes");
    public void CountGateSkip() => Count("skip.gate");
    public void CountKeyframeRequest() => Count("keyframe.requests");
    public void CountPacedSkip() => Count("skip.paced");
    public void CountRebuild() => Count("encoder.rebuilds");
    public void CountStillSkip() => Count("skip.still");
    public void NotePacket() => Count("packets");
    public void RecordRtpPacket() => Count("rtp.packets");
    public void RecordSequence() => Count("rtp.sequenceBreaks");
    public void RecordPacketInserted() => Count("rtp.inserted");
    public void RecordPacketLoss() => Count("rtp.lost");
    public void RecordLateFrame() => Count("frames.late");
    public void RecordHoledAssembly() => Count("frames.holed");
    public void RecordDecodeFailure() => Count("frames.decodeFailed");
    public void RecordIncompleteFrame(bool keyFrame) => Count(keyFrame ? "frames.incompleteKey" : "frames.incomplete");
    public void RecordFrameHeld(string reason) => Count("held." + reason);
    public void RecordLateRepair() => Count("repair.late");
    public void RecordRepairMessage(bool batch) => Count(batch ? "repair.batches" : "repair.messages");
    public void RecordReorderHealed(int dropped) { Count("reorder.healed"); Figure("reorderDropped", dropped); }
    public void RepairRequest() => Count("repair.requests");
    public void RepairRequestAccepted(int packets) => Count("repair.packetsAsked", packets);
    public void RepairRequestReason(string reason) => Count("repair." + reason);
    public void StreamRebased() => Count("stream.rebased");
    public void NoteRenderSkippedMinimised() => Count("render.skippedMinimised");

    // Figures: count, mean and max per summary.
    public void RecordViewerCount(int viewers) => Figure("viewers", viewers);
    public void RecordBacklogAge(double ms) => Figure("backlogAgeMs", ms);
    public void RecordRepairLatency(long ms) => Figure("repairLatencyMs", ms);
    public void RecordLatePackets(long packets) => Figure("latePackets", packets);
    public void RecordRtpHandling(double ms) => Figure("rtpHandlingMs", ms);
    public void RecordRepairSend(string viewerId, double ms) => Figure("repairSendMs", ms);
    public void RecordSendTime(string viewerId, double ms) => Figure("sendMs", ms);
    public void RecordProtectTime(double protectMs, double sendMs) => Figure("srtpProtectMs", protectMs);
    public void RecordFrameInterval(long sinceEncode, double sinceEncodeMs, bool byClock) => Figure(byClock ? "frameIntervalMs.clock" : "frameIntervalMs.tick", sinceEncodeMs);
    public void NoteFrame(double decodeMs, double convertMs, double renderMs) { Figure("decodeMs", decodeMs); Figure("convertMs", convertMs); Figure("renderMs", renderMs); }
    public void RecordEncodeTimes(double kernelMs, double userMs, double resizeMs) { Figure("encodeKernelMs", kernelMs); Figure("encodeUserMs", userMs); Figure("resizeMs", resizeMs); }
    public void RecordTimings(double observerMs, double prepMs, double encodeMs, double sendMs) => RecordTimings(observerMs, prepMs, encodeMs, sendMs, -1d);
    public void RecordTimings(double observerMs, double prepMs, double encodeMs, double sendMs, double otherMs)
    { Figure("observerMs", observerMs); Figure("prepMs", prepMs); Figure("encodeMs", encodeMs); Figure("sendMs", sendMs); Figure("otherMs", otherMs); }
    public void RecordFrame(int width, int height, int bytes, bool keyFrame, double encodeMs, int quantizer)
    { Count(keyFrame ? "frames.key" : "frames.delta"); Figure(keyFrame ? "keyFrameBytes" : "frameBytes", bytes); Figure("quantizer", quantizer); Figure("frameEncodeMs", encodeMs); lastSize = $"{width}x{height}"; }
    public void RecordDecodedFrame(int width, int height, int bytes, bool keyFrame, double decodeMs, int quantizer)
    { Count(keyFrame ? "decoded.key" : "decoded.delta"); Figure(keyFrame ? "keyFrameBytes" : "frameBytes", bytes); Figure("frameDecodeMs", decodeMs); lastSize = $"{width}x{height}"; }

    /// <summary>The log keeps no round-trip figure of its own; -1 means unknown.</summary>
    public double CurrentRttMs() => -1d;

    private string lastSize = "-";

    private void Count(string name, long by = 1)
    {
        lock (gate)
        {
            counts[name] = counts.GetValueOrDefault(name) + by;
        }
        SummarizeIfDue();
    }

    private void Figure(string name, double value)
    {
        // Negative values mean "not measured" at the call sites.
        if (value < 0) return;
        lock (gate)
        {
            var (count, sum, max) = figures.GetValueOrDefault(name);
            figures[name] = (count + 1, sum + value, Math.Max(max, value));
        }
        SummarizeIfDue();
    }

    private void SummarizeIfDue()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref lastSummaryTick) < SummaryIntervalMs) return;
        Interlocked.Exchange(ref lastSummaryTick, now);
        WriteSummary();
    }

    private void WriteSummary()
    {
        string line;
        lock (gate)
        {
            if (counts.Count == 0 && figures.Count == 0) return;
            var text = new StringBuilder("summary size ").Append(lastSize);
            foreach (var (name, value) in counts.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append(' ').Append(name).Append('=').Append(value);
            foreach (var (name, (count, sum, max)) in figures.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append(' ').Append(name).Append("=mean ").Append(Num(sum / count)).Append(" max ").Append(Num(max));
            counts.Clear();
            figures.Clear();
            line = text.ToString();
        }
        Write(line);
        try
        {
            if (FormatSource?.Invoke() is { Count: > 0 } formats)
                Write("codec " + string.Join(", ", formats.Select(f => $"{f.Name}: {f.Value}")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
        }
    }

    private void Write(string line)
    {
        if (writer == null) return;
        lock (gate)
        {
            if (disposed) return;
            writer.Write(((Environment.TickCount64 - startTick) / 1000d).ToString("0.000", CultureInfo.InvariantCulture));
            writer.Write('\t');
            writer.WriteLine(line);
            writer.Flush();
        }
    }

    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Join(params object?[] values)
        => string.Join(" ", values.Select(v => v is double d ? Num(d) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "-"));

    public void Dispose()
    {
        WriteSummary();
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            writer?.Dispose();
        }
    }
}
