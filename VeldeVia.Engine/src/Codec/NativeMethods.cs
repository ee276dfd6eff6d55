using System.Runtime.InteropServices;
using System.Text;

namespace Codec;

/// <summary>
/// Win32 clipboard and OLE calls and result codes for publishing remote files to the shell.
/// </summary>
internal static class NativeMethods
{
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
    public const int DV_E_FORMATETC = unchecked((int)0x80040064);
    public const int DV_E_LINDEX = unchecked((int)0x80040068);
    public const int DROPEFFECT_COPY = 1;

    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;

    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    private const int FileDescriptorSize = 592;
    private const int FileNameOffset = 72;
    private const int FD_ATTRIBUTES = 0x4;
    private const int FD_FILESIZE = 0x40;
    private const int FD_PROGRESSUI = 0x4000;
    private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const int FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// A FILEGROUPDESCRIPTORW block in a movable global: the item count, then one FILEDESCRIPTORW
    /// per file with its attributes, size and name (relative path, at most 259 characters).
    /// </summary>
    public static IntPtr BuildFileGroupDescriptor(IReadOnlyList<(string Name, long Size, bool IsDirectory)> files)
    {
        var block = new byte[4 + files.Count * FileDescriptorSize];
        BitConverter.TryWriteBytes(block.AsSpan(0), files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            var span = block.AsSpan(4 + i * FileDescriptorSize, FileDescriptorSize);
            var (name, size, isDirectory) = files[i];
            BitConverter.TryWriteBytes(span, FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI);
            BitConverter.TryWriteBytes(span.Slice(36), isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL);
            BitConverter.TryWriteBytes(span.Slice(64), (uint)(size >> 32));
            BitConverter.TryWriteBytes(span.Slice(68), (uint)size);
            string fileName = name.Length > 259 ? name[..259] : name;
            Encoding.Unicode.GetBytes(fileName, span.Slice(FileNameOffset));
        }
        return AllocGlobal(block);
    }

    /// <summary>A movable global block holding one DWORD, such as a drop effect.</summary>
    public static IntPtr AllocGlobal(int value)
        => AllocGlobal(BitConverter.GetBytes(value));

    /// <summary>A movable global block holding the text as NUL-terminated UTF-16; null gives an empty string.</summary>
    public static IntPtr AllocGlobal(string? text)
        => AllocGlobal(Encoding.Unicode.GetBytes((text ?? "") + "\0"));

    private static IntPtr AllocGlobal(byte[] bytes)
    {
        IntPtr handle = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)bytes.Length);
        if (handle == IntPtr.Zero)
            throw new OutOfMemoryException("GlobalAlloc failed");
        IntPtr target = GlobalLock(handle);
        try { Marshal.Copy(bytes, 0, target, bytes.Length); }
        finally { GlobalUnlock(handle); }
        return handle;
    }
}
