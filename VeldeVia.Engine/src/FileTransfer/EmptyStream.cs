/*
 * Gives COM callers a stream with no content. Its methods either report zero through whichever
 * optional out pointers are non-null or do nothing, and writing raises a COMException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Codec;

namespace FileTransfer;

/// <summary>
/// An always-empty, read-only IStream. Reads return no bytes, the reported size is
/// zero and every clone is empty as well.
/// </summary>
internal sealed class EmptyStream : FreeThreadedMarshalerBase, IStream
{
    /// <summary>
    /// The caller's buffer is never touched; only the byte count is written.
    /// </summary>
    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, 0);
    }
    /// <summary>
    /// The position reported is zero whatever offset or origin is asked for.
    /// </summary>
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, 0);
    }
    public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        => pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = 0 };
    public void Clone(out IStream ppstm) => ppstm = new EmptyStream();
    /// <summary>
    /// Writing always throws, which is the one way this stream refuses a caller.
    /// </summary>
    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new COMException("read-only", -2147467259);
    /// <summary>
    /// Size, commit, revert and lock calls succeed without effect.
    /// </summary>
    public void SetSize(long libNewSize) { }
    /// <summary>
    /// Nothing reaches the target stream; both counts report zero.
    /// </summary>
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
    {
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, 0);
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, 0);
    }
    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) { }
    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
}
