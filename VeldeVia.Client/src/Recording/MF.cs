using System;
using System.Runtime.InteropServices;

namespace VeldeVia.Client.Recording;

/// <summary>
/// The Media Foundation and COM entry points, attribute keys and values that
/// <see cref="SessionRecorder"/> uses to write H.264 into an MP4 file (Windows SDK mfapi.h,
/// mfidl.h, mfreadwrite.h, objbase.h).
/// </summary>
internal static class MF
{
    // MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low word.
    public const int MF_VERSION = 0x00020070;
    public const int MFSTARTUP_FULL = 0;
    public const int COINIT_MULTITHREADED = 0x0;
    public const int MFVideoInterlace_Progressive = 2;

    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    // FOURCC 'H264'.
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    // D3DFMT_X8R8G8B8 (22): 32-bit BGRX.
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");

    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");

    [DllImport("ole32.dll")]
    public static extern int CoInitializeEx(IntPtr pvReserved, int dwCoInit);

    [DllImport("ole32.dll")]
    public static extern void CoUninitialize();

    [DllImport("mfplat.dll")]
    public static extern int MFStartup(int version, int dwFlags);

    [DllImport("mfplat.dll")]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    public static extern int MFCreateAttributes(out IMFAttributes ppMFAttributes, int cInitialSize);

    [DllImport("mfreadwrite.dll")]
    public static extern int MFCreateSinkWriterFromURL([MarshalAs(UnmanagedType.LPWStr)] string pwszOutputURL,
        IntPtr pByteStream, IMFAttributes pAttributes, out IMFSinkWriter ppSinkWriter);

    [DllImport("mfplat.dll")]
    public static extern int MFCreateMediaType(out IMFMediaType ppMFType);

    [DllImport("mfplat.dll")]
    public static extern int MFCreateMemoryBuffer(int cbMaxLength, out IMFMediaBuffer ppBuffer);

    [DllImport("mfplat.dll")]
    public static extern int MFCreateSample(out IMFSample ppIMFSample);

    /// <summary>Throws for a failed HRESULT, naming the call that returned it.</summary>
    public static void Check(int hr, string call)
    {
        if (hr < 0) throw new COMException($"{call} failed (0x{hr:X8})", hr);
    }

    /// <summary>Packs two 32-bit values into one UINT64 attribute, the first in the high word (MFSetAttributeSize/Ratio).</summary>
    public static ulong Pack2(uint high, uint low) => ((ulong)high << 32) | low;
}
