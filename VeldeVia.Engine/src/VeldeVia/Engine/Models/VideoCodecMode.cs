namespace VeldeVia.Engine.Models;

/// <summary>
/// The video codec family the host uses for the next call.
/// </summary>
public enum VideoCodecMode
{
    /// <summary>Host-side environment decision; resolves to a concrete codec.</summary>
    Auto = 0,
    H264 = 1,
    Vp8 = 2
}
