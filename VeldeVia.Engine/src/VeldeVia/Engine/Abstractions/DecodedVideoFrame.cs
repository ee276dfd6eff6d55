using System;
using System.Threading;

namespace VeldeVia.Engine.Abstractions;

/// <summary>
/// A frame of video decoded for the viewer.
/// </summary>
public sealed class DecodedVideoFrame
{
    /// <summary>
    /// The pixel buffer is used as passed in, not copied. Ownership returns through Recycler once
    /// both holders release it.
    /// </summary>
    public DecodedVideoFrame(int width, int height, byte[] pixels, bool isRgb,
        bool corrupt = false, int decodeErrorFlags = 0)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        IsRgb = isRgb;
        Corrupt = corrupt;
        DecodeErrorFlags = decodeErrorFlags;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public bool IsRgb { get; }
    /// <summary>
    /// Set only through the initializer, apart from the constructor. It defaults to 3 when the
    /// caller leaves it unset.
    /// </summary>
    public int BytesPerPixel { get; init; } = 3;

    /// <summary>
    /// <c>true</c> when decode produced visible damage.
    /// </summary>
    public bool Corrupt { get; }

    /// <summary>
    /// The decoder's error flags for this frame, or 0 when none were raised.
    /// </summary>
    public int DecodeErrorFlags { get; }

    /// <summary>
    /// The pipeline's own monotonic decode sequence number, in decode order.
    /// </summary>
    public long DecodeOrder { get; set; }

    /// <summary>
    /// Encoder-side keyframe flag.
    /// </summary>
    public bool IsKeyFrame { get; set; }

    /// <summary>
    /// The RTP media timestamp; 0 when the frame did not come from media.
    /// </summary>
    public uint RtpTimestamp { get; set; }

    /// <summary>Receives <see cref="Pixels"/> back once both holders have released the frame.</summary>
    public Action<byte[]>? Recycler
    {
        // Init-only, so the recycler is fixed once construction ends.
        init => _recycler = value;
    }

    private Action<byte[]>? _recycler;
    /// <summary>
    /// Bit 1 marks Release and bit 2 marks ReleaseByPipeline. The value 3 means both holders have
    /// let go.
    /// </summary>
    private int _releases;

    // ── Lease ──────────────────────────────────────────────────────────────────────
    //
    // The pixel buffer is leased to this frame rather than copied: two holders each
    // release once, and the buffer goes back through Recycler when the last release lands.
    public void Release()
    {
        // A second call from the same holder is ignored, because its bit is already set.
        ReleaseOnce(1);
    }

    /// <summary>Release once; recycle when both holders have released. <paramref name="mask"/> is a 1-bit mask.</summary>
    private void ReleaseOnce(int mask)
    {
        // Retries until the compare-exchange lands, so two threads releasing at once can't lose
        // each other's bit.
        while (true)
        {
            int before = Volatile.Read(ref _releases);
            // This holder has already released, so a repeated call does nothing.
            if ((before & mask) != 0) return;
            int after = before | mask;
            if (Interlocked.CompareExchange(ref _releases, after, before) != before) continue;
            // Only the thread whose exchange turns the value into 3 gets here. Swapping the
            // recycler out for null means it runs at most once. A null recycler leaves the buffer
            // unreturned.
            if (after == 3) Interlocked.Exchange(ref _recycler, null)?.Invoke(Pixels);
            return;
        }
    }

    /// <summary>
    /// Release the pipeline's hold on the pixel buffer.
    /// </summary>
    internal void ReleaseByPipeline()
    {
        // Uses its own bit, separate from Release, so each holder counts once no matter which
        // order they release in.
        ReleaseOnce(2);
    }
}
