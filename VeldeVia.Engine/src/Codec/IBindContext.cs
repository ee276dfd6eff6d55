/*
 * Declares a COM interface by IID for pinning and binding against a bind context; its methods lack
 * PreserveSig, so failing HRESULTs surface as exceptions.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Codec;

[ComImport]
[Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IBindContext
{
    /// <summary>
    /// UnmanagedType.Bool marshals as a four-byte Win32 BOOL.
    /// </summary>
    void SetPinned([In, MarshalAs(UnmanagedType.Bool)] bool pinned);

    void GetPinned([MarshalAs(UnmanagedType.Bool)] out bool pinned);

    void Attach([In] IBindCtx bindContext);

    void IsBound([MarshalAs(UnmanagedType.Bool)] out bool bound);

    /// <summary>
    /// UnmanagedType.Error passes result to native code as an HRESULT.
    /// </summary>
    void Bind([In, MarshalAs(UnmanagedType.Error)] int result, [In] IBindCtx bindContext, [In] uint effects);
}
