using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Services;

/// <summary>
/// The quick paste gesture: a middle click with Ctrl held, anywhere on the desktop. A low-level
/// mouse hook sees it, keeps the click from the window under the pointer and raises
/// <see cref="Requested"/> with the foreground window. The hook runs on the thread that enabled it,
/// which must pump messages (the UI thread).
/// </summary>
public sealed class QuickPasteMouseHook : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MBUTTONUP = 0x0208;
    private const int VK_CONTROL = 0x11;

    private readonly ILogger _logger;
    private readonly HookProc _proc;
    private IntPtr _hook;
    private bool _swallowUp;

    public QuickPasteMouseHook(ILogger logger)
    {
        _logger = logger;
        _proc = OnMouse;
    }

    /// <summary>Raised with the foreground window when the gesture is made.</summary>
    public event Action<IntPtr>? Requested;

    public void SetEnabled(bool enabled)
    {
        if (enabled == (_hook != IntPtr.Zero))
            return;
        if (!enabled)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            return;
        }
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == IntPtr.Zero)
            _logger.LogWarning("Quick paste: the mouse hook could not be set (error {Error})", Marshal.GetLastWin32Error());
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            if (message == WM_MBUTTONDOWN && GetAsyncKeyState(VK_CONTROL) < 0)
            {
                _swallowUp = true;
                Requested?.Invoke(GetForegroundWindow());
                return 1;
            }
            if (message == WM_MBUTTONUP && _swallowUp)
            {
                _swallowUp = false;
                return 1;
            }
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    public void Dispose() => SetEnabled(false);

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
}
