/*
 * Serves remote files to a paste or drop target through COM. GetData and QueryGetData match a
 * request by registered clipboard format id together with the medium bit. The descriptor list,
 * drop effect and zone origin go out as HGLOBALs, while file content goes out as an IStream taken
 * from the loader for the requested index. EnumFormatEtc advertises the same four formats, while
 * SetData, GetDataHere and the advise calls store or support nothing. The IBindContext members
 * only record two flags.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Codec;
using VeldeVia.Shared.Models;

namespace FileTransfer;

/// <summary>
/// A read-only COM <see cref="IDataObject"/> that publishes remote clipboard files
/// (CF_HDROP is not offered).
/// Applications paste the files by reading <c>FileGroupDescriptorW</c> and one
/// <c>FileContents</c> IStream per descriptor. Each content stream is requested
/// from the stream loader only when a destination asks for it.
/// </summary>
internal sealed class FileDataObject : FreeThreadedMarshalerBase, IDataObject, IBindContext
{
    /// <summary>
    /// Raw TYMED values for MakeFormat; they match the TYMED enum members that GetData tests.
    /// </summary>
    private const int TYMED_HGLOBAL = 1;
    private const int TYMED_ISTREAM = 4;

    private readonly IReadOnlyList<RemoteFileDescriptor> _files;
    private readonly Func<int, IStream> _streamLoader;
    /// <summary>
    /// Null when no origin was given; otherwise the trimmed origin with a custom scheme prefix,
    /// served for the ZoneIdentifier format.
    /// </summary>
    private readonly string? _zoneOrigin;
    /// <summary>
    /// Set by Attach, cleared by Bind, and reported by IsBound.
    /// </summary>
    private bool _isAsync;

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    /// <summary>
    /// The format ids are cast to short because FORMATETC.cfFormat is short; registered ids lie at
    /// 0xC000 or above and so become negative, but both sides of each comparison are cast the same
    /// way.
    /// </summary>
    private readonly short _cfDescriptor = (short)NativeMethods.RegisterClipboardFormat("FileGroupDescriptorW");
    private readonly short _cfContents = (short)NativeMethods.RegisterClipboardFormat("FileContents");
    private readonly short _cfPreferred = (short)NativeMethods.RegisterClipboardFormat("Preferred DropEffect");
    private readonly short _cfZoneId = (short)NativeMethods.RegisterClipboardFormat("ZoneIdentifier");

    /// <summary>
    /// Starts true and is round-tripped by SetPinned and GetPinned.
    /// </summary>
    private bool _async = true;

    public FileDataObject(IReadOnlyList<RemoteFileDescriptor> files, Func<int, IStream> streamLoader, string? origin = null)
    {
        _files = files;
        _streamLoader = streamLoader;
        _zoneOrigin = string.IsNullOrWhiteSpace(origin)
            ? null
            : "veldevia://" + origin.Trim();
    }

    /// <summary>
    /// Each branch needs both the format id and its medium bit; anything else throws
    /// DV_E_FORMATETC. A null pUnkForRelease leaves freeing the HGLOBAL or releasing the stream to
    /// the receiver.
    /// </summary>
    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        medium = default;
        if (format.cfFormat == _cfDescriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            // The descriptor is rebuilt from the file list on every request, as name, size and
            // directory flag per entry.
            medium.unionmember = NativeMethods.BuildFileGroupDescriptor(_files.Select(f => (f.Name, f.Size, f.IsDirectory)).ToList());
            medium.pUnkForRelease = null;
        }
        else if (format.cfFormat == _cfPreferred && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = NativeMethods.AllocGlobal(NativeMethods.DROPEFFECT_COPY);
            medium.pUnkForRelease = null;
        }
        else if (format.cfFormat == _cfZoneId && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = NativeMethods.AllocGlobal(_zoneOrigin);
            medium.pUnkForRelease = null;
        }
        else if (format.cfFormat == _cfContents && (format.tymed & TYMED.TYMED_ISTREAM) != 0)
        {
            // lindex picks the descriptor entry and must lie in 0..Count-1: with three files,
            // lindex 3 throws DV_E_LINDEX. The loader runs on every request, so asking twice loads
            // twice.
            var index = format.lindex;
            if (index < 0 || index >= _files.Count)
                throw new COMException("bad lindex", NativeMethods.DV_E_LINDEX);
            var stream = _streamLoader(index);
            medium.tymed = TYMED.TYMED_ISTREAM;
            // Hand OLE its own reference (COM interop creates and refcounts it).
            medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
            medium.pUnkForRelease = null;
        }
        else
        {
            throw new COMException("unsupported format", NativeMethods.DV_E_FORMATETC);
        }
    }

    /// <summary>
    /// These checks mirror GetData's branches; a format added there must also be added here and in
    /// EnumFormatEtc.
    /// </summary>
    public int QueryGetData(ref FORMATETC format)
    {
        if (format.cfFormat == _cfDescriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) return NativeMethods.S_OK;
        if (format.cfFormat == _cfPreferred && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) return NativeMethods.S_OK;
        if (format.cfFormat == _cfContents && (format.tymed & TYMED.TYMED_ISTREAM) != 0) return NativeMethods.S_OK;
        if (format.cfFormat == _cfZoneId && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) return NativeMethods.S_OK;
        return NativeMethods.DV_E_FORMATETC;
    }

    /// <summary>
    /// Only the get direction is enumerated; each format uses lindex -1, so the contents entry
    /// stands for every file.
    /// </summary>
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET)
            throw new COMException("only GET supported", NativeMethods.E_NOTIMPL);
        return new FormatEnumerator(new[]
        {
            MakeFormat(_cfDescriptor, TYMED_HGLOBAL, -1),
            MakeFormat(_cfContents, TYMED_ISTREAM, -1),
            MakeFormat(_cfPreferred, TYMED_HGLOBAL, -1),
            MakeFormat(_cfZoneId, TYMED_HGLOBAL, -1),
        });
    }

    private static FORMATETC MakeFormat(short cf, int tymed, int lindex) => new()
    {
        cfFormat = cf,
        dwAspect = DVASPECT.DVASPECT_CONTENT,
        lindex = lindex,
        ptd = IntPtr.Zero,
        tymed = (TYMED)tymed,
    };

    public void SetPinned(bool doAsync) => _async = doAsync;
    public void GetPinned(out bool doAsync) => doAsync = _async;
    /// <summary>
    /// Attach raises the flag and Bind clears it; IsBound reports it.
    /// </summary>
    public void Attach(IBindCtx pBC) => _isAsync = true;
    public void IsBound(out bool pfInAsyncOp) => pfInAsyncOp = _isAsync;
    public void Bind(int hResult, IBindCtx pBC, uint dwEffects) => _isAsync = false;

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        => throw new COMException("not supported", NativeMethods.E_NOTIMPL);

    /// <summary>
    /// The copy with its target device cleared is returned, yet the result is E_NOTIMPL.
    /// </summary>
    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        formatOut = formatIn;
        formatOut.ptd = IntPtr.Zero;
        return NativeMethods.E_NOTIMPL;
    }

    /// <summary>
    /// Nothing is stored; when release is true the medium belongs to this object, so it is freed
    /// here.
    /// </summary>
    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
    {
        if (release)
            ReleaseStgMedium(ref medium);
    }

    /// <summary>
    /// No advise connection is made; the cookie is 0.
    /// </summary>
    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return NativeMethods.OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int connection)
        => Marshal.ThrowExceptionForHR(NativeMethods.OLE_E_ADVISENOTSUPPORTED);

    public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        enumAdvise = null!;
        return NativeMethods.OLE_E_ADVISENOTSUPPORTED;
    }

    /// <summary>
    /// A cursor over a fixed array; Clone shares the array and copies the current position.
    /// </summary>
    private sealed class FormatEnumerator : IEnumFORMATETC
    {
        private readonly FORMATETC[] _formats;
        private int _index;

        public FormatEnumerator(FORMATETC[] formats, int index = 0)
        {
            _formats = formats;
            _index = index;
        }

        /// <summary>
        /// Copies up to celt entries, returning S_FALSE when fewer come back: with four formats at
        /// index 3, asking for 2 fetches 1. pceltFetched may be null or empty.
        /// </summary>
        public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            var fetched = 0;
            for (; fetched < celt && _index < _formats.Length; fetched++)
            {
                rgelt[fetched] = _formats[_index];
                _index++;
            }
            if (pceltFetched is { Length: > 0 })
                pceltFetched[0] = fetched;
            return fetched == celt ? NativeMethods.S_OK : NativeMethods.S_FALSE;
        }

        /// <summary>
        /// The cursor advances even past the end; S_FALSE comes only once it passes the length.
        /// From index 3 with four formats, Skip(1) gives S_OK and Skip(2) gives S_FALSE.
        /// </summary>
        public int Skip(int celt)
        {
            _index += celt;
            return _index > _formats.Length ? NativeMethods.S_FALSE : NativeMethods.S_OK;
        }

        public int Reset()
        {
            _index = 0;
            return NativeMethods.S_OK;
        }

        public void Clone(out IEnumFORMATETC newEnum) => newEnum = new FormatEnumerator(_formats, _index);
    }
}
