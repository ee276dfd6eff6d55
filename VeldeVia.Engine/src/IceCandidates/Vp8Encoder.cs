using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using AgentPipeClient;
using Diagnostics;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;

namespace IceCandidates;

/// <summary>VP8 encoding via libvpx with screen-content tuning.</summary>
unsafe internal sealed class Vp8Encoder : IDisposable
{
    private const int  DefaultFps          = 16;
    private const int  DefaultCpuUsed      = 2;
    private const int  MinQuantizer        = 0;
    internal const int defaultBitrateKbps  = 16;
    private const int  DefaultMaxIntraRate = 200;
    private const int  ResizeHoldMs        = 2000;
    private const int  ResizeSettleMs      = 1000;
    private const long RebuildHoldMs       = 5000L;
    private const int  QpToLambda          = 118;

    private const int  ResampleScaleFlags  = ffmpeg.SWS_ACCURATE_RND | ffmpeg.SWS_FULL_CHR_H_INT | ffmpeg.SWS_LANCZOS;
    private const int  NativeScaleFlags    = ffmpeg.SWS_ACCURATE_RND | ffmpeg.SWS_FULL_CHR_H_INT | ffmpeg.SWS_AREA;

    private static readonly string[] ProbedOptions =
        { "max-intra-rate", "error-resilient", "cyclic-refresh", "aq-mode", "screen-content-mode", "static-thresh", "ts-parameters", "runtime-rate", "runtime-speed" };

    private readonly ILogger _log;
    private AVCodecContext* codecContext;
    private AVFrame*        frame;
    private AVPacket*       packet;
    private SwsContext*     scaler;

    private int           _fps = DefaultFps;
    private volatile int  qualityFloor;
    private volatile bool qualityFloorPinned;
    private volatile int  qualityCeilingHint;
    private int           appliedFloor;
    private int           pendingRebuilds;
    private string        quantizerNote;
    private int           appliedQmax;
    private static (string, string)? extraOption;
    private static int?   swsFlagsOverride;
    private bool          bilinearScalerActive;
    private int           maxIntraRate = DefaultMaxIntraRate;
    private double        expectedCompressionRatio = 1.75;
    private int           encodeWidth, encodeHeight, appliedBitrateKbps, sourceWidth, sourceHeight, openedWidth, openedHeight;
    private long          lastPtsMs;
    private double        encMs;
    private double        lastIngestMs = -1d;
    private bool          lastFanout;
    private static long   clockCapped;
    private readonly Stopwatch sw = Stopwatch.StartNew();
    private bool          reconfigured;
    private int           targetBitrateKbps = 4000;
    private int           appliedFps;
    private int           appliedCpuUsed = DefaultCpuUsed;
    private bool          appliedRealtime;
    private int           appliedTemporalLayers = 1;
    private bool          appliedTwoLayerPattern;
    private long          lastKeyframeTicks = -1L;
    private long          lastResizeTicks = long.MinValue / 2;
    private int           requestedWidth, requestedHeight;
    private long          lastRebuildTicks;
    private int           declinedWidth, declinedHeight;
    private int           keyframeBudget = 65536;
    private bool          runtimeRateActive;
    private bool          runtimeSpeedActive;
    private string        pendingNote;
    private volatile int  pendingKeyframes;
    private string        pendingBitrateNote;
    private int           appliedKeyframeBudget;
    private volatile bool keyframeBudgetRequested;
    private bool          runtimeRateDisabled;
    private readonly ColorStatsCollector sourceStats  = new ColorStatsCollector { Label = "host.src" };
    private readonly ColorStatsCollector encodedStats = new ColorStatsCollector { Label = "host.enc" };
    private readonly List<string> appliedOptions  = new List<string>();
    private readonly List<string> rejectedOptions = new List<string>();
    private string        optionSupport = string.Empty;
    private bool          stateUnreported;

    public Vp8Encoder(ILogger log = null) { _log = log; }

    public int                           TargetFps        { get => _fps; set => _fps = value <= 0 ? DefaultFps : value; }
    public int                           CpuUsed          { get; set; } = DefaultCpuUsed;
    public bool                          RealtimeDeadline { get; set; }
    public int                           TemporalLayerCount { get; set; } = 1;
    private static int                   MinQmax          => TuningDefaults.FloorMaxQuantizer;

    public int                           QualityFloor     { get => qualityFloor; set { qualityFloorPinned = false; qualityFloor = value; } }
    public void                          PinQualityFloor  (int floor)           { qualityFloorPinned = true; qualityFloor = floor; }
    /// <summary>
    /// The quantizer ceiling is never lower than the floor, and the floor is never lower than
    /// MinQmax. So a floor of 0 combined with a hint of 0 still gives MinQmax.
    /// </summary>
    private int                          EffectiveQmax    => Math.Max(EffectiveFloor, qualityCeilingHint);
    private int                          EffectiveFloor   => qualityFloor <= MinQmax ? MinQmax : qualityFloor;
    public int                           QualityCeilingHint { get => qualityCeilingHint; set => qualityCeilingHint = value; }
    private bool                         FloorUnchanged   => appliedQmax > 0 && EffectiveFloor == appliedFloor;
    public int                           PendingRebuilds  { get => pendingRebuilds; private set => pendingRebuilds = value; }

    public string TakeQuantizerNote() { var note = quantizerNote; quantizerNote = null; return note; }

    public int                           QuantizerWindow  => appliedQmax;
    /// <summary>
    /// A rebuild is suggested only when the requested ceiling is tighter than the applied one and
    /// the floor itself has moved.
    /// </summary>
    public bool                          ShouldRebuildForQuantizer => appliedQmax > 0 && EffectiveQmax < appliedQmax && !FloorUnchanged;

    internal static (string, string)?    ExtraOption      { get => extraOption; set => extraOption = value; }
    internal static int?                 SwsFlagsOverride => swsFlagsOverride;
    internal static void                 SetSwsFlagsOverride(int? flags)        { swsFlagsOverride = flags; }

    public bool                          ForceKeyframe    { get; set; }
    public long                          ScaleCheckCount  { get; private set; }

    private void RefreshScaler()
    {
        // A bilinear scaler is used only while a keyframe is being forced and no scaler flags are
        // overridden. This swaps the scaler, and otherwise returns early, only when the mode
        // actually changes and a scaler exists.
        bool bilinear = TuningDefaults.VideoCoarseShrink && ForceKeyframe && !SwsFlagsOverride.HasValue;
        if (bilinear) ScaleCheckCount++;
        if (bilinear == bilinearScalerActive || scaler == null) return;
        int flags = bilinear ? ffmpeg.SWS_BILINEAR : ResampleScaleFlags;
        SwsContext* replacement = ffmpeg.sws_getContext(sourceWidth, sourceHeight, AVPixelFormat.AV_PIX_FMT_YUV420P,
            encodeWidth, encodeHeight, AVPixelFormat.AV_PIX_FMT_YUV420P, flags, null, null, null);
        // If the new context cannot be built, the current scaler is kept and the mode flag is left
        // unchanged, so the swap is tried again on the next refresh.
        if (replacement == null) return;
        ColorSpaceSetup.ApplyColorspace(replacement, true);
        ffmpeg.sws_freeContext(scaler);
        scaler = replacement;
        bilinearScalerActive = bilinear;
    }

    internal long                        LastPresentationTicks { get; private set; }
    internal void                        SetLastPresentationTicks(long ticks)   { LastPresentationTicks = ticks; }

    public static (int, int)             QuantizerRange   => (0, MinQmax);

    public void FlagClockReset() { lastFanout = true; }

    public bool                          RuntimeRateEnabled { get; set; }
    public double                        ClockDriftMs     { get; private set; }
    public static long                   CreditedDeferralCount => Interlocked.Read(ref clockCapped);

    /// <summary>
    /// Temporal layers are limited by both the request and the global maximum, and are always kept
    /// between 1 and 2.
    /// </summary>
    private int                          EffectiveTemporalLayers => Math.Clamp(Math.Min(TemporalLayerCount, TuningDefaults.TemporalLayers), 1, 2);
    private bool                         UseTwoLayerPattern => TuningDefaults.LayersAlwaysOn && !TuningDefaults.TemporalLayeringMode && EffectiveTemporalLayers > 1;
    public bool                          HasTemporalLayers => appliedTemporalLayers > 1 && appliedTwoLayerPattern;

    public void SetRequestedSize(int width, int height)
    {
        requestedWidth = width > 0 ? width : 0;
        requestedHeight = height > 0 ? height : 0;
    }

    public int                           PreferredSpeed   { get; private set; } = -1;
    public bool                          ScalingDeclined  { get; private set; }
    public EncoderRebuildCause           RebuildCause     { get; private set; }
    public bool                          RebuildPending   { get; private set; }
    public int                           MaxIntraRate     => maxIntraRate;
    public double                        ExpectedCompressionRatioValue => expectedCompressionRatio;
    public double                        KeyframeRatio    { get; set; } = 1.75;
    public int                           TargetBitrateKbps { get => targetBitrateKbps; set => targetBitrateKbps = value; }
    /// <summary>
    /// A value of zero or below falls back to a 64 KB budget.
    /// </summary>
    public int                           KeyframeBudget   { get => keyframeBudget; set => keyframeBudget = value <= 0 ? 65536 : value; }

    public bool CanAdjustRuntimeRate =>
        runtimeRateActive && TuningDefaults.RuntimeBitrateChange
        && (appliedTemporalLayers <= 1 && EffectiveTemporalLayers <= 1
            || TuningDefaults.RuntimeBitrateLayered && appliedTemporalLayers == EffectiveTemporalLayers);

    public bool                          RuntimeSpeedSupported { get; private set; }
    public bool                          CanAdjustRuntimeSpeed => runtimeSpeedActive && TuningDefaults.InPlaceEncoderChanges;
    public bool                          RuntimeRateAllowed => runtimeRateActive && TuningDefaults.InPlaceEncoderChanges;
    public int                           SpeedLevel       { get; private set; }

    public string TakePendingNote() { var note = pendingNote; pendingNote = null; return note; }
    private void AppendNote(string note) { pendingNote = pendingNote == null ? note : pendingNote + "; " + note; }

    public int                           PendingKeyframes { get => pendingKeyframes; set => pendingKeyframes = value; }
    public int                           FrameDropCount   { get; private set; }
    public bool                          ResizeAllowed    { get; private set; }
    public int                           LastSpeed        { get; private set; }

    public string TakePendingBitrateNote() { var note = pendingBitrateNote; pendingBitrateNote = null; return note; }

    public void MarkReconfigured() { reconfigured = true; }

    public void RequestKeyframeBudget(int bytes)
    {
        KeyframeBudget = bytes;
        keyframeBudgetRequested = true;
    }

    public (double, double)? HostEncoderBounds => encodedStats.GetBrightSummary();

    public IReadOnlyList<(string, RuntimeStatistics)> GetHostOptions()
    {
        var result = new List<(string, RuntimeStatistics)>(2);
        foreach (ColorStatsCollector collector in new[] { sourceStats, encodedStats })
        {
            if (collector.TakeSnapshot() is { } snapshot) result.Add((collector.Label, snapshot));
        }
        return result;
    }

    public double                        StableClockMs    { get; private set; }

    private long NowMs(bool keyframe = false)
    {
        var now = sw.Elapsed.TotalMilliseconds;
        // The first frame after an open seeds the clock with wall time. Because OpenEncoder
        // restarts the stopwatch and sets lastIngestMs to -1, that first stamp is near zero.
        if (lastIngestMs < 0) encMs = now;
        else
        {
            // Each later frame advances the clock by a policy credit, not raw wall time. When the
            // credit is smaller than the gap, the shortfall is counted in clockCapped, which is
            // shared by all instances and read through CreditedDeferralCount.
            var wall = now - lastIngestMs;
            var credit = PresentationClockPolicy.CreditMs(wall, _fps, lastFanout);
            if (credit < wall) Interlocked.Increment(ref clockCapped);
            // Keyframes get a further adjusted credit. ClockDriftMs records how far that
            // adjustment moved the stamp away from the regular credit.
            if (keyframe) { var kf = PresentationClockPolicy.KeyFrameCreditMs(credit, _fps, RuntimeRateEnabled); ClockDriftMs = credit - kf; credit = kf; }
            encMs += credit;
        }
        // Microseconds are not used here: the time base is 1/1000 s, so the value is whole
        // milliseconds and the multiply and divide by 1000 cancel out.
        lastIngestMs = now; lastFanout = false; long ms = (long)(encMs * 1000.0 / 1000.0);
        // Presentation times must rise strictly. When two frames land in the same millisecond, or
        // a credit rounds down, the stamp is bumped to the previous one plus 1 ms, so 40, 40, 40
        // becomes 40, 41, 42.
        if (ms <= lastPtsMs) ms = lastPtsMs + 1; return lastPtsMs = ms;
    }

    private static int GetPacketQIndex(AVPacket* inpkt)
    {
        ulong size = 0;
        byte* data = ffmpeg.av_packet_get_side_data(inpkt, AVPacketSideDataType.AV_PKT_DATA_QUALITY_STATS, &size);
        if (data == null || size < 4) return -1;
        int quality = data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24;
        // Packet quality side data is a lambda-scaled value stored in little-endian order.
        // Dividing by QpToLambda turns it back into a quantizer index, so 1180 gives q10. A
        // negative value, or side data shorter than 4 bytes, gives -1.
        return quality >= 0 ? quality / QpToLambda : -1;
    }

    private void OpenEncoder(int srcWidth, int srcHeight, int width, int height)
    {
        // Any previous native objects are released first, because OpenEncoder overwrites every
        // pointer field.
        FreeEncoder();
        appliedOptions.Clear();
        rejectedOptions.Clear();
        stateUnreported = true;
        optionSupport = string.Empty;

        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name("libvpx");
        if (codec == null) throw new ApplicationException("libvpx VP8 encoder not found in the loaded FFmpeg build.");
        codecContext = ffmpeg.avcodec_alloc_context3(codec);
        if (codecContext == null) throw new ApplicationException("Failed to allocate VP8 encoder context.");

        codecContext->width = width;
        codecContext->height = height;
        // The time base is 1/1000, so pts values are milliseconds, and NowMs produces stamps in
        // that unit.
        codecContext->time_base = new AVRational { num = 1, den = 1000 };
        codecContext->framerate = new AVRational { num = _fps, den = 1 };
        codecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        // The encoder uses half the logical cores, kept within 2 to 8, so a 4-core machine gets 2
        // threads and a 32-core machine gets 8.
        codecContext->thread_count = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
        long bitRate = targetBitrateKbps * 1000L;
        codecContext->bit_rate = bitRate;
        // The minimum, maximum and target rates are all set to the same value, which asks the rate
        // control for a constant bitrate. The buffer holds one second of data and starts half
        // full: at 4000 kbps that is a 4,000,000-bit buffer with 2,000,000 bits preloaded.
        codecContext->rc_max_rate = bitRate;
        codecContext->rc_min_rate = bitRate;
        // The buffer size is clamped to int.MaxValue because the field is an int while the bitrate
        // is a long.
        codecContext->rc_buffer_size = (int)Math.Min(bitRate, int.MaxValue);
        codecContext->rc_initial_buffer_occupancy = (int)Math.Min(bitRate / 2, int.MaxValue);
        codecContext->qmin = MinQuantizer;
        codecContext->qmax = EffectiveQmax;
        // The GOP is set so large that periodic keyframes effectively never happen. Keyframes come
        // only from explicit requests.
        codecContext->gop_size = 999999;
        codecContext->keyint_min = codecContext->gop_size;
        codecContext->color_range = AVColorRange.AVCOL_RANGE_JPEG;
        codecContext->colorspace = AVColorSpace.AVCOL_SPC_SMPTE170M;
        optionSupport = DescribeOptionSupport();

        TrySetOption("deadline", RealtimeDeadline ? "realtime" : "good");
        TrySetOption("cpu-used", CpuUsed.ToString());
        TrySetOption("lag-in-frames", "0");
        TrySetOption("auto-alt-ref", "0");
        TrySetOption("screen-content-mode", "1");
        int layers = EffectiveTemporalLayers;
        if (layers > 1)
        {
            int totalKbps = (int)(bitRate / 1000);
            int baseKbps = Math.Max(1, totalKbps * 60 / 100);
            // With two temporal layers, the base layer gets 60% of the total and is at least 1
            // kbps. For 4000 kbps this gives ts_target_bitrate=2400,4000. The decimator 2,1 means
            // the base layer carries every other frame.
            TrySetOption("ts-parameters", $"ts_number_layers=2:ts_target_bitrate={baseKbps},{totalKbps}:"
                + "ts_rate_decimator=2,1:ts_periodicity=2:ts_layer_id=0,1"
                + (UseTwoLayerPattern ? ":ts_layering_mode=2" : ""));
        }
        ResizeAllowed = ffmpeg.av_opt_find(codecContext->priv_data, "runtime-rate", null, 0, 0) != null;
        // Runtime rate is enabled only when the option exists, the global setting allows it,
        // layering does not forbid it, and it has not been disabled for this instance. The option
        // set goes last in the condition so it is attempted only when everything else holds.
        runtimeRateActive = ResizeAllowed && TuningDefaults.RuntimeBitrateChange
            && (layers <= 1 || TuningDefaults.RuntimeBitrateLayered) && !runtimeRateDisabled && TrySetOption("runtime-rate", "1");
        RuntimeSpeedSupported = ffmpeg.av_opt_find(codecContext->priv_data, "runtime-speed", null, 0, 0) != null;
        // When the runtime-speed option is present but rejected, runtimeSpeedActive stays false
        // and speed changes cannot be made in place.
        runtimeSpeedActive = RuntimeSpeedSupported && TuningDefaults.InPlaceEncoderChanges && TrySetOption("runtime-speed", "1");
        if (ExtraOption is { } extra) TrySetOption(extra.Item1, extra.Item2);
        TrySetOption("static-thresh", "0");
        TrySetOption("undershoot-pct", "25");
        TrySetOption("overshoot-pct", "25");
        // The intra rate is derived from the rate in kbps that was actually set on the context,
        // together with the keyframe budget and ratio. The ratio is stored so that later in-place
        // bitrate changes reuse the same assumption.
        maxIntraRate = BandwidthEstimator.EstimateFromRate((int)(codecContext->bit_rate / 1000), _fps, keyframeBudget, KeyframeRatio);
        expectedCompressionRatio = KeyframeRatio;
        TrySetOption("max-intra-rate", maxIntraRate.ToString());

        ErrorChecks.ThrowIfFailed(ffmpeg.avcodec_open2(codecContext, codec, null), "avcodec_open2(libvpx)");
        frame = ffmpeg.av_frame_alloc();
        frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
        frame->width = width;
        frame->height = height;
        // Frame planes use 32-byte alignment, so the linesize can be larger than the width.
        // CopyI420ToFrame therefore copies row by row instead of in one block.
        ErrorChecks.ThrowIfFailed(ffmpeg.av_frame_get_buffer(frame, 32), "av_frame_get_buffer");
        packet = ffmpeg.av_packet_alloc();

        bool resample = srcWidth != width || srcHeight != height;
        // A reopen at identical source and encode sizes logs at Debug. Any change in size logs at
        // Information.
        LogLevel level = width == encodeWidth && height == encodeHeight && srcWidth == sourceWidth && srcHeight == sourceHeight
            ? LogLevel.Debug : LogLevel.Information;
        int flags = resample ? ResampleScaleFlags : NativeScaleFlags;
        if (SwsFlagsOverride is int forced) flags = forced;
        if (resample)
        {
            scaler = ffmpeg.sws_getContext(srcWidth, srcHeight, AVPixelFormat.AV_PIX_FMT_YUV420P,
                width, height, AVPixelFormat.AV_PIX_FMT_YUV420P, flags, null, null, null);
            if (scaler == null) throw new ApplicationException("Failed to create I420 resizer.");
            ColorSpaceSetup.ApplyColorspace(scaler, true);
            bilinearScalerActive = false;
            _log?.Log(level, "VP8 encoding at {W}x{H} (viewport-matched downscale from {SrcW}x{SrcH})", width, height, srcWidth, srcHeight);
        }
        else
        {
            _log?.Log(level, "VP8 encoding at native {W}x{H}", width, height);
        }

        // These fields record what the open encoder is running with. The in-place paths and
        // CanAdjustRuntimeRate compare against them, so they have to be updated only after a
        // successful open.
        encodeWidth = width;
        encodeHeight = height;
        sourceWidth = srcWidth;
        sourceHeight = srcHeight;
        openedWidth = width;
        openedHeight = height;
        appliedBitrateKbps = targetBitrateKbps;
        appliedFps = _fps;
        appliedKeyframeBudget = keyframeBudget;
        appliedCpuUsed = CpuUsed;
        appliedRealtime = RealtimeDeadline;
        appliedTemporalLayers = EffectiveTemporalLayers;
        appliedTwoLayerPattern = UseTwoLayerPattern;
        appliedQmax = EffectiveQmax;
        appliedFloor = EffectiveFloor;
        lastKeyframeTicks = -1L;
        lastPtsMs = 0;
        encMs = 0;
        lastIngestMs = -1;
        // The stopwatch, ingest time and last pts all reset together. Otherwise the first frame
        // after a rebuild would carry a stamp from the old timeline.
        sw.Restart();
        reconfigured = true;
    }

    private bool TrySetOption(string name, string value)
    {
        int rc = ffmpeg.av_opt_set(codecContext->priv_data, name, value, 0);
        if (rc == 0)
        {
            appliedOptions.Add(name + "=" + value);
            return true;
        }
        rejectedOptions.Add($"{name}={value} ({(rc == ffmpeg.AVERROR_OPTION_NOT_FOUND ? "unknown option" : $"rejected, rc={rc}")})");
        return false;
    }

    private bool ApplyBitrateInPlace()
    {
        int previousKbps = appliedBitrateKbps;
        int previousIntraRate = maxIntraRate;
        long bitRate = targetBitrateKbps * 1000L;
        codecContext->bit_rate = bitRate;
        codecContext->rc_max_rate = bitRate;
        codecContext->rc_min_rate = bitRate;
        codecContext->rc_buffer_size = (int)Math.Min(bitRate, int.MaxValue);
        int intraRate = BandwidthEstimator.EstimateFromRate(targetBitrateKbps, appliedFps, appliedKeyframeBudget, expectedCompressionRatio);
        // The new intra rate is stored only if libvpx accepts it. If it is rejected, the previous
        // cap stays and the note reports the same value on both sides.
        if (intraRate != maxIntraRate
            && ffmpeg.av_opt_set(codecContext->priv_data, "max-intra-rate", intraRate.ToString(CultureInfo.InvariantCulture), 0) == 0)
        {
            maxIntraRate = intraRate;
        }
        appliedBitrateKbps = targetBitrateKbps;
        LastSpeed++;
        pendingBitrateNote = $"bitrate {previousKbps} → {targetBitrateKbps}kbps in place"
            + (appliedTemporalLayers > 1 ? $" across {appliedTemporalLayers} temporal layers" : "")
            + $", maxIntraRate {previousIntraRate}% → {maxIntraRate}% "
            + $"(keyframeCap≈{ComputeKeyframeCap / 1024}KB), no rebuild";
        return true;
    }

    private void ApplySpeedInPlace()
    {
        int previousCpuUsed = appliedCpuUsed;
        bool previousRealtime = appliedRealtime;
        if (ffmpeg.av_opt_set(codecContext->priv_data, "cpu-used", CpuUsed.ToString(CultureInfo.InvariantCulture), 0) != 0
            || ffmpeg.av_opt_set(codecContext->priv_data, "deadline", RealtimeDeadline ? "realtime" : "good", 0) != 0)
        {
            // A failure of either option turns off in-place speed changes for the rest of this
            // encoder's life. The applied values keep their previous settings.
            runtimeSpeedActive = false;
            return;
        }
        appliedCpuUsed = CpuUsed;
        appliedRealtime = RealtimeDeadline;
        SpeedLevel++;
        AppendNote($"speed cpu-used {previousCpuUsed}{(previousRealtime ? " realtime" : " good")} → {CpuUsed}{(RealtimeDeadline ? " realtime" : " good")} in place, no rebuild");
    }

    private bool ApplyRateInPlace(int intraRate, bool fpsChanged, bool budgetChanged)
    {
        int previousIntraRate = maxIntraRate;
        int previousFps = appliedFps;
        int previousBudget = appliedKeyframeBudget;
        // The fps and budget are recorded as applied only after the intra-rate option succeeds. On
        // failure the method returns false and nothing changes.
        if (intraRate != maxIntraRate
            && ffmpeg.av_opt_set(codecContext->priv_data, "max-intra-rate", intraRate.ToString(CultureInfo.InvariantCulture), 0) != 0)
        {
            return false;
        }
        maxIntraRate = intraRate;
        appliedFps = _fps;
        appliedKeyframeBudget = keyframeBudget;
        // Only the context frame rate is updated here. The 1/1000 time base is left as it is, so
        // pts units stay the same.
        codecContext->framerate = new AVRational { num = _fps, den = 1 };
        SpeedLevel++;
        AppendNote((fpsChanged ? $"fps {previousFps} → {_fps}" : "")
            + (fpsChanged && budgetChanged ? ", " : "")
            + (budgetChanged ? $"keyframe budget {previousBudget / 1024}KB → {keyframeBudget / 1024}KB" : "")
            + $" in place, maxIntraRate {previousIntraRate}% → {maxIntraRate}% "
            + $"(keyframeCap≈{ComputeKeyframeCap / 1024}KB), no rebuild");
        return true;
    }

    private void ApplyQuantizerInPlace()
    {
        int previousQmax = appliedQmax;
        int qmax = EffectiveQmax;
        codecContext->qmax = qmax;
        appliedQmax = qmax;
        appliedFloor = EffectiveFloor;
        PendingRebuilds++;
        quantizerNote = $"quantizer ceiling q{previousQmax} → q{qmax} in place"
            + (appliedTemporalLayers > 1 ? $" across {appliedTemporalLayers} temporal layers" : "")
            + ", no rebuild";
    }

    private string DescribeOptionSupport()
    {
        var supported = new List<string>();
        var absent = new List<string>();
        foreach (string option in ProbedOptions)
        {
            (ffmpeg.av_opt_find(codecContext->priv_data, option, null, 0, 0) != null ? supported : absent).Add(option);
        }
        bool hasVp9 = ffmpeg.avcodec_find_encoder_by_name("libvpx-vp9") != null;
        return "supports: " + string.Join(' ', supported)
            + (absent.Count > 0 ? " | absent: " + string.Join(' ', absent) : string.Empty)
            + " | libvpx-vp9 encoder: " + (hasVp9 ? "present (aq-mode/cyclic refresh reachable there)" : "absent");
    }

    private void LogDeclinedResample(int requestedW, int requestedH, int width, int height)
    {
        if (declinedWidth == requestedW && declinedHeight == requestedH) return;
        declinedWidth = requestedW;
        declinedHeight = requestedH;
        _log?.LogInformation("VP8 keeping native {W}x{H}: the requested {ReqW}x{ReqH} is within 2% of capture, so the resample was declined here even though EncodeSizePlanner asked for it (its own floor is 0.998). The stream is native; a planner log line saying 'scaled' refers to this frame.",
            width, height, requestedW, requestedH);
    }

    public string DescribeEncoderState()
    {
        // The state is reported only once after each open. Later calls return null until
        // OpenEncoder runs again.
        if (!stateUnreported) return null;
        stateUnreported = false;
        string state = $"bitrate={codecContext->bit_rate / 1000}kbps rc=[{codecContext->rc_min_rate / 1000}-{codecContext->rc_max_rate / 1000}] "
            + $"size={codecContext->width}x{codecContext->height} (src {sourceWidth}x{sourceHeight}) "
            + (declinedWidth > 0 ? $"declinedResample={declinedWidth}x{declinedHeight} " : string.Empty)
            + $"q=[{codecContext->qmin}-{codecContext->qmax}] fps={_fps} "
            + $"keyframeTarget={keyframeBudget / 1024}KB→maxIntraRate={maxIntraRate}% "
            + $"keyframeCap≈{ComputeKeyframeCap / 1024}KB "
            + $"(expect ≈{(int)(ComputeKeyframeCap * expectedCompressionRatio) / 1024}KB) "
            + optionSupport
            + " applied: "
            + string.Join(' ', appliedOptions);
        if (rejectedOptions.Count > 0) state = state + " | NOT APPLIED: " + string.Join(' ', rejectedOptions);
        return state;
    }

    public int ComputeKeyframeCap => BandwidthEstimator.BytesFor((int)(codecContext->bit_rate / 1000), _fps, maxIntraRate);

    /// <summary>
    /// Encodes one frame, BGRA or I420 as <paramref name="isI420"/> says, and returns the VP8 data
    /// (empty when the encoder holds the frame back). The encoder is opened, or rebuilt, when the
    /// capture or requested size or a setting it cannot change in place has changed; rate, fps,
    /// keyframe budget, speed and quantizer ceiling are changed in place where libvpx allows it.
    /// A keyframe is coded after an open, on MarkReconfigured, and while keyframes are pending.
    /// </summary>
    public byte[] Encode(int width, int height, byte[] data, bool isI420)
    {
        byte[] i420 = isI420 ? data : YuvConverter.BgraToI420(data, width, height);
        var (targetWidth, targetHeight) = ChooseEncodeSize(width, height);
        long now = Environment.TickCount64;
        EncoderRebuildCause cause = codecContext == null ? EncoderRebuildCause.ContextStart : EncoderRebuildCause.None;
        if (codecContext != null)
        {
            if (width != sourceWidth || height != sourceHeight) cause |= EncoderRebuildCause.CaptureSize;
            // A requested size change waits ResizeHoldMs after the last one, so a window being
            // dragged does not rebuild the encoder on every frame.
            else if ((targetWidth != encodeWidth || targetHeight != encodeHeight) && now - lastResizeTicks >= ResizeHoldMs)
                cause |= EncoderRebuildCause.EncodeSize;
            if (EffectiveTemporalLayers != appliedTemporalLayers || UseTwoLayerPattern != appliedTwoLayerPattern) cause |= EncoderRebuildCause.TemporalLayers;
            if ((CpuUsed != appliedCpuUsed || RealtimeDeadline != appliedRealtime) && !CanAdjustRuntimeSpeed) cause |= EncoderRebuildCause.CpuUsed;
            if (targetBitrateKbps != appliedBitrateKbps && !CanAdjustRuntimeRate) cause |= EncoderRebuildCause.Bitrate;
            if (_fps != appliedFps && !CanAdjustRuntimeRate) cause |= EncoderRebuildCause.Fps;
            if (keyframeBudget != appliedKeyframeBudget && !CanAdjustRuntimeRate) cause |= EncoderRebuildCause.KeyFrameBudget;
            if (ShouldRebuildForQuantizer) cause |= EncoderRebuildCause.QuantizerCeiling;
            // Rebuilds for settings alone wait RebuildHoldMs after the last one; size changes
            // cannot wait, since the frame would not fit.
            const EncoderRebuildCause sizes = EncoderRebuildCause.CaptureSize | EncoderRebuildCause.EncodeSize;
            if ((cause & sizes) == 0 && cause != EncoderRebuildCause.None && now - lastRebuildTicks < RebuildHoldMs)
            {
                RebuildPending = true;
                cause = EncoderRebuildCause.None;
            }
        }

        if (cause != EncoderRebuildCause.None)
        {
            if ((cause & (EncoderRebuildCause.CaptureSize | EncoderRebuildCause.EncodeSize)) != 0) lastResizeTicks = now;
            if (cause != EncoderRebuildCause.ContextStart) PendingRebuilds++;
            OpenEncoder(width, height, targetWidth, targetHeight);
            lastRebuildTicks = now;
            RebuildCause = cause;
            RebuildPending = false;
        }
        else
        {
            ApplyInPlaceChanges();
        }

        RefreshScaler();
        bool keyframe = reconfigured || pendingKeyframes > 0;
        fixed (byte* source = i420)
        {
            if (scaler == null) CopyI420ToFrame(source, width, height);
            else ScaleToFrame(source, width, height);
        }
        frame->pict_type = keyframe ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        frame->pts = NowMs(keyframe);
        reconfigured = false;
        if (keyframe && pendingKeyframes > 0) pendingKeyframes--;

        ErrorChecks.ThrowIfFailed(ffmpeg.avcodec_send_frame(codecContext, frame), "avcodec_send_frame(libvpx)");
        using var output = new System.IO.MemoryStream();
        while (true)
        {
            int received = ffmpeg.avcodec_receive_packet(codecContext, packet);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
            ErrorChecks.ThrowIfFailed(received, "avcodec_receive_packet(libvpx)");
            int quantizer = GetPacketQIndex(packet);
            if (quantizer >= 0) PreferredSpeed = quantizer;
            output.Write(new ReadOnlySpan<byte>(packet->data, packet->size));
            ffmpeg.av_packet_unref(packet);
        }
        if (output.Length == 0) FrameDropCount++;
        else if (keyframe) lastKeyframeTicks = now;
        return output.ToArray();
    }

    /// <summary>
    /// The requested size when one is set and it is a real reduction; a request within 2% of the
    /// capture is declined and the capture size kept.
    /// </summary>
    private (int, int) ChooseEncodeSize(int width, int height)
    {
        ScalingDeclined = false;
        if (requestedWidth <= 0 || requestedHeight <= 0 || requestedWidth >= width && requestedHeight >= height)
            return (width, height);
        int targetWidth = Math.Min(width, requestedWidth) & ~1;
        int targetHeight = Math.Min(height, requestedHeight) & ~1;
        if ((double)targetWidth * targetHeight >= 0.98 * width * height)
        {
            ScalingDeclined = true;
            LogDeclinedResample(requestedWidth, requestedHeight, width, height);
            return (width, height);
        }
        return (targetWidth, targetHeight);
    }

    /// <summary>The setting changes the open encoder takes without a rebuild.</summary>
    private void ApplyInPlaceChanges()
    {
        if (targetBitrateKbps != appliedBitrateKbps && CanAdjustRuntimeRate) ApplyBitrateInPlace();
        bool fpsChanged = _fps != appliedFps;
        bool budgetChanged = keyframeBudget != appliedKeyframeBudget || keyframeBudgetRequested;
        if ((fpsChanged || budgetChanged) && CanAdjustRuntimeRate)
        {
            keyframeBudgetRequested = false;
            int intraRate = BandwidthEstimator.EstimateFromRate(targetBitrateKbps, _fps, keyframeBudget, expectedCompressionRatio);
            // A rejected intra rate leaves runtime rate changes off, so the next change rebuilds.
            if (!ApplyRateInPlace(intraRate, fpsChanged, budgetChanged)) runtimeRateDisabled = true;
        }
        if ((CpuUsed != appliedCpuUsed || RealtimeDeadline != appliedRealtime) && CanAdjustRuntimeSpeed) ApplySpeedInPlace();
        if (EffectiveQmax != appliedQmax && !ShouldRebuildForQuantizer) ApplyQuantizerInPlace();
    }

    /// <summary>Resamples an I420 source of the given size into the frame through the scaler.</summary>
    private void ScaleToFrame(byte* source, int width, int height)
    {
        int chromaWidth = width / 2;
        int lumaSize = width * height;
        byte*[] planes = { source, source + lumaSize, source + lumaSize + chromaWidth * (height / 2), null };
        int[] strides = { width, chromaWidth, chromaWidth, 0 };
        ffmpeg.sws_scale(scaler, planes, strides, 0, height, frame->data, frame->linesize);
    }

    /// <summary>
    /// The source must be tightly packed I420 at the given size, with U and V each at half width
    /// and half height. For 1280x720 that is a 921,600-byte Y plane followed by two 230,400-byte
    /// chroma planes. With odd sizes, the chroma rows are truncated by integer division.
    /// </summary>
    private void CopyI420ToFrame(byte* source, int width, int height)
    {
        int lumaSize = width * height;
        int chromaWidth = width / 2;
        int chromaHeight = height / 2;
        byte* lumaPlane = source;
        byte* uPlane = source + lumaSize;
        byte* vPlane = source + lumaSize + chromaWidth * chromaHeight;
        for (int row = 0; row < height; row++)
        {
            Buffer.MemoryCopy(lumaPlane + row * width, frame->data[0u] + row * frame->linesize[0u], width, width);
        }
        for (int row = 0; row < chromaHeight; row++)
        {
            Buffer.MemoryCopy(uPlane + row * chromaWidth, frame->data[1u] + row * frame->linesize[1u], chromaWidth, chromaWidth);
            Buffer.MemoryCopy(vPlane + row * chromaWidth, frame->data[2u] + row * frame->linesize[2u], chromaWidth, chromaWidth);
        }
    }

    private void FreeEncoder()
    {
        if (scaler != null)
        {
            ffmpeg.sws_freeContext(scaler);
            scaler = null;
        }
        if (packet != null)
        {
            // These free functions also null the field through the pointer passed to them, which
            // makes FreeEncoder safe to call twice.
            fixed (AVPacket** p = &packet) ffmpeg.av_packet_free(p);
        }
        if (frame != null)
        {
            fixed (AVFrame** f = &frame) ffmpeg.av_frame_free(f);
        }
        if (codecContext != null)
        {
            fixed (AVCodecContext** c = &codecContext) ffmpeg.avcodec_free_context(c);
        }
    }

    public void Dispose()
    {
        FreeEncoder();
    }
}
