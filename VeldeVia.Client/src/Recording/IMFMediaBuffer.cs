using System;
using System.Runtime.InteropServices;

namespace VeldeVia.Client.Recording;

/// <summary>
/// mfobjects.h IMFMediaBuffer. The methods follow the vtable order up to SetCurrentLength, the
/// last one called, so don't reorder them.
/// </summary>
[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    [PreserveSig] int Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out int pcbCurrentLength);
    [PreserveSig] int SetCurrentLength(int cbCurrentLength);
}
