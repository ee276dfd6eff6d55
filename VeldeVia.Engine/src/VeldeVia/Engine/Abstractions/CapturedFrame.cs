using System;

namespace VeldeVia.Engine.Abstractions;

public enum VideoPixelFormat
{
    Unknown,
    Bgra,
    I420
}

/// <summary>
/// One frame from screen capture. The frame's Format says how Data is laid out.
/// </summary>
public sealed class CapturedFrame
{
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null, so readers can take Length without a null check.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public VideoPixelFormat Format { get; set; }

    /// <summary>
    /// <c>true</c> when capture produced no new pixels this cycle and is repeating the
    /// previous frame.
    /// </summary>
    public bool IsRepeat { get; set; }
}
