using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Models;

namespace Signaling;

/// <summary>
/// Injects viewer input on the Windows desktop with SendInput. Pointer positions arrive
/// normalized (0..1) to the shared monitor and are placed on it within the virtual screen; buttons
/// follow the viewer's numbering (0 left, 1 middle, 2 right), keys are Windows virtual-key codes.
/// </summary>
internal sealed class InputSimulator : IInputSimulator
{
    private readonly ILogger _logger;
    private string? _device;
    private bool _refused;

    public InputSimulator(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>True once SendInput starts refusing events (a window running as administrator has the input), false once it takes them again.</summary>
    public event Action<bool>? InputBlockedChanged;

    public void SetMonitor(string deviceName) => _device = deviceName;

    public void ProcessInputEvent(InputEventDto inputEvent)
    {
        try
        {
            Inject(inputEvent);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogDebug("No desktop to inject {Type} into", inputEvent.EventType);
        }
    }

    private void Inject(InputEventDto inputEvent)
    {
        INPUT? input = inputEvent.EventType switch
        {
            InputEventType.MouseMove => Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, inputEvent),
            InputEventType.MouseDown => Mouse(ButtonFlag(inputEvent.Button, down: true) | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, inputEvent),
            InputEventType.MouseUp => Mouse(ButtonFlag(inputEvent.Button, down: false) | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, inputEvent),
            InputEventType.MouseWheel => Wheel(inputEvent.Delta),
            InputEventType.KeyDown => Key((ushort)inputEvent.KeyCode, 0),
            InputEventType.KeyUp => Key((ushort)inputEvent.KeyCode, KEYEVENTF_KEYUP),
            _ => null,
        };
        if (input is not { } one)
        {
            _logger.LogDebug("Input {Type} is not injected here", inputEvent.EventType);
            return;
        }
        bool refused = SendInput(1, new[] { one }, Marshal.SizeOf<INPUT>()) != 1;
        if (refused)
            _logger.LogDebug("SendInput refused {Type} (error {Error})", inputEvent.EventType, Marshal.GetLastWin32Error());
        else
            _logger.LogTrace("Injected {Type}", inputEvent.EventType);
        if (refused != _refused)
        {
            _refused = refused;
            InputBlockedChanged?.Invoke(refused);
        }
    }

    private static uint ButtonFlag(int button, bool down) => button switch
    {
        1 => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
        2 => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
        _ => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
    };

    /// <summary>
    /// A mouse input at the event's normalized point on the shared monitor, expressed in the
    /// 0..65535 space of the whole virtual screen.
    /// </summary>
    private INPUT Mouse(uint flags, InputEventDto inputEvent)
    {
        var (left, top, width, height) = MonitorArea();
        int virtualLeft = GetSystemMetrics(SM_XVIRTUALSCREEN);
        int virtualTop = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int virtualWidth = Math.Max(1, GetSystemMetrics(SM_CXVIRTUALSCREEN));
        int virtualHeight = Math.Max(1, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        double x = left + Math.Clamp(inputEvent.X, 0d, 1d) * (width - 1);
        double y = top + Math.Clamp(inputEvent.Y, 0d, 1d) * (height - 1);
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new INPUTUNION { mi = new MOUSEINPUT
            {
                dx = (int)Math.Round((x - virtualLeft) * 65535d / Math.Max(1, virtualWidth - 1)),
                dy = (int)Math.Round((y - virtualTop) * 65535d / Math.Max(1, virtualHeight - 1)),
                dwFlags = flags,
            } },
        };
    }

    private (int Left, int Top, int Width, int Height) MonitorArea()
    {
        IReadOnlyList<MonitorInfo> monitors = ScreenCaptureService.EnumerateMonitors();
        MonitorInfo? monitor = monitors.FirstOrDefault(m => string.Equals(m.DeviceName, _device, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.IsPrimary);
        if (monitor != null)
            return (monitor.X, monitor.Y, monitor.Width, monitor.Height);
        return (0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
    }

    private static INPUT Wheel(int delta)
        => new() { type = INPUT_MOUSE, u = new INPUTUNION { mi = new MOUSEINPUT { mouseData = delta, dwFlags = MOUSEEVENTF_WHEEL } } };

    private static INPUT Key(ushort virtualKey, uint flags)
        => new() { type = INPUT_KEYBOARD, u = new INPUTUNION { ki = new KEYBDINPUT { wVk = virtualKey, dwFlags = flags } } };

    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001;
    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    private const uint MOUSEEVENTF_LEFTUP = 0x0004;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    private const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    private const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const int SM_XVIRTUALSCREEN = 76;
    private const int SM_YVIRTUALSCREEN = 77;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
