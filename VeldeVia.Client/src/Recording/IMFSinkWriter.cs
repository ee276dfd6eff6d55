using System;
using System.Runtime.InteropServices;

namespace VeldeVia.Client.Recording;

/// <summary>
/// mfreadwrite.h IMFSinkWriter. The methods follow the vtable order up to Finalize (DoFinalize
/// here, as C# reserves the name), the last one called, so don't reorder them.
/// </summary>
[ComImport]
[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSinkWriter
{
    [PreserveSig] int AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex);
    [PreserveSig] int SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, IMFAttributes? pEncodingParameters);
    [PreserveSig] int BeginWriting();
    [PreserveSig] int WriteSample(int dwStreamIndex, IMFSample pSample);
    [PreserveSig] int SendStreamTick(int dwStreamIndex, long llTimestamp);
    [PreserveSig] int PlaceMarker(int dwStreamIndex, IntPtr pvContext);
    [PreserveSig] int NotifyEndOfSegment(int dwStreamIndex);
    [PreserveSig] int Flush(int dwStreamIndex);
    [PreserveSig] int DoFinalize();
}
