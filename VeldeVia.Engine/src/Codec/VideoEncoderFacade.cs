using System;
using System.Collections.Generic;
using System.Reflection;
using Diagnostics;
using IceCandidates;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using VpxEncoder = SIPSorceryMedia.Encoders.VpxVideoEncoder;

namespace Codec;

/// <summary>
/// Makes whichever encoder pair is actually available look identical to the rest of the program.
///
/// The FFmpeg pair can shrink the picture to the viewport. Without the binaries it's plain VP8
/// at the capture size.
///
/// Selection is by presence, not by config flag.
/// </summary>
internal sealed partial class VideoEncoderFacade : IDisposable
{
    /// <summary>
    /// Chosen once in the constructor and never swapped, so every call on this facade goes to the
    /// same backend for its whole lifetime.
    /// </summary>
    private readonly IVideoEncoderBackend impl;

    public VideoEncoderFacade(ILogger? logger = null)
    {
        // Presence of the FFmpeg binaries is checked once, at construction; a facade built before
        // they are installed keeps the VP8 fallback until it is recreated.
        impl = VideoCodecs.FFmpegAvailable ? new FfmpegEncoderBackend(logger) : new Vp8EncoderBackend(logger);
    }

    public int TargetBitrateKbps
    {
        get => impl.TargetBitrateKbps;
        set => impl.TargetBitrateKbps = value;
    }

    public int ThreadCount
    {
        get => impl.ThreadCount;
        set => impl.ThreadCount = value;
    }

    public int Profile
    {
        get => impl.Profile;
        set => impl.Profile = value;
    }

    public bool LowLatency
    {
        get => impl.LowLatency;
        set => impl.LowLatency = value;
    }

    public int Speed
    {
        get => impl.Speed;
        set => impl.Speed = value;
    }

    public int BufferSize
    {
        get => impl.BufferSize;
        set => impl.BufferSize = value;
    }

    public void SetBufferSize(int value) => impl.SetBufferSize(value);

    public void ApplyRateControl(int value) => impl.ApplyRateControl(value);

    public void SetQualityHint(int value) => impl.SetQualityHint(value);

    public double RateFactor
    {
        get => impl.RateFactor;
        set => impl.RateFactor = value;
    }

    public void RequestKeyFrame() => impl.RequestKeyFrame();

    public void Reset() => impl.Reset();

    public void SetRealtime(bool enabled) => impl.SetRealtime(enabled);

    public double MotionScore => impl.MotionScore;

    public void NotifyViewportSize(int width, int height) => impl.NotifyViewportSize(width, height);

    public int Deadline => impl.Deadline;

    public int MaxQuantizer => impl.MaxQuantizer;

    public bool HasPendingKeyFrame => impl.HasPendingKeyFrame;

    public bool IsRebuilding => impl.IsRebuilding;

    public EncoderRebuildCause RebuildCause => impl.RebuildCause;

    public bool IsEncoderReady => impl.IsEncoderReady;

    public (int, int, double) TargetFormat => impl.TargetFormat;

    public string? GetEncoderName() => impl.GetEncoderName();

    public string? GetStatusMessage() => impl.GetStatusMessage();

    public bool IsStalled => impl.IsStalled;

    public int QueuedFrames
    {
        get => impl.QueuedFrames;
        set => impl.QueuedFrames = value;
    }

    public string? GetDiagnostics() => impl.GetDiagnostics();

    public string? GetCodecInfo() => impl.GetCodecInfo();

    public int ReorderDepth
    {
        get => impl.ReorderDepth;
        set => impl.ReorderDepth = value;
    }

    public int DroppedFrames => impl.DroppedFrames;

    public bool IsOpen
    {
        get => impl.IsOpen;
        set => impl.IsOpen = value;
    }

    public bool IsPaused => impl.IsPaused;

    public bool IsFlushing => impl.IsFlushing;

    public void SetFrameTimestamp(long value) => impl.SetFrameTimestamp(value);

    public IReadOnlyList<(string Name, RuntimeStatistics Value)> GetSupportedFormats() => impl.GetSupportedFormats();

    public (double, double)? PreferredRange => impl.PreferredRange;

    public byte[] EncodeFrame(int width, int height, byte[] data, VideoPixelFormat format)
    {
        // The default enum value means the capture never declared its layout; rejecting it here
        // stops a buffer being read under the wrong pixel size by either backend.
        if (format == default(VideoPixelFormat))
        {
            throw new ArgumentException("CapturedFrame.Format was never set, so the pixel layout of this buffer is undeclared.", "format");
        }
        return impl.EncodeFrame(width, height, data, format);
    }

    public IEnumerable<DecodedVideoFrame> DecodeFrames(byte[] data) => impl.DecodeFrames(data);

    public (double, double) ScaleRange => impl.ScaleRange;

    public double LatencyBudget => impl.LatencyBudget;

    public void Dispose() => impl.Dispose();

    /// <summary>
    /// Every format other than I420 is passed on as BGRA, so a new packed layout added to
    /// VideoPixelFormat would be encoded as four bytes per pixel without any error.
    /// </summary>
    private static VideoPixelFormatsEnum ToSipsorceryFormat(VideoPixelFormat format)
        => format == VideoPixelFormat.I420 ? VideoPixelFormatsEnum.I420 : VideoPixelFormatsEnum.Bgra;

    /// <summary>
    /// The facade's member names do not line up with the encoder members they forward to
    /// (ThreadCount reads TargetFps, Profile reads CpuUsed, and so on), so a caller's meaning comes
    /// from this mapping, not from the facade's names.
    /// </summary>
    private sealed class FfmpegEncoderBackend : IVideoEncoderBackend, IDisposable
    {
        private readonly Vp8Encoder encoder;
        private readonly Vp8Decoder decoder = new Vp8Decoder();

        public FfmpegEncoderBackend(ILogger? logger)
        {
            encoder = new Vp8Encoder(logger);
        }

        public int TargetBitrateKbps
        {
            get => encoder.TargetBitrateKbps;
            set => encoder.TargetBitrateKbps = value;
        }

        public int ThreadCount
        {
            get => encoder.TargetFps;
            set => encoder.TargetFps = value;
        }

        public int Profile
        {
            get => encoder.CpuUsed;
            set => encoder.CpuUsed = value;
        }

        public bool LowLatency
        {
            get => encoder.RealtimeDeadline;
            set => encoder.RealtimeDeadline = value;
        }

        public int Speed
        {
            get => encoder.TemporalLayerCount;
            set => encoder.TemporalLayerCount = value;
        }

        public int BufferSize
        {
            get => encoder.KeyframeBudget;
            set => encoder.KeyframeBudget = value;
        }

        public void SetBufferSize(int value) => encoder.RequestKeyframeBudget(value);

        public void ApplyRateControl(int value) => encoder.QualityFloor = value;

        public void SetQualityHint(int value) => encoder.PinQualityFloor(value);

        public int Deadline => encoder.PreferredSpeed;

        public int MaxQuantizer => encoder.QuantizerWindow;

        public bool HasPendingKeyFrame => encoder.ShouldRebuildForQuantizer;

        public bool IsRebuilding => encoder.ScalingDeclined;

        public EncoderRebuildCause RebuildCause => encoder.RebuildCause;

        public bool IsEncoderReady => encoder.RebuildPending;

        public double RateFactor
        {
            get => encoder.KeyframeRatio;
            set => encoder.KeyframeRatio = value;
        }

        public (int, int, double) TargetFormat
            => (encoder.MaxIntraRate, encoder.ComputeKeyframeCap, encoder.ExpectedCompressionRatioValue);

        public string? GetEncoderName() => encoder.DescribeEncoderState();

        public string? GetStatusMessage() => encoder.TakePendingBitrateNote();

        public bool IsStalled => encoder.CanAdjustRuntimeRate;

        public int QueuedFrames
        {
            get => encoder.QualityCeilingHint;
            set => encoder.QualityCeilingHint = value;
        }

        public string? GetDiagnostics() => encoder.TakeQuantizerNote();

        public string? GetCodecInfo() => encoder.TakePendingNote();

        public int ReorderDepth
        {
            get => encoder.PendingKeyframes;
            set => encoder.PendingKeyframes = value;
        }

        public int DroppedFrames => encoder.FrameDropCount;

        public bool IsOpen
        {
            get => encoder.ForceKeyframe;
            set => encoder.ForceKeyframe = value;
        }

        /// <summary>
        /// Constant true in this backend, while the VP8 fallback reports false; callers that branch
        /// on IsPaused therefore see the two backends differently.
        /// </summary>
        public bool IsPaused => true;

        public bool IsFlushing => encoder.HasTemporalLayers;

        public void SetFrameTimestamp(long value) => encoder.SetLastPresentationTicks(value);

        public IReadOnlyList<(string Name, RuntimeStatistics Value)> GetSupportedFormats()
        {
            // Capacity is only a starting size; the list grows if the encoder and decoder together
            // return more than four entries.
            var formats = new List<(string Name, RuntimeStatistics Value)>(4);
            formats.AddRange(encoder.GetHostOptions());
            formats.AddRange(decoder.ListViewers());
            return formats;
        }

        public (double, double)? PreferredRange => encoder.HostEncoderBounds;

        public void RequestKeyFrame() => encoder.MarkReconfigured();

        public void Reset() => encoder.FlagClockReset();

        public void SetRealtime(bool enabled) => encoder.RuntimeRateEnabled = enabled;

        public double MotionScore => encoder.ClockDriftMs;

        public void NotifyViewportSize(int width, int height) => encoder.SetRequestedSize(width, height);

        public byte[] EncodeFrame(int width, int height, byte[] data, VideoPixelFormat format)
            => encoder.Encode(width, height, data, format == VideoPixelFormat.I420);

        public IEnumerable<DecodedVideoFrame> DecodeFrames(byte[] data)
        {
            // The alpha choice is read again on every packet, so a change to the tuning default
            // takes effect on the next packet, not just at startup.
            bool hasAlpha = AgentPipeClient.TuningDefaults.ViewerBgra32;
            decoder.SetHasAlpha(hasAlpha);
            foreach (var (width, height, pixels, keyFrame, stride) in decoder.DecodePacket(data))
            {
                // The opaque flag is the inverse of hasAlpha, and BytesPerPixel follows it: 4 with
                // alpha, 3 without. Recycler hands the pixel buffer back to this decoder, so the
                // frame owner should return it once it is done with the pixels.
                yield return new DecodedVideoFrame(width, height, pixels, !hasAlpha, keyFrame, stride)
                {
                    BytesPerPixel = hasAlpha ? 4 : 3,
                    Recycler = decoder.ReturnBuffer,
                };
            }
        }

        public (double, double) ScaleRange => (decoder.GetReceiveMs(), decoder.GetConvertMs());

        public double LatencyBudget => encoder.StableClockMs;

        public void Dispose()
        {
            encoder.Dispose();
            decoder.Dispose();
        }
    }

    /// <summary>
    /// Fallback used when FFmpeg is absent. It encodes at the capture size only, keeps most
    /// diagnostics at neutral or -1 values, and reaches into the library's private fields to set a
    /// target bitrate.
    /// </summary>
    private sealed class Vp8EncoderBackend : IVideoEncoderBackend, IDisposable
    {
        /// <summary>
        /// Throttles the bad-buffer warning to at most one every five seconds, so a steady run of
        /// malformed frames does not flood the log.
        /// </summary>
        private const long SizeWarningIntervalMs = 5000;

        /// <summary>
        /// These are static, so the reflection lookup and a failed bitrate attempt are shared by
        /// every instance; one failure switches bitrate control off for the rest of the process.
        /// </summary>
        private static bool reflectionProbed;
        private static bool bitrateUnavailable;
        private static FieldInfo? encoderField;
        private static FieldInfo? contextField;
        private static MethodInfo? configDefaultMethod;
        private static MethodInfo? configSetMethod;
        private static MethodInfo? vp8InterfaceMethod;
        private static ConstructorInfo? configConstructor;
        private static PropertyInfo? targetBitrateProperty;
        private static PropertyInfo? widthProperty;
        private static PropertyInfo? heightProperty;
        private static PropertyInfo? keyframeMaxDistanceProperty;

        private readonly ILogger? logger;
        private VpxEncoder encoder = new VpxEncoder();
        /// <summary>
        /// -1 never equals a real positive target, so the first encode with a positive
        /// TargetBitrateKbps always tries to apply it.
        /// </summary>
        private int appliedBitrateKbps = -1;
        private int appliedWidth;
        private int appliedHeight;
        private int lastWidth;
        private int lastHeight;
        private long lastSizeWarningTicks;
        private bool viewportNoticeLogged;

        public Vp8EncoderBackend(ILogger? logger)
        {
            this.logger = logger;
        }

        public int TargetBitrateKbps { get; set; }

        public int ThreadCount { get; set; }

        /// <summary>
        /// These values are only stored; nothing in this backend passes them to the encoder.
        /// </summary>
        public int Profile { get; set; } = 2;

        public bool LowLatency { get; set; }

        public int Speed { get; set; } = 1;

        public int BufferSize { get; set; } = 65536;

        public void SetBufferSize(int value) => BufferSize = value;

        public void ApplyRateControl(int value)
        {
        }

        public void SetQualityHint(int value)
        {
        }

        public string? GetEncoderName() => null;

        public string? GetStatusMessage() => null;

        public bool IsStalled => false;

        public int QueuedFrames
        {
            get => 0;
            set { }
        }

        public string? GetDiagnostics() => null;

        public string? GetCodecInfo() => null;

        public int ReorderDepth
        {
            get => 0;
            set { }
        }

        public int DroppedFrames => 0;

        public bool IsOpen
        {
            get => false;
            set { }
        }

        public bool IsPaused => false;

        public bool IsFlushing => false;

        public void SetFrameTimestamp(long value)
        {
        }

        public int Deadline => -1;

        public int MaxQuantizer => -1;

        public bool HasPendingKeyFrame => false;

        public bool IsRebuilding => false;

        public EncoderRebuildCause RebuildCause => EncoderRebuildCause.None;

        public bool IsEncoderReady => false;

        public double RateFactor { get; set; } = 1.75;

        public (int, int, double) TargetFormat => (0, 0, 1.0);

        public IReadOnlyList<(string Name, RuntimeStatistics Value)> GetSupportedFormats()
            => Array.Empty<(string Name, RuntimeStatistics Value)>();

        public (double, double)? PreferredRange => null;

        public void RequestKeyFrame() => encoder.ForceKeyFrame();

        public void Reset()
        {
        }

        public void SetRealtime(bool enabled)
        {
        }

        public double MotionScore => 0.0;

        public void NotifyViewportSize(int width, int height)
        {
            // Logged at most once per instance, and only for a real size, so repeated viewport
            // updates do not repeat the notice.
            if (width <= 0 || height <= 0 || viewportNoticeLogged)
            {
                return;
            }
            viewportNoticeLogged = true;
            logger?.LogInformation("Viewport-matched encoding ({W}x{H}) ignored: the fallback VP8 backend cannot scale. Install the FFmpeg binaries to enable it.", width, height);
        }

        public byte[] EncodeFrame(int width, int height, byte[] data, VideoPixelFormat format)
        {
            // I420 size comes from YuvConverter, and every other format is treated as 4 bytes per
            // pixel; for example 1920x1080 BGRA needs 8,294,400 bytes.
            int required = format == VideoPixelFormat.I420 ? YuvConverter.I420ByteLength(width, height) : width * height * 4;
            // A short or empty buffer returns an empty array instead of throwing, so a caller may
            // get zero bytes back for a frame.
            if (width <= 0 || height <= 0 || data.Length < required)
            {
                long now = Environment.TickCount64;
                if (now - lastSizeWarningTicks >= SizeWarningIntervalMs)
                {
                    lastSizeWarningTicks = now;
                    logger?.LogWarning("Skipped VP8 encode (fallback backend): {Format} buffer is {Actual} bytes but {W}x{H} needs {Required}", format, data.Length, width, height, required);
                }
                return Array.Empty<byte>();
            }

            // The encoder is rebuilt whenever the frame size changes after the first frame,
            // because it was set up for the earlier dimensions. Resetting appliedBitrateKbps makes
            // the target bitrate apply again on the new instance.
            if (lastWidth != 0 && (lastWidth != width || lastHeight != height))
            {
                try
                {
                    // Errors from disposing the old encoder are swallowed so that a failed
                    // teardown cannot block the replacement.
                    encoder.Dispose();
                }
                catch
                {
                }
                encoder = new VpxEncoder();
                appliedBitrateKbps = -1;
            }
            lastWidth = width;
            lastHeight = height;

            byte[] encoded = encoder.EncodeVideo(width, height, data, ToSipsorceryFormat(format), VideoCodecsEnum.VP8);
            // The bitrate is applied after the encode because the native encoder context must
            // already exist for the reflection to reach it. The first frame at a new size
            // therefore goes out at the library default rate.
            if (TargetBitrateKbps > 0
                && (appliedBitrateKbps != TargetBitrateKbps || appliedWidth != width || appliedHeight != height))
            {
                ApplyTargetBitrate(width, height, TargetBitrateKbps);
            }
            return encoded;
        }

        public IEnumerable<DecodedVideoFrame> DecodeFrames(byte[] data)
        {
            // The fallback always decodes to Bgr; the frames are marked non-opaque with stride 0,
            // unlike the FFmpeg path.
            IEnumerable<VideoSample> samples = encoder.DecodeVideo(data, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8);
            if (samples == null)
            {
                yield break;
            }
            foreach (VideoSample sample in samples)
            {
                // Samples without pixel data are skipped, so one packet can yield fewer frames
                // than the decoder produced.
                if (sample.Sample == null)
                {
                    continue;
                }
                yield return new DecodedVideoFrame((int)sample.Width, (int)sample.Height, sample.Sample, false, false, 0);
            }
        }

        public (double, double) ScaleRange => (-1.0, -1.0);

        public double LatencyBudget => -1.0;

        public void Dispose() => encoder.Dispose();

        private void ApplyTargetBitrate(int width, int height, int kbps)
        {
            // Once reflection or the config call fails, later frames skip the attempt entirely, so
            // the lookup is not retried on every frame.
            if (bitrateUnavailable)
            {
                return;
            }
            try
            {
                if (!ResolveReflection())
                {
                    bitrateUnavailable = true;
                    return;
                }
                // The codec or context may not exist yet; in that case this returns without
                // marking the bitrate as applied, so the next frame tries again.
                object? codec = encoderField!.GetValue(encoder);
                if (codec == null)
                {
                    return;
                }
                object? context = contextField!.GetValue(codec);
                if (context == null)
                {
                    return;
                }
                object? codecInterface = vp8InterfaceMethod!.Invoke(null, null);
                object config = configConstructor!.Invoke(null);
                // Defaults are loaded first so that every config field not set below keeps the
                // library's own value instead of zero.
                configDefaultMethod!.Invoke(null, new object?[] { codecInterface, config, 0u });
                widthProperty!.SetValue(config, (uint)width);
                heightProperty!.SetValue(config, (uint)height);
                targetBitrateProperty!.SetValue(config, (uint)kbps);
                // Caps keyframe spacing at 300 frames for the fallback encoder.
                keyframeMaxDistanceProperty!.SetValue(config, 300u);
                object? result = configSetMethod!.Invoke(null, new object[] { context, config });
                // Marked as applied whatever the native result code is; the result is only logged,
                // so a rejected config is not retried.
                appliedBitrateKbps = kbps;
                appliedWidth = width;
                appliedHeight = height;
                logger?.LogInformation("Fallback VP8 encoder bitrate set to {Kbps} kbps at {W}x{H} ({Result})", kbps, width, height, result);
            }
            catch (Exception ex)
            {
                // Any reflection or native failure turns bitrate control off for the whole
                // process, not just for this instance.
                bitrateUnavailable = true;
                logger?.LogWarning(ex, "Could not apply fallback VP8 target bitrate — video quality will be degraded.");
            }
        }

        private static bool ResolveReflection()
        {
            // Probed once per process; after the first call the answer depends on contextField,
            // while the full check of every member happens only on that first call.
            if (reflectionProbed)
            {
                return contextField != null;
            }
            reflectionProbed = true;

            // These are internal type and member names of the encoder library; if a library update
            // renames any of them, the lookups return null and the fallback keeps the default
            // bitrate.
            Assembly assembly = typeof(VpxEncoder).Assembly;
            Type? encoderApi = assembly.GetType("vpxmd.vpx_encoder");
            Type? configType = assembly.GetType("vpxmd.VpxCodecEncCfg");
            Type? vp8Api = assembly.GetType("vpxmd.vp8cx");
            Type? codecType = assembly.GetType("SIPSorceryMedia.Encoders.Codecs.Vp8Codec");
            if (encoderApi == null || configType == null || vp8Api == null || codecType == null)
            {
                return false;
            }

            encoderField = typeof(VpxEncoder).GetField("_vp8Encoder", BindingFlags.Instance | BindingFlags.NonPublic);
            contextField = codecType.GetField("_vpxEncodeCtx", BindingFlags.Instance | BindingFlags.NonPublic);
            configDefaultMethod = encoderApi.GetMethod("VpxCodecEncConfigDefault");
            configSetMethod = encoderApi.GetMethod("VpxCodecEncConfigSet");
            vp8InterfaceMethod = vp8Api.GetMethod("VpxCodecVp8Cx");
            configConstructor = configType.GetConstructor(Type.EmptyTypes);
            targetBitrateProperty = configType.GetProperty("RcTargetBitrate");
            widthProperty = configType.GetProperty("GW");
            heightProperty = configType.GetProperty("GH");
            keyframeMaxDistanceProperty = configType.GetProperty("KfMaxDist");

            return encoderField != null && contextField != null && configDefaultMethod != null && configSetMethod != null
                && vp8InterfaceMethod != null && configConstructor != null && targetBitrateProperty != null
                && widthProperty != null && heightProperty != null && keyframeMaxDistanceProperty != null;
        }
    }

    private interface IVideoEncoderBackend : IDisposable
    {
        int TargetBitrateKbps { get; set; }

        int ThreadCount { get; set; }

        int Profile { get; set; }

        bool LowLatency { get; set; }

        int Speed { get; set; }

        int BufferSize { get; set; }

        double RateFactor { get; set; }

        int QueuedFrames { get; set; }

        int ReorderDepth { get; set; }

        bool IsOpen { get; set; }

        int Deadline { get; }

        int MaxQuantizer { get; }

        bool HasPendingKeyFrame { get; }

        bool IsRebuilding { get; }

        EncoderRebuildCause RebuildCause { get; }

        bool IsEncoderReady { get; }

        bool IsStalled { get; }

        int DroppedFrames { get; }

        bool IsPaused { get; }

        bool IsFlushing { get; }

        double MotionScore { get; }

        double LatencyBudget { get; }

        (int, int, double) TargetFormat { get; }

        (double, double)? PreferredRange { get; }

        (double, double) ScaleRange { get; }

        string? GetEncoderName();

        string? GetStatusMessage();

        string? GetDiagnostics();

        string? GetCodecInfo();

        IReadOnlyList<(string Name, RuntimeStatistics Value)> GetSupportedFormats();

        void SetBufferSize(int value);

        void ApplyRateControl(int value);

        void SetQualityHint(int value);

        void RequestKeyFrame();

        void Reset();

        void SetRealtime(bool enabled);

        void NotifyViewportSize(int width, int height);

        void SetFrameTimestamp(long value);

        byte[] EncodeFrame(int width, int height, byte[] data, VideoPixelFormat format);

        IEnumerable<DecodedVideoFrame> DecodeFrames(byte[] data);
    }
}
