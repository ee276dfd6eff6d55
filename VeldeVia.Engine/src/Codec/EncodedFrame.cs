/*
 * Holds one encoded frame's packets and metadata, sums their payload size once at construction,
 * and counts references so that OnRelease runs when a Release brings the count to zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codec;

/// <summary>
/// An encoded frame's packets and metadata, shared by reference count;
/// <see cref="OnRelease"/> runs when the last reference is released.
/// </summary>
internal sealed class EncodedFrame
{
    internal double bitrate;
    internal long queuedTicks;
    /// <summary>
    /// Starts at 1 for the creator's reference, and each AddRef needs a matching Release; for
    /// example, one AddRef followed by two Releases reaches 0 on the second.
    /// </summary>
    private int _refCount = 1;

    public EncodedFrame(
        IReadOnlyList<(byte[], int)> packets,
        uint timestamp,
        bool isKeyFrame,
        bool isEnd,
        int flags,
        long captureTicks)
    {
        Packets = packets;
        Timestamp = timestamp;
        IsKeyFrame = isKeyFrame;
        IsEnd = isEnd;
        Flags = flags;
        CaptureTicks = captureTicks;
        // Only the byte array lengths are summed and the int in each pair is ignored, so two
        // 1200-byte payloads give a TotalBytes of 2400.
        long bundleBytes = 0;
        foreach (var (payload, _) in packets)
        {
            bundleBytes += payload.Length;
        }
        TotalBytes = bundleBytes;
    }

    public IReadOnlyList<(byte[], int)> Packets { get; }

    public uint Timestamp { get; }

    public bool IsKeyFrame { get; }

    public bool IsEnd { get; }

    public int Flags { get; }

    public long CaptureTicks { get; }

    /// <summary>sum of all packet payload lengths</summary>
    public long TotalBytes { get; }

    public Action<EncodedFrame>? OnRelease { get; init; }

    internal void AddRef()
    {
        Interlocked.Increment(ref _refCount);
    }

    public void Release()
    {
        // Interlocked.Decrement returns the new count atomically, so among concurrent releasers
        // only the one that sees 0 invokes OnRelease.
        if (Interlocked.Decrement(ref _refCount) == 0)
        {
            OnRelease?.Invoke(this);
        }
    }
}
