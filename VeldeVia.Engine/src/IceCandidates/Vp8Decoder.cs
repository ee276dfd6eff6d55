using System;
using System.Collections.Generic;
using System.Diagnostics;
using FFmpeg.AutoGen;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Protocol;

namespace IceCandidates;

/// <summary>
/// VP8 decoding via FFmpeg, the viewer's half of the FFmpeg encoder pair: each packet comes out as
/// BGRA (with alpha) or BGR pixels in pooled buffers that the frame's owner hands back.
/// </summary>
unsafe internal sealed class Vp8Decoder : IDisposable
{
    private readonly ExactSizeBufferPool pool = new(4);
    private AVCodecContext* codecContext;
    private AVPacket* packet;
    private AVFrame* frame;
    private SwsContext* scaler;
    private bool hasAlpha;
    private double receiveMs;
    private double convertMs;

    public void SetHasAlpha(bool value) => hasAlpha = value;

    /// <summary>The time the last packet took to decode, and to convert to the output layout.</summary>
    public double GetReceiveMs() => receiveMs;

    public double GetConvertMs() => convertMs;

    /// <summary>The decoder keeps no colour statistics of its own; the encoder's side lists them.</summary>
    public IReadOnlyList<(string, RuntimeStatistics)> ListViewers() => [];

    public void ReturnBuffer(byte[] buffer) => pool.Return(buffer);

    public List<(int Width, int Height, byte[] Pixels, bool KeyFrame, int Stride)> DecodePacket(byte[] data)
    {
        var frames = new List<(int, int, byte[], bool, int)>();
        if (codecContext == null)
            Open();

        var clock = Stopwatch.StartNew();
        fixed (byte* bytes = data)
        {
            packet->data = bytes;
            packet->size = data.Length;
            ErrorChecks.ThrowIfFailed(ffmpeg.avcodec_send_packet(codecContext, packet), "avcodec_send_packet(vp8)");
        }

        while (true)
        {
            int received = ffmpeg.avcodec_receive_frame(codecContext, frame);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) break;
            ErrorChecks.ThrowIfFailed(received, "avcodec_receive_frame(vp8)");
            receiveMs = clock.Elapsed.TotalMilliseconds;

            clock.Restart();
            int width = frame->width, height = frame->height;
            int bytesPerPixel = hasAlpha ? 4 : 3;
            var format = hasAlpha ? AVPixelFormat.AV_PIX_FMT_BGRA : AVPixelFormat.AV_PIX_FMT_BGR24;
            scaler = ffmpeg.sws_getCachedContext(scaler, width, height, (AVPixelFormat)frame->format,
                width, height, format, ffmpeg.SWS_POINT, null, null, null);
            int stride = width * bytesPerPixel;
            byte[] pixels = pool.Rent(stride * height);
            fixed (byte* target = pixels)
            {
                var planes = new byte_ptrArray4 { [0] = target };
                var strides = new int_array4 { [0] = stride };
                ffmpeg.sws_scale(scaler, frame->data, frame->linesize, 0, height, planes, strides);
            }
            convertMs = clock.Elapsed.TotalMilliseconds;
            frames.Add((width, height, pixels, (frame->flags & ffmpeg.AV_FRAME_FLAG_KEY) != 0, stride));
            ffmpeg.av_frame_unref(frame);
            clock.Restart();
        }

        return frames;
    }

    private void Open()
    {
        AVCodec* codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_VP8);
        if (codec == null)
            throw new InvalidOperationException("FFmpeg has no VP8 decoder.");
        codecContext = ffmpeg.avcodec_alloc_context3(codec);
        ErrorChecks.ThrowIfFailed(ffmpeg.avcodec_open2(codecContext, codec, null), "avcodec_open2(vp8)");
        packet = ffmpeg.av_packet_alloc();
        frame = ffmpeg.av_frame_alloc();
    }

    public void Dispose()
    {
        if (scaler != null)
        {
            ffmpeg.sws_freeContext(scaler);
            scaler = null;
        }
        if (packet != null)
            fixed (AVPacket** p = &packet) ffmpeg.av_packet_free(p);
        if (frame != null)
            fixed (AVFrame** f = &frame) ffmpeg.av_frame_free(f);
        if (codecContext != null)
            fixed (AVCodecContext** c = &codecContext) ffmpeg.avcodec_free_context(c);
    }
}
