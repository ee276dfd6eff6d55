/*
 * Declares a COM interface bound by IID to an IUnknown-based vtable, so that a COM object can be
 * cast to it and its six methods called directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Activity;

/// <summary>
/// The member order is the vtable order after IUnknown's three slots, so reordering these methods
/// would call the wrong native entries.
/// </summary>
[ComImport]
[Guid("00000003-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IComHandle
{
    /// <summary>
    /// PreserveSig returns each HRESULT as the int result instead of throwing on failure, so every
    /// caller must check the value itself.
    /// </summary>
    [PreserveSig]
    int Negotiate(ref Guid interfaceId, nint instance, int destinationContext, nint destinationData, int flags, out Guid classId);

    [PreserveSig]
    int NegotiateStatus(ref Guid interfaceId, nint instance, int destinationContext, nint destinationData, int flags, out int size);

    [PreserveSig]
    int Dispatch(nint stream, ref Guid interfaceId, nint instance, int destinationContext, nint destinationData, int flags);

    [PreserveSig]
    int ResolveInterface(nint stream, ref Guid interfaceId, out nint instance);

    [PreserveSig]
    int ReleaseHandle(nint stream);

    [PreserveSig]
    int SetFlags(int reserved);
}
