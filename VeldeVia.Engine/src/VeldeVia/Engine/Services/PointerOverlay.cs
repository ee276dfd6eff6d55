using System.Runtime.InteropServices;

namespace VeldeVia.Engine.Services;

/// <summary>
/// One reading of the host's own cursor: its screen position, whether it shows, and its shape id
/// (0 when unknown).
/// </summary>
internal readonly struct HostCursorReading
{
    private readonly int x;
    private readonly int y;
    private readonly bool visible;
    private readonly int shapeId;

    public HostCursorReading(int x, int y, bool visible, int shapeId)
    {
        this.x = x;
        this.y = y;
        this.visible = visible;
        this.shapeId = shapeId;
    }

    public int X() => x;
    public int Y() => y;
    public bool IsVisible() => visible;
    public int ShapeId() => shapeId;
}

/// <summary>
/// Reads the host cursor from the desktop this process runs on, for sharing pointers when the
/// capture agent reports none.
/// </summary>
internal sealed class PointerOverlay : IDisposable
{
    private const int CURSOR_SHOWING = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);

    private bool disposed;

    /// <summary>The cursor now; a hidden cursor at (0,0) when it cannot be read.</summary>
    public HostCursorReading ReadCursor()
    {
        if (disposed)
            return new HostCursorReading(0, 0, false, 0);
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref info))
            return new HostCursorReading(0, 0, false, 0);
        return new HostCursorReading(info.ptScreenPos.X, info.ptScreenPos.Y, (info.flags & CURSOR_SHOWING) != 0, (int)info.hCursor);
    }

    public void Dispose() => disposed = true;
}
