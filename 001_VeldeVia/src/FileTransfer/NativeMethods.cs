using System.Collections.Generic;
using System.Runtime.InteropServices;
using VeldeVia.Shared.Models;

namespace FileTransfer;

/// <summary>The Win32 clipboard and OLE helpers behind <see cref="FileDataObject"/>.</summary>
internal static class NativeMethods
{
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int DV_E_FORMATETC = unchecked((int)0x80040064);
    public const int DV_E_LINDEX = unchecked((int)0x80040068);
    public const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
    public const int DROPEFFECT_COPY = 1;

    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;
    private const int FD_ATTRIBUTES = 0x00000004;
    private const int FD_FILESIZE = 0x00000040;
    private const int FD_PROGRESSUI = 0x00004000;
    private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const int FILE_ATTRIBUTE_NORMAL = 0x80;

    // FILEDESCRIPTORW: dwFlags, clsid, sizel, pointl, dwFileAttributes, three FILETIMEs,
    // nFileSizeHigh, nFileSizeLow, then cFileName[MAX_PATH].
    private const int DescriptorSize = 592;
    private const int AttributesOffset = 36;
    private const int SizeHighOffset = 64;
    private const int NameOffset = 72;
    private const int MaxPath = 260;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterClipboardFormat(string format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr handle);

    /// <summary>A FILEGROUPDESCRIPTORW for the files, in their order; names may hold a folder path.</summary>
    public static IntPtr BuildFileGroupDescriptor(IReadOnlyList<RemoteFileDescriptor> files)
    {
        return Fill(4 + DescriptorSize * files.Count, block =>
        {
            Marshal.WriteInt32(block, files.Count);
            for (int i = 0; i < files.Count; i++)
            {
                IntPtr entry = block + 4 + DescriptorSize * i;
                var file = files[i];
                Marshal.WriteInt32(entry, FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI);
                Marshal.WriteInt32(entry + AttributesOffset, file.IsDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL);
                long size = file.IsDirectory ? 0 : file.Size;
                Marshal.WriteInt32(entry + SizeHighOffset, (int)(size >> 32));
                Marshal.WriteInt32(entry + SizeHighOffset + 4, (int)(size & 0xFFFFFFFF));
                var name = file.Name.Length < MaxPath ? file.Name : file.Name[..(MaxPath - 1)];
                Marshal.Copy(name.ToCharArray(), 0, entry + NameOffset, name.Length);
            }
        });
    }

    /// <summary>A DWORD in global memory.</summary>
    public static IntPtr AllocGlobal(int value) => Fill(4, block => Marshal.WriteInt32(block, value));

    /// <summary>A NUL-terminated UTF-16 string in global memory; null gives an empty one.</summary>
    public static IntPtr AllocGlobal(string? text)
    {
        text ??= string.Empty;
        return Fill((text.Length + 1) * 2, block => Marshal.Copy(text.ToCharArray(), 0, block, text.Length));
    }

    private static IntPtr Fill(int bytes, Action<IntPtr> write)
    {
        IntPtr handle = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)bytes);
        if (handle == IntPtr.Zero)
            throw new OutOfMemoryException();
        IntPtr block = GlobalLock(handle);
        try
        {
            write(block);
        }
        finally
        {
            GlobalUnlock(handle);
        }
        return handle;
    }
}
