/*
 * Turns host frames (BGRA or I420) and decoded viewer frames (32- or 24-bit) into owned BGRA
 * copies on the caller's thread, stamps them with a stopwatch time, and offers them to a bounded
 * queue. A dedicated background thread consumes the queue and owns every Media Foundation object.
 * It creates the H.264 sink writer from the first frame's even-trimmed size, fits each later frame
 * to that size, and writes it with strictly increasing timestamps. Stop completes the queue, so
 * the worker drains what is left, finalizes the file and shuts down; a recording with no written
 * frame has its file deleted. Static helpers build timestamped output paths for recordings and
 * screenshots.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Recording;

/// <summary>
/// Records a session to MP4 (H.264).
///
/// The producer thread only converts a frame to owned BGRA and enqueues it on a small bounded queue,
/// dropping when full — frame capture/render is never blocked by recording. A background worker owns
/// the Media Foundation sink writer: it lazily creates it on the first frame at the then-current
/// (capped to even) resolution, always submits BGRA at that fixed size, and finalizes on
/// <see cref="Stop"/>. Frames of another size are cropped or padded to the recording size.
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private readonly ILogger _logger;
    private readonly int _fps;
    /// <summary>
    /// Capacity 8 bounds memory to a few frames; TryAdd fails at once when full, and that frame is
    /// counted as dropped.
    /// </summary>
    private readonly BlockingCollection<FrameItem> _queue = new(new ConcurrentQueue<FrameItem>(), boundedCapacity: 8);
    private readonly Stopwatch _clock = new();
    private readonly Thread _worker;
    /// <summary>
    /// Volatile because producer threads read it while Stop sets it on another thread.
    /// </summary>
    private volatile bool _stopped;
    /// <summary>
    /// Counts frames rejected by a full queue; it is only used to throttle the debug log.
    /// </summary>
    private int _dropped;

    public string FilePath { get; }

    public SessionRecorder(string filePath, ILogger logger, int fps = 30)
    {
        FilePath = filePath;
        _logger = logger;
        // An fps below 1 falls back to 30.
        _fps = fps < 1 ? 30 : fps;
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SessionRecorder" };
        // The clock starts here, so frame times are measured from construction, not from the first
        // frame.
        _clock.Start();
        _worker.Start();
    }

    /// <summary>Snapshots a (non-disposing) host frame and queues it for recording.</summary>
    public void PushHostFrame(CapturedFrame frame)
    {
        if (_stopped || frame.Data == null || frame.Width <= 0 || frame.Height <= 0) return;

        byte[] bgra;
        // Only Bgra and I420 host frames are recorded; any other format is skipped without notice.
        switch (frame.Format)
        {
            case VideoPixelFormat.Bgra:
                bgra = CopyBgra(frame.Data, frame.Width, frame.Height);
                break;
            case VideoPixelFormat.I420:
                bgra = ConvertI420(frame.Data, frame.Width, frame.Height);
                break;
            default:
                return;
        }
        if (bgra != null) Enqueue(bgra, frame.Width, frame.Height);
    }

    /// <summary>Snapshots a decoded viewer frame and queues it for recording.</summary>
    public void PushViewerFrame(DecodedVideoFrame frame)
    {
        if (_stopped || frame.Pixels == null || frame.Width <= 0 || frame.Height <= 0) return;

        // Any pixel size other than 4 bytes is treated as packed 24-bit.
        byte[] bgra = frame.BytesPerPixel == 4
            ? CopyBgra(frame.Pixels, frame.Width, frame.Height)
            : Expand24ToBgra(frame.Pixels, frame.Width, frame.Height, frame.IsRgb);
        if (bgra != null) Enqueue(bgra, frame.Width, frame.Height);
    }

    private void Enqueue(byte[] bgra, int width, int height)
    {
        // TimeSpan ticks are 100 ns units, the same unit Media Foundation uses for sample times
        // and durations.
        var item = new FrameItem(bgra, width, height, _clock.Elapsed.Ticks);
        bool added;
        // Stop or Dispose may complete or dispose the queue after the caller's stopped check;
        // the frame is then discarded.
        try { added = _queue.TryAdd(item); }
        catch (InvalidOperationException) { return; }
        if (!added)
        {
            var dropped = ++_dropped;
            // Logs on the 1st, 61st, 121st… dropped frame rather than on every one.
            if (dropped % 60 == 1) _logger.LogDebug("Recorder queue full; dropped {Count} frames so far", dropped);
        }
    }

    private static byte[] CopyBgra(byte[] src, int width, int height)
    {
        var count = width * height * 4;
        var dst = new byte[count];
        // A short source copies only what it has; the rest of the output stays zero.
        Array.Copy(src, dst, Math.Min(src.Length, count));
        return dst;
    }

    private static unsafe byte[] ConvertI420(byte[] src, int width, int height)
    {
        // I420 chroma planes are half width and half height, so odd sizes are refused.
        if ((width & 1) != 0 || (height & 1) != 0) return null; // screen sizes are even; guard anyway
        var ySize = width * height;
        var uvSize = (width / 2) * (height / 2);
        // Example: 1920x1080 needs 2,073,600 Y bytes plus two 518,400-byte chroma planes,
        // 3,110,400 bytes in all.
        if (src.Length < ySize + 2 * uvSize) return null;

        var dst = new byte[width * height * 4];
        try
        {
            // The planes are read back to back as Y, U, V, with strides width, width/2 and
            // width/2; the output stride is width*4.
            fixed (byte* py = src)
            fixed (byte* o = dst)
                YuvConverter.ConvertI420ToBgra(py, width, py + ySize, width / 2, py + ySize + uvSize, width / 2,
                    o, width * 4, width, height);
        }
        catch
        {
            // A failed conversion returns null, so the caller queues nothing for this frame.
            return null;
        }
        return dst;
    }

    private static byte[] Expand24ToBgra(byte[] src, int width, int height, bool isRgb)
    {
        var dst = new byte[width * height * 4];
        // Rows are assumed tightly packed at width*3 bytes, with no padding.
        var row = width * 3;
        for (var y = 0; y < height; y++)
        {
            var s = y * row;
            var d = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                byte b0 = src[s], b1 = src[s + 1], b2 = src[s + 2];
                // With isRgb, the source order R,G,B is swapped into B,G,R; otherwise the bytes
                // are already BGR. Alpha is always set to 255.
                if (isRgb) { dst[d] = b2; dst[d + 1] = b1; dst[d + 2] = b0; }
                else { dst[d] = b0; dst[d + 1] = b1; dst[d + 2] = b2; }
                dst[d + 3] = 255;
                s += 3;
                d += 4;
            }
        }
        return dst;
    }

    private void WorkerLoop()
    {
        // A successful result, including an already-initialized one, is balanced by CoUninitialize
        // in the finally block.
        var coInit = MF.CoInitializeEx(IntPtr.Zero, MF.COINIT_MULTITHREADED);
        var mfStarted = false;
        IMFSinkWriter writer = null;
        var streamIndex = 0;
        var recW = 0;
        var recH = 0;
        // Nominal frame duration in 100 ns units; at 30 fps, 10,000,000/30 = 333,333.
        var frameStride = 10_000_000L / _fps;
        var lastTime = -1L;
        var wrote = false;

        try
        {
            MF.Check(MF.MFStartup(MF.MF_VERSION, MF.MFSTARTUP_FULL), "MFStartup");
            mfStarted = true;

            // Blocks until a frame arrives, and ends only after CompleteAdding has been called and
            // the queue is empty, so frames queued before Stop are still written.
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    if (writer == null)
                    {
                        // Clearing the low bit rounds down to even: 1366x769 becomes 1366x768. The
                        // first usable frame fixes the size for the whole file; a 1-pixel frame is
                        // skipped and the next frame tries again.
                        recW = item.Width & ~1; // MFTs require even dimensions
                        recH = item.Height & ~1;
                        if (recW <= 0 || recH <= 0) continue;
                        writer = CreateWriter(recW, recH, out streamIndex);
                        _logger.LogInformation("Recording started: {Path} ({W}x{H} @ {Fps}fps)", FilePath, recW, recH, _fps);
                    }

                    var time = item.TimeHns;
                    // Two frames stamped with the same tick get times t and t+1.
                    if (time <= lastTime) time = lastTime + 1; // keep timestamps strictly increasing
                    lastTime = time;

                    // Every sample gets the nominal duration, whatever the real gap to the next
                    // frame.
                    WriteFrame(writer, streamIndex, item, recW, recH, time, frameStride);
                    wrote = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Recorder failed on a frame; stopping recording");
                    // Leaving the loop ends consumption; the finally block still finalizes the
                    // frames already written.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown outside the per-frame try land here. Because wrote stays false,
            // the finally block removes any file.
            _logger.LogError(ex, "Recorder worker failed to start Media Foundation");
        }
        finally
        {
            try
            {
                // The writer is released after finalizing and before MFShutdown, which runs after
                // it.
                if (writer != null)
                {
                    if (wrote) writer.DoFinalize(); // finalize BEFORE shutdown so the container is valid
                    Marshal.ReleaseComObject(writer);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error finalizing recording");
            }
            if (mfStarted)
            {
                try { MF.MFShutdown(); } catch { }
            }
            if (coInit >= 0)
            {
                try { MF.CoUninitialize(); } catch { }
            }

            if (!wrote)
            {
                // No frame was written: a zero-frame MP4 is unplayable dead weight.
                try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
                _logger.LogInformation("Recording produced no frames: {Path}", FilePath);
            }
            else
            {
                _logger.LogInformation("Recording saved: {Path}", FilePath);
            }
        }
    }

    private IMFSinkWriter CreateWriter(int width, int height, out int streamIndex)
    {
        // The attributes enable hardware transforms and turn off sink-writer throttling, so
        // WriteSample is not held back to pace input.
        MF.Check(MF.MFCreateAttributes(out var attrs, 2), "MFCreateAttributes");
        var hardwareKey = MF.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
        var throttlingKey = MF.MF_SINK_WRITER_DISABLE_THROTTLING;
        attrs.SetUINT32(ref hardwareKey, 1);
        attrs.SetUINT32(ref throttlingKey, 1);
        MF.Check(MF.MFCreateSinkWriterFromURL(FilePath, IntPtr.Zero, attrs, out var writer), "MFCreateSinkWriterFromURL");
        Marshal.ReleaseComObject(attrs);

        // That is 0.1 bit per pixel per frame, clamped to 2–16 Mbit/s. Example: 1920x1080 at 30
        // fps gives 6,220,800; 3840x2160 at 30 fps gives 24,883,200, which is clamped to
        // 16,000,000.
        var bitrate = Math.Clamp((long)((double)width * height * _fps * 0.1), 2_000_000L, 16_000_000L);

        MF.Check(MF.MFCreateMediaType(out var outType), "MFCreateMediaType(out)");
        SetCommonVideo(outType, MF.MFVideoFormat_H264, width, height);
        var bitrateKey = MF.MF_MT_AVG_BITRATE;
        outType.SetUINT32(ref bitrateKey, (int)bitrate);
        // The output stream is declared as H.264 first; the RGB32 input type below is then set on
        // the same stream index.
        MF.Check(writer.AddStream(outType, out streamIndex), "AddStream");
        Marshal.ReleaseComObject(outType);

        MF.Check(MF.MFCreateMediaType(out var inType), "MFCreateMediaType(in)");
        SetCommonVideo(inType, MF.MFVideoFormat_RGB32, width, height);
        var strideKey = MF.MF_MT_DEFAULT_STRIDE;
        // A positive default stride of width*4 marks the input as top-down rows, matching the BGRA
        // buffers.
        inType.SetUINT32(ref strideKey, width * 4);
        MF.Check(writer.SetInputMediaType(streamIndex, inType, null), "SetInputMediaType");
        Marshal.ReleaseComObject(inType);

        // BeginWriting must come after both media types are set, and before any WriteSample.
        MF.Check(writer.BeginWriting(), "BeginWriting");
        return writer;
    }

    private void SetCommonVideo(IMFMediaType type, Guid subtype, int width, int height)
    {
        var majorTypeKey = MF.MF_MT_MAJOR_TYPE;
        var videoType = MF.MFMediaType_Video;
        type.SetGUID(ref majorTypeKey, ref videoType);
        var subtypeKey = MF.MF_MT_SUBTYPE;
        type.SetGUID(ref subtypeKey, ref subtype);
        var interlaceKey = MF.MF_MT_INTERLACE_MODE;
        type.SetUINT32(ref interlaceKey, MF.MFVideoInterlace_Progressive);
        var frameSizeKey = MF.MF_MT_FRAME_SIZE;
        type.SetUINT64(ref frameSizeKey, MF.Pack2((uint)width, (uint)height));
        var frameRateKey = MF.MF_MT_FRAME_RATE;
        type.SetUINT64(ref frameRateKey, MF.Pack2((uint)_fps, 1));
        var aspectKey = MF.MF_MT_PIXEL_ASPECT_RATIO;
        type.SetUINT64(ref aspectKey, MF.Pack2(1, 1));
    }

    private static unsafe void WriteFrame(IMFSinkWriter writer, int streamIndex, FrameItem item,
        int recW, int recH, long timeHns, long durationHns)
    {
        // The buffer always holds a full recW x recH frame, whatever the size of the incoming
        // frame.
        var recStride = recW * 4;
        var bufferSize = recStride * recH;
        MF.Check(MF.MFCreateMemoryBuffer(bufferSize, out var buffer), "MFCreateMemoryBuffer");
        try
        {
            MF.Check(buffer.Lock(out var ptr, out _, out _), "Lock");
            try
            {
                // Larger frames are cropped to their top-left recW x recH region. Example: a
                // 1280x720 frame in a 1920x1080 recording copies 720 rows of 5,120 bytes into
                // 7,680-byte rows.
                var copyW = Math.Min(recW, item.Width);
                var copyH = Math.Min(recH, item.Height);
                var itemStride = item.Width * 4;
                var dst = (byte*)ptr;

                // Frame smaller than the recording: clear first so the uncovered area is black.
                if (copyW < recW || copyH < recH)
                    new Span<byte>(dst, bufferSize).Clear();

                fixed (byte* src = item.Bgra)
                {
                    for (var y = 0; y < copyH; y++)
                        Buffer.MemoryCopy(src + y * itemStride, dst + y * recStride, recStride, copyW * 4);
                }
            }
            finally
            {
                buffer.Unlock();
            }
            // Marks the whole buffer as valid data for the sample.
            MF.Check(buffer.SetCurrentLength(bufferSize), "SetCurrentLength");

            MF.Check(MF.MFCreateSample(out var sample), "MFCreateSample");
            try
            {
                MF.Check(sample.AddBuffer(buffer), "AddBuffer");
                MF.Check(sample.SetSampleTime(timeHns), "SetSampleTime");
                MF.Check(sample.SetSampleDuration(durationHns), "SetSampleDuration");
                MF.Check(writer.WriteSample(streamIndex, sample), "WriteSample");
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    /// <summary>Ends the recording: no more samples accepted; the worker drains, finalizes, and exits.</summary>
    public void Stop()
    {
        // A second call returns at once; _stopped also makes later Push calls return early.
        if (_stopped) return;
        _stopped = true;
        _queue.CompleteAdding();
        // Waits up to 10 seconds for the drain and finalize, then returns even if the worker is
        // still running.
        try { _worker.Join(TimeSpan.FromSeconds(10)); } catch { }
    }

    public void Dispose()
    {
        Stop();
        // The queue is disposed only after Stop, so a late Enqueue sees an exception that it
        // already catches.
        _queue.Dispose();
    }

    /// <summary>
    /// TimeHns is the stopwatch time at enqueue, in 100 ns units.
    /// </summary>
    private sealed record FrameItem(byte[] Bgra, int Width, int Height, long TimeHns);

    // ---- shared filename helpers for recordings and screenshots ----

    public static string BuildOutputPath(string configuredDir, string role, string tag, DateTime utcNow)
        => BuildPath(configuredDir, role, tag, utcNow.ToString("yyyy-MM-dd_HH-mm-ss"), ".mp4");

    /// <summary>
    /// Screenshot stamps include milliseconds, so several screenshots in one second get distinct
    /// names.
    /// </summary>
    public static string BuildScreenshotPath(string configuredDir, string tag, DateTime utcNow)
        => BuildPath(configuredDir, "screenshot", tag, utcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff"), ".png");

    /// <summary>
    /// Any failure, such as being unable to create the directory, returns null instead of throwing.
    /// </summary>
    private static string BuildPath(string configuredDir, string role, string tag, string stamp, string extension)
    {
        try
        {
            // A blank configured directory falls back to a VeldeVia folder under the user's Videos
            // folder.
            var dir = string.IsNullOrWhiteSpace(configuredDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "VeldeVia")
                : configuredDir;
            Directory.CreateDirectory(dir);
            // Only letters and digits are kept: "PC-01" becomes "_PC01", and a tag made only of
            // symbols leaves a lone "_".
            var safeTag = string.IsNullOrWhiteSpace(tag)
                ? string.Empty
                : "_" + new string(tag.Where(char.IsLetterOrDigit).ToArray());
            return Path.Combine(dir, $"VeldeVia_{role}_{stamp}{safeTag}{extension}");
        }
        catch
        {
            return null;
        }
    }
}
