/*
 * Rebuilds whole video frames from a run of packet payloads, each of which carries a
 * variable-length descriptor in front of the media bytes. AddPacket measures and parses that
 * descriptor and opens a new frame on a start packet. It appends the media bytes of every accepted
 * packet, and on the marker packet copies the buffer into an AssembledFrame and clears the
 * per-frame state. With continuity tracking on, Classify compares each finished frame with the
 * previous one through picture and TL0 indices and labels breaks. That history carries across
 * frames until Reset.
 */
using System;
using System.Collections.Generic;

namespace Codec;

internal sealed class FrameAssembler
{
    /// <summary>
    /// Labels that Classify puts in AssembledFrame.Integrity: a frame mixing streams or pictures, a
    /// frame after an abandoned base-layer frame, and a frame whose index does not follow the
    /// previous one.
    /// </summary>
    public const string MixedReason = "mixed";
    public const string LostFrameReason = "lostFrame";
    public const string PictureGapReason = "pictureGap";

    /// <summary>
    /// Per-frame state is set by a start packet and cleared by the marker packet; _damaged makes
    /// the frame's Complete false.
    /// </summary>
    private bool _inFrame;
    private bool _damaged;
    private ushort _firstSeq;
    private int _packets;
    private int _repairs;
    private uint _ssrc;
    private int _pictureIdBits;
    private bool _mixed;
    private bool _goldenOnly;
    private bool _goldenRefresh;
    /// <summary>
    /// Carried across frames: set when a new start abandons a base-layer or layer-unknown frame,
    /// and consumed by the next Classify call.
    /// </summary>
    private bool _lostBaseLayer;

    public bool TracksContinuity { get; }

    /// <summary>
    /// Media bytes of the open frame, with descriptors stripped; 64 KiB is only the initial
    /// capacity and the list grows past it.
    /// </summary>
    private readonly List<byte> _data = new(64 * 1024);
    /// <summary>
    /// A value of -1 means the field was absent from the descriptor; _lastPictureId and _lastTl0
    /// hold the previous classified frame's values, or -1 when there is none or continuity was
    /// broken.
    /// </summary>
    private int _pictureId = -1;
    private int _tl0PicIdx = -1;
    private int _temporalId = -1;
    private int _keyIdx = -1;
    private int _lastPictureId = -1;
    private int _lastTl0 = -1;

    public FrameAssembler(bool tracksContinuity = false)
    {
        TracksContinuity = tracksContinuity;
    }

    public long IncompleteFrames { get; private set; }
    public long MarkedFrames { get; private set; }
    public long OrphanPackets { get; private set; }
    public long MalformedPackets { get; private set; }

    public AssembledFrame? AddPacket(ReadOnlySpan<byte> payload, bool marker, bool sequenceGap, ushort sequenceNumber = 0, bool recovered = false, uint ssrc = 0)
    {
        // A negative length, or one past the payload end, counts as malformed and marks the open
        // frame damaged; the frame stays open, so later packets still append.
        int headerLength = GetHeaderLength(payload);
        if (headerLength < 0 || headerLength > payload.Length)
        {
            MalformedPackets++;
            _damaged = true;
            return null;
        }
        // A frame opens only when the start bit (0x10) is set and the partition index (low three
        // bits) is zero; a first byte of 0x90 opens one, 0x91 does not.
        bool start = (payload[0] & 0x10) != 0 && (payload[0] & 0x07) == 0;
        ParseHeader(payload, out var pictureId, out var pictureIdBits, out var tl0PicIdx, out var temporalId);
        if (start)
        {
            // A start while a frame is still open means that frame never saw its marker, and its
            // bytes are dropped. With tracking on it is counted, and if it was base layer or had
            // no temporal id (-1), the next classified frame is flagged as lost.
            if (_inFrame && TracksContinuity)
            {
                IncompleteFrames++;
                if (_temporalId <= 0)
                    _lostBaseLayer = true;
            }
            _data.Clear();
            _inFrame = true;
            _damaged = false;
            _firstSeq = sequenceNumber;
            _packets = 0;
            _repairs = 0;
            _ssrc = ssrc;
            _pictureId = pictureId;
            _pictureIdBits = pictureIdBits;
            _tl0PicIdx = tl0PicIdx;
            _temporalId = temporalId;
            _mixed = false;
            // The key index and golden flags come only from the starting packet.
            ParseFlags(payload, out _keyIdx, out _goldenOnly, out _goldenRefresh);
        }
        else
        {
            if (!_inFrame)
            {
                OrphanPackets++;
                return null; // continuation without a frame start
            }
            // The gap flag only damages continuation packets; on a start packet the damage is
            // reset instead.
            if (sequenceGap)
                _damaged = true;
            if (TracksContinuity)
            {
                // && binds tighter than ||, so a packet is mixed if its SSRC differs, or if it has
                // a picture id that differs; packets without a picture id only need a matching
                // SSRC.
                if (ssrc != _ssrc || pictureId >= 0 && pictureId != _pictureId)
                    _mixed = true;
            }
        }
        // A payload that is exactly its descriptor adds no bytes but still counts as a packet.
        _data.AddRange(payload[headerLength..]);
        _packets++;
        if (recovered) _repairs++;
        if (!marker)
            return null;
        // Classify runs only with tracking on, so MarkedFrames counts frames that got a label.
        string? integrity = TracksContinuity ? Classify() : null;
        if (integrity != null)
            MarkedFrames++;
        // ToArray copies the buffer, so clearing _data below leaves the returned frame intact.
        var frame = new AssembledFrame(
            _data.ToArray(),
            !_damaged,
            _firstSeq,
            _packets,
            _repairs,
            integrity,
            _keyIdx,
            _goldenOnly,
            _goldenRefresh);
        _data.Clear();
        _inFrame = false;
        _damaged = false;
        _packets = 0;
        _repairs = 0;
        _mixed = false;
        return frame;
    }

    /// <summary>
    /// A mixed frame always gets MixedReason. Key frames are never labelled lost or gap. Otherwise
    /// a pending lost base layer beats a picture gap, and the gap check runs only when both this
    /// frame's and the previous picture id are known.
    /// </summary>
    private string? Classify()
    {
        bool lostBaseLayer = _lostBaseLayer;
        _lostBaseLayer = false;
        // A clear low bit in the first media byte marks a key frame; an empty frame counts as
        // non-key.
        bool keyFrame = _data.Count > 0 && (_data[0] & 1) == 0;
        string? integrity = null;
        if (_mixed)
        {
            integrity = MixedReason;
        }
        else if (!keyFrame)
        {
            if (lostBaseLayer)
                integrity = LostFrameReason;
            else if (_pictureId >= 0 && _lastPictureId >= 0 && !IsContinuous())
                integrity = PictureGapReason;
        }
        // Golden-only non-key frames with a picture id advance the history even when labelled.
        // Other labelled frames clear it, so the next frame skips the gap check. Unlabelled frames
        // advance it.
        if (_goldenOnly && !_mixed && !keyFrame && _pictureId >= 0)
        {
            _lastPictureId = _pictureId;
            _lastTl0 = _tl0PicIdx;
        }
        else if (integrity != null)
        {
            _lastPictureId = -1;
            _lastTl0 = -1;
        }
        else
        {
            _lastPictureId = _pictureId;
            _lastTl0 = _tl0PicIdx;
        }
        return integrity;
    }

    /// <summary>
    /// If only one of the two frames has a TL0 index, the result is continuous. With both,
    /// base-layer frames expect the next TL0 and higher layers the same one: after TL0 255,
    /// temporal id 0 expects 0 and temporal id 2 expects 255. Otherwise picture ids wrap at their
    /// width: 127 is followed by 0 with 7 bits, and 0x7FFF by 0 with 15 bits.
    /// </summary>
    private bool IsContinuous()
    {
        bool hasTl0 = _tl0PicIdx >= 0;
        bool hadTl0 = _lastTl0 >= 0;
        if (hasTl0 != hadTl0)
            return true;
        if (hasTl0)
        {
            int expected = _temporalId <= 0 ? _lastTl0 + 1 & 255 : _lastTl0;
            return _tl0PicIdx == expected;
        }
        int mask = _pictureIdBits == 7 ? 0x7F : 0x7FFF;
        return _pictureId == (_lastPictureId + 1 & mask);
    }

    /// <summary>
    /// Drops the open frame and the continuity history, so the next frame is not gap-checked; the
    /// counters are kept.
    /// </summary>
    public void Reset()
    {
        _data.Clear();
        _inFrame = false;
        _damaged = false;
        _mixed = false;
        _lostBaseLayer = false;
        _lastPictureId = -1;
        _lastTl0 = -1;
    }

    /// <summary>
    /// Reads fields only when bit 0x80 of the first byte is set, walking the flags byte in order:
    /// 0x80 picture id, 0x40 TL0, 0x20 temporal id. It stops at the first field that would read
    /// past the end, which leaves that field and the later ones at -1.
    /// </summary>
    internal static void ParseHeader(ReadOnlySpan<byte> payload, out int pictureId, out int pictureIdBits, out int tl0PicIdx, out int temporalId)
    {
        pictureId = -1;
        pictureIdBits = 0;
        tl0PicIdx = -1;
        temporalId = -1;
        if (payload.Length < 2 || (payload[0] & 0x80) == 0)
            return;

        byte flags = payload[1];
        int offset = 2;
        if ((flags & 0x80) != 0)
        {
            if (payload.Length <= offset)
                return;
            if ((payload[offset] & 0x80) != 0)
            {
                if (payload.Length <= offset + 1)
                    return;
                // The top bit of the first byte selects 15 bits: bytes 0x81 0x23 give (0x01 << 8)
                // | 0x23 = 291.
                pictureId = (payload[offset] & 0x7F) << 8 | payload[offset + 1];
                pictureIdBits = 15;
                offset += 2;
            }
            else
            {
                pictureId = payload[offset] & 0x7F;
                pictureIdBits = 7;
                offset++;
            }
        }
        if ((flags & 0x40) != 0)
        {
            if (payload.Length <= offset)
                return;
            tl0PicIdx = payload[offset];
            offset++;
        }
        if ((flags & 0x20) != 0)
        {
            if (payload.Length <= offset)
                return;
            // The temporal id is the top two bits of the byte.
            temporalId = payload[offset] >> 6 & 3;
        }
    }

    /// <summary>
    /// Fills the outputs only when flag 0x10 is set. It skips the picture id and TL0 bytes to reach
    /// the shared temporal/key byte, whose low five bits are the key index; the golden flags are
    /// bits 0x08 and 0x04 of the flags byte.
    /// </summary>
    internal static void ParseFlags(ReadOnlySpan<byte> payload, out int keyIdx, out bool goldenOnly, out bool goldenRefresh)
    {
        keyIdx = -1;
        goldenOnly = false;
        goldenRefresh = false;
        if (payload.Length < 2 || (payload[0] & 0x80) == 0)
            return;

        byte flags = payload[1];
        if ((flags & 0x10) == 0)
            return;
        int offset = 2;
        if ((flags & 0x80) != 0)
        {
            if (payload.Length <= offset)
                return;
            offset += (payload[offset] & 0x80) != 0 ? 2 : 1;
        }
        if ((flags & 0x40) != 0)
            offset++;
        if (payload.Length <= offset)
            return;
        keyIdx = payload[offset] & 31;
        goldenOnly = (flags & 0x08) != 0;
        goldenRefresh = (flags & 0x04) != 0;
    }

    /// <summary>
    /// Returns the descriptor size, or -1 when the payload is too short. Without bit 0x80 the size
    /// is 1. With it, the size is 2, plus 1 or 2 for the picture id, 1 for TL0 and 1 if flag 0x20
    /// or 0x10 is set. For bytes 0x90 0xC0 0x81 the size is 2 + 2 + 1 = 5.
    /// </summary>
    internal static int GetHeaderLength(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 1)
            return -1;
        if ((payload[0] & 0x80) == 0)
            return 1;
        if (payload.Length < 2)
            return -1;

        byte flags = payload[1];
        int offset = 2;
        if ((flags & 0x80) != 0)
        {
            if (payload.Length <= offset)
                return -1;
            offset += (payload[offset] & 0x80) != 0 ? 2 : 1;
        }
        if ((flags & 0x40) != 0)
            offset++;
        if ((flags & 0x20) != 0 || (flags & 0x10) != 0)
            offset++;
        return offset <= payload.Length ? offset : -1;
    }

    /// <summary>
    /// Complete is false when a gap or a malformed packet hit the open frame after its start;
    /// FirstSeq is the start packet's sequence number, Repairs counts packets passed as recovered,
    /// and Integrity is a reason label or null.
    /// </summary>
    public readonly record struct AssembledFrame(
        byte[] Data,
        bool Complete,
        ushort FirstSeq,
        int Packets,
        int Repairs,
        string? Integrity = null,
        int KeyIdx = -1,
        bool GoldenOnly = false,
        bool GoldenRefresh = false);
}
