using System.Runtime.InteropServices;
using AgentPipeClient;

namespace VeldeVia.Engine.Services;

/// <summary>
/// What lies under a screen point, for the input rules: Value0 anything else (or unknown),
/// Value1 a window of this app, Value2 the host's viewer panel (marked with
/// <see cref="HostWindowMarkers.ViewerPanel"/> as a window property).
/// </summary>
internal static class PointerPositionFactory
{
    private const uint GA_ROOT = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetProp(IntPtr hWnd, string lpString);

    public static TaskKind Unknown() => TaskKind.Value0;

    public static TaskKind At(int x, int y)
    {
        try
        {
            IntPtr window = WindowFromPoint(new POINT { X = x, Y = y });
            if (window == IntPtr.Zero) return TaskKind.Value0;
            IntPtr root = GetAncestor(window, GA_ROOT);
            if (root == IntPtr.Zero) root = window;
            GetWindowThreadProcessId(root, out uint processId);
            if (processId != (uint)Environment.ProcessId) return TaskKind.Value0;
            return GetProp(root, HostWindowMarkers.ViewerPanel) != IntPtr.Zero ? TaskKind.Value2 : TaskKind.Value1;
        }
        catch (DllNotFoundException)
        {
            return TaskKind.Value0;
        }
    }
}
