using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Models;

namespace Signaling;

/// <summary>
/// The host's capture source. It captures the Windows desktop itself (GDI, one BGRA frame per
/// interval of the chosen area) and passes on the I420 frames a user-session capture agent feeds
/// it; while agent frames arrive, its own capture stands aside. It also keeps the monitors, modes
/// and capture geometry it is told about when it can't enumerate the desktop itself.
/// </summary>
internal sealed partial class ScreenCaptureService : IScreenCaptureService
{
    /// <summary>Agent frames newer than this keep the service's own capture idle.</summary>
    private const long AgentFreshMs = 1000;

    private readonly ILogger _logger;
    private readonly object _gate = new();
    private IReadOnlyList<MonitorInfo>? _sessionMonitors;
    private IReadOnlyList<(int Width, int Height)>? _sessionModes;
    private (int Width, int Height) _currentResolution;
    private CaptureRect? _geometry;
    private string? _device;
    private int _targetFps = 30;
    private long _lastFrameTick;
    private long _lastAgentTick;
    private CancellationTokenSource? _loop;

    public ScreenCaptureService(ILogger<ScreenCaptureService> logger)
    {
        _logger = logger;
    }

    public bool IsCapturing => _loop != null;

    public int TargetFps
    {
        get => _targetFps;
        set => _targetFps = ClampFps(value);
    }

    public long LastFrameProducedTick => Interlocked.Read(ref _lastFrameTick);

    public event Action<CapturedFrame>? FrameCaptured;

    public event Action<MonitorInfo>? CaptureMonitorChanged;

    public string? CurrentMonitorDevice => _device;

    public (int X, int Y) CaptureOrigin
    {
        get
        {
            CaptureRect area = PointerGeometry;
            return (area.X, area.Y);
        }
    }

    public CaptureRect PointerGeometry
    {
        get
        {
            lock (_gate)
            {
                if (_geometry is { } set)
                    return set;
            }
            MonitorInfo? monitor = FindMonitor(_device);
            if (monitor != null)
                return new CaptureRect(monitor.X, monitor.Y, monitor.Width, monitor.Height, monitor.DeviceName, "monitor");
            var (width, height) = GetCurrentResolution();
            return new CaptureRect(0, 0, width, height, string.Empty, "primary");
        }
    }

    /// <summary>
    /// Starts the capture loop. The first own capture must succeed, unless a capture agent is
    /// already feeding frames; otherwise nothing is started and false is returned.
    /// </summary>
    public Task<bool> StartCaptureAsync()
    {
        lock (_gate)
        {
            if (_loop != null)
                return Task.FromResult(true);
            bool agentFeeding = Environment.TickCount64 - Interlocked.Read(ref _lastAgentTick) < AgentFreshMs;
            if (!agentFeeding && CaptureDesktop(PointerGeometry) == null)
            {
                _logger.LogWarning("Screen capture could not read the desktop");
                return Task.FromResult(false);
            }
            var loop = _loop = new CancellationTokenSource();
            _ = Task.Run(() => RunCaptureLoop(loop.Token));
        }
        _logger.LogInformation("Screen capture started at {Fps} fps", _targetFps);
        return Task.FromResult(true);
    }

    public void StopCapture()
    {
        CancellationTokenSource? loop;
        lock (_gate)
        {
            loop = _loop;
            _loop = null;
        }
        if (loop == null)
            return;
        loop.Cancel();
        _logger.LogInformation("Screen capture stopped");
    }

    public void FeedAgentFrame(int width, int height, byte[] y, byte[] u, byte[] v)
    {
        var data = new byte[y.Length + u.Length + v.Length];
        Buffer.BlockCopy(y, 0, data, 0, y.Length);
        Buffer.BlockCopy(u, 0, data, y.Length, u.Length);
        Buffer.BlockCopy(v, 0, data, y.Length + u.Length, v.Length);
        RaiseAgentFrame(width, height, data);
    }

    public void FeedAgentI420(int width, int height, byte[] payload, int offset, Action<byte[]> release)
    {
        int size = width * height + 2 * (((width + 1) / 2) * ((height + 1) / 2));
        byte[] data;
        try
        {
            data = new byte[size];
            Buffer.BlockCopy(payload, offset, data, 0, Math.Min(size, payload.Length - offset));
        }
        finally
        {
            release(payload);
        }
        RaiseAgentFrame(width, height, data);
    }

    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        lock (_gate)
        {
            if (_sessionMonitors != null)
                return _sessionMonitors;
        }
        return EnumerateMonitors();
    }

    public void SetSessionDesktop(IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<(int Width, int Height)> modes, int currentWidth, int currentHeight)
    {
        lock (_gate)
        {
            _sessionMonitors = monitors;
            _sessionModes = modes;
            _currentResolution = (currentWidth, currentHeight);
        }
    }

    public void NoteCurrentResolution(int width, int height)
    {
        lock (_gate)
            _currentResolution = (width, height);
    }

    public IReadOnlyList<(int Width, int Height)> GetSupportedModes()
    {
        lock (_gate)
        {
            if (_sessionModes != null)
                return _sessionModes;
        }
        return new[] { GetCurrentResolution() };
    }

    public (int Width, int Height) GetCurrentResolution()
    {
        lock (_gate)
        {
            if (_currentResolution.Width > 0 && _currentResolution.Height > 0)
                return _currentResolution;
        }
        MonitorInfo? primary = GetMonitors().FirstOrDefault(m => m.IsPrimary);
        return primary != null ? (primary.Width, primary.Height) : (0, 0);
    }

    public void SetCaptureGeometry(int x, int y, int width, int height, string? deviceName)
    {
        lock (_gate)
        {
            _geometry = new CaptureRect(x, y, width, height, deviceName ?? string.Empty, "geometry");
            if (deviceName != null)
                _device = deviceName;
        }
    }

    /// <summary>
    /// Shares the named monitor (null: the primary). An unknown name changes nothing.
    /// </summary>
    public bool SetCaptureMonitor(string? deviceName)
    {
        MonitorInfo? monitor = deviceName == null
            ? GetMonitors().FirstOrDefault(m => m.IsPrimary)
            : FindMonitor(deviceName);
        if (monitor == null)
        {
            _logger.LogInformation("Capture monitor {Device} not found", deviceName);
            return false;
        }
        lock (_gate)
        {
            _device = monitor.DeviceName;
            _geometry = null;
        }
        _logger.LogInformation("Capturing monitor {Device} ({W}x{H})", monitor.DeviceName, monitor.Width, monitor.Height);
        CaptureMonitorChanged?.Invoke(monitor);
        return true;
    }

    public void Dispose() => StopCapture();

    private MonitorInfo? FindMonitor(string? deviceName)
        => deviceName == null ? null
            : GetMonitors().FirstOrDefault(m => string.Equals(m.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));

    private void RaiseAgentFrame(int width, int height, byte[] data)
    {
        Interlocked.Exchange(ref _lastAgentTick, Environment.TickCount64);
        if (!IsCapturing)
            return;
        Raise(new CapturedFrame { Width = width, Height = height, Data = data, Format = VideoPixelFormat.I420 });
    }

    private void Raise(CapturedFrame frame)
    {
        Interlocked.Exchange(ref _lastFrameTick, Environment.TickCount64);
        try
        {
            FrameCaptured?.Invoke(frame);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A captured frame's handler failed");
        }
    }

    private async Task RunCaptureLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            long started = Environment.TickCount64;
            if (started - Interlocked.Read(ref _lastAgentTick) >= AgentFreshMs)
            {
                CapturedFrame? frame = CaptureDesktop(PointerGeometry);
                if (frame != null)
                    Raise(frame);
            }
            long waitMs = 1000 / _targetFps - (Environment.TickCount64 - started);
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, waitMs)), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One BGRA frame of the area from the desktop, or null when it can't be read.</summary>
    private CapturedFrame? CaptureDesktop(CaptureRect area)
    {
        if (area.Width <= 0 || area.Height <= 0)
            return null;
        IntPtr screen = IntPtr.Zero, memory = IntPtr.Zero, bitmap = IntPtr.Zero;
        try
        {
            screen = GetDC(IntPtr.Zero);
            memory = CreateCompatibleDC(screen);
            var info = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = area.Width,
                biHeight = -area.Height,
                biPlanes = 1,
                biBitCount = 32,
            };
            bitmap = CreateDIBSection(screen, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero)
                return null;
            IntPtr previous = SelectObject(memory, bitmap);
            bool copied = BitBlt(memory, 0, 0, area.Width, area.Height, screen, area.X, area.Y, SRCCOPY | CAPTUREBLT);
            SelectObject(memory, previous);
            if (!copied)
                return null;
            var data = new byte[area.Width * area.Height * 4];
            Marshal.Copy(bits, data, 0, data.Length);
            return new CapturedFrame { Width = area.Width, Height = area.Height, Data = data, Format = VideoPixelFormat.Bgra };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (memory != IntPtr.Zero) DeleteDC(memory);
            if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
        }
    }

    internal static IReadOnlyList<MonitorInfo> EnumerateMonitors()
    {
        var monitors = new List<MonitorInfo>();
        try
        {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (handle, _, _, _) =>
            {
                var info = new MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(handle, ref info))
                {
                    monitors.Add(new MonitorInfo(info.szDevice, monitors.Count, info.rcMonitor.Left, info.rcMonitor.Top,
                        info.rcMonitor.Right - info.rcMonitor.Left, info.rcMonitor.Bottom - info.rcMonitor.Top,
                        (info.dwFlags & MONITORINFOF_PRIMARY) != 0));
                }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return monitors;
    }

    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;
    private const uint MONITORINFOF_PRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER info, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
}
