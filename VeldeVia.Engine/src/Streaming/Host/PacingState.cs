using System.Diagnostics;
using Codec;
using VeldeVia.Shared.Helpers;

namespace Streaming.Host;

/// <summary>
/// One frame's send to its viewers: who gets it, which of them failed on the way, its RTP
/// timestamp, the bytes sent so far, how long its packets stay cached for repair, and the clock,
/// waiter and stop handle the paced send waits on.
/// </summary>
internal struct PacingState
{
    public WebRtcSession[] Viewers;

    /// <summary>Per viewer: its send failed earlier in this frame. Null sends only to connected peers.</summary>
    public bool[]? Flags;

    /// <summary>The frame's RTP timestamp.</summary>
    public uint Index;

    /// <summary>Bytes sent so far.</summary>
    public long Start;

    /// <summary>The tick until which the frame's packets are kept for repair.</summary>
    public long Deadline;

    public Stopwatch Clock;

    public PrecisionWaiter? Waiter;

    public WaitHandle? Handle;
}
