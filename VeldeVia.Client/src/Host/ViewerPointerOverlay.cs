using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Controls;
using VeldeVia.Engine.Services;
namespace VeldeVia.Client.Host;

/// <summary>
/// Paints every connected viewer's pointer on the HOST's own display, positioned on the monitor the
/// viewer points at.
///
/// This is purely local rendering: the overlays exist only in this process, so they appear on the
/// host's physical screen(s) and go away when the viewer does.
///
/// Each overlay is a click-through, top-most window without activation or taskbar entry. We also
/// apply WDA_EXCLUDEFROMCAPTURE so the window stays out of screen capture; where that is refused,
/// WDA_MONITOR is applied instead. The outcome is logged once.
/// </summary>
internal sealed class ViewerPointerOverlay : IDisposable
{
    // ------------------------------------------------------------- Win32 surface

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>The window shows only on a monitor; captures see it as black.</summary>
    private const uint WDA_MONITOR = 0x00000001;

    /// <summary>The window is left out of captures. Available since Windows 10 2004.</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_NOOWNERZORDER = 0x0200;

    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    [DllImport("user32.dll")]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint pdwAffinity);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT lprcClip, IntPtr dwData);

    // --------------------------------------------------------------- lifecycle

    private readonly Dispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Dictionary<string, PointerWindow> _windows = new();
    private readonly ConcurrentDictionary<string, Pending> _pending = new();

    // 0 -> 1 while a marshalled pump is already queued, so a position storm costs one pump.
    private int _pumpScheduled;
    private bool _disposed;

    // One affinity fact is recorded, not one per window. Interlocked claims the first reporter without a lock.
    private int _affinityLogged;

    public ViewerPointerOverlay(Dispatcher dispatcher, ILogger logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>Queue an update. Safe from any thread; rendering happens on the dispatcher.</summary>
    public void Update(ViewerPointerUpdate update, string displayName)
    {
        if (_disposed) return;

        // Replace, don't accumulate: only the newest position for a viewer matters, and a motion storm
        // would otherwise queue one move per packet while the dispatcher is momentarily busy.
        _pending[update.ViewerId] = new Pending(update, displayName ?? string.Empty);

        // Clear the flag only in Pump, before it drains. An update that lands after the reset
        // schedules a fresh pump, so no pending entry is stranded without one queued.
        if (Interlocked.Exchange(ref _pumpScheduled, 1) == 0)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Render, Pump);
        }
    }

    /// <summary>Hide and close one viewer's overlay.</summary>
    public void Remove(string viewerId)
    {
        _pending.TryRemove(viewerId, out _);
        if (_disposed) return;
        _dispatcher.BeginInvoke(() =>
        {
            if (_windows.Remove(viewerId, out var window))
                window.CloseSafe();
        });
    }

    /// <summary>Drop every overlay.</summary>
    public void Clear()
    {
        _pending.Clear();
        if (_disposed) return;
        _dispatcher.BeginInvoke(() =>
        {
            foreach (var window in _windows.Values) window.CloseSafe();
            _windows.Clear();
        });
    }

    // ------------------------------------------------------------ dispatcher

    private void Pump()
    {
        // Reset before draining. If it were reset after the loop, an update added mid-drain would
        // find the flag still set, skip scheduling, and sit in _pending until some later update
        // arrived.
        Interlocked.Exchange(ref _pumpScheduled, 0);
        // Snapshot the keys, because Update can add entries from other threads while this loop
        // runs. Keys added after the snapshot are left for the pump their own Update queued.
        foreach (var viewerId in new List<string>(_pending.Keys))
        {
            // A key may already be gone when Clear ran on another thread after the snapshot was
            // taken, so a failed removal is skipped.
            if (!_pending.TryRemove(viewerId, out var pending)) continue;
            try
            {
                Apply(pending);
            }
            catch (Exception ex)
            {
                // One viewer's failure is logged and the loop goes on, so the other viewers'
                // pointers still move this pump.
                _logger.LogDebug(ex, "Viewer pointer overlay update failed for {ViewerId}", viewerId);
            }
        }
    }

    private void Apply(Pending p)
    {
        var u = p.Update;

        if (!u.Visible)
        {
            // A hidden viewer's window is closed rather than hidden, so the next visible update
            // builds it again.
            if (_windows.Remove(u.ViewerId, out var gone)) gone.CloseSafe();
            return;
        }

        if (!TryMapToScreen(u, out var screenX, out var screenY)) return;

        if (!_windows.TryGetValue(u.ViewerId, out var window))
        {
            // A new window is created and shown before MoveToScreen, because the handle and styles
            // exist only after SourceInitialized. Until the first move it sits at -4000,-4000, off
            // screen.
            window = new PointerWindow(ReportAffinity);
            _windows[u.ViewerId] = window;
            window.Show();
        }

        // Labelled updates use the colour the sender chose. Unlabelled ones hash the id into
        // 1..Length-1 and never pick slot 0. With a 9-entry palette, a hash of 20 gives 1 + 20 % 8
        // = 5.
        var colorIndex = u.Label is not null
            ? u.ColorIndex
            : 1 + (int)(Fnv(u.ViewerId) % (PointerGlyph.Palette.Length - 1));

        window.Glyph.Apply(colorIndex, p.Name, u.State);
        window.MoveToScreen(screenX, screenY);
    }

    private void ReportAffinity(bool excluded, int error, uint applied)
    {
        // Only the first window to report is logged. Later windows, whatever their outcome, are
        // dropped silently.
        if (Interlocked.Exchange(ref _affinityLogged, 1) != 0) return;

        // Success needs both the call to have succeeded and the read-back to be the exclusion
        // value. If a refusal fell back to WDA_MONITOR, that path logs the warning.
        if (excluded && applied == WDA_EXCLUDEFROMCAPTURE)
        {
            _logger.LogInformation(
                "Host pointer overlay: excluded from capture (display affinity 0x{Affinity:X})", applied);
        }
        else
        {
            _logger.LogWarning(
                "Host pointer overlay: NOT excluded from capture (display affinity 0x{Affinity:X}, Win32 error {Error}) - viewers see these pointers inside the video as well as drawn",
                applied, error);
        }
    }

    /// <summary>
    /// FNV-1a over the viewer id, used to give a viewer a stable colour when the update carries no label.
    /// </summary>
    private static uint Fnv(string id)
    {
        unchecked
        {
            // FNV-1a 32-bit offset basis and prime. Multiplying relies on unchecked wrap-around
            // modulo 2^32. Hashing UTF-16 code units one at a time keeps the colour stable for the
            // same id string.
            uint hash = 2166136261;
            foreach (var ch in id)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            return hash;
        }
    }

    /// <summary>
    /// Maps the normalised <c>NormX</c>/<c>NormY</c> position onto the monitor named by the update's
    /// device name, or onto the primary screen when no such monitor is found.
    /// </summary>
    private static bool TryMapToScreen(ViewerPointerUpdate u, out int screenX, out int screenY)
    {
        screenX = screenY = 0;

        if (!TryGetMonitorRect(u.MonitorDevice, out var rect))
        {
            // No matching monitor: fall back to the primary desktop rather than draw nowhere.
            rect = new RECT
            {
                left = 0,
                top = 0,
                right = GetSystemMetrics(SM_CXSCREEN),
                bottom = GetSystemMetrics(SM_CYSCREEN)
            };
            // If the system metrics report no usable primary size, nothing is drawn rather than
            // placing every pointer at 0,0.
            if (rect.right <= 0 || rect.bottom <= 0) return false;
        }

        // Values outside 0..1 are clamped so the pointer stays on the chosen monitor. Clamping
        // also stops the int cast from overflowing.
        var nx = Math.Clamp(u.NormX, 0.0, 1.0);
        var ny = Math.Clamp(u.NormY, 0.0, 1.0);

        // rcMonitor is in virtual-screen pixels and can be negative for monitors left of or above
        // the primary. NormX 0.5 on a monitor spanning -1920..0 gives -960.
        screenX = rect.left + (int)Math.Round(nx * (rect.right - rect.left));
        screenY = rect.top + (int)Math.Round(ny * (rect.bottom - rect.top));
        return true;
    }

    // --------------------------------------------------- window management

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Invoke from the dispatcher thread would run inline anyway. The check keeps both
            // paths explicit and avoids marshalling when already on the UI thread.
            if (_dispatcher.CheckAccess())
            {
                foreach (var window in _windows.Values) window.CloseSafe();
                _windows.Clear();
            }
            else
            {
                // Dispose waits synchronously so the windows are closed before it returns. If the
                // dispatcher has already shut down, the exception is swallowed below.
                _dispatcher.Invoke(() =>
                {
                    foreach (var window in _windows.Values) window.CloseSafe();
                    _windows.Clear();
                });
            }
        }
        catch
        {
            // The host is shutting down; the process is going away either way.
        }
    }

    /// <summary>The pointer window. Transparent to input and never activated.</summary>
    private sealed class PointerWindow : Window
    {
        private bool _stylesApplied;
        private readonly Action<bool, int, uint> _reportAffinity;

        public PointerGlyph Glyph { get; } = new();

        public PointerWindow(Action<bool, int, uint> reportAffinity)
        {
            _reportAffinity = reportAffinity;

            WindowStyle = WindowStyle.None;
            // AllowsTransparency requires WindowStyle.None and must be set before the window is
            // shown.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false;
            SizeToContent = SizeToContent.Manual;

            // Fixed bounds; no measuring needed.
            Width = 220;
            Height = 64;
            // The window starts off screen until the first SetWindowPos places it in physical
            // pixels.
            Left = -4000;
            Top = -4000;

            Content = Glyph;

            SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // With no handle, the styles and affinity are never applied and _stylesApplied stays
            // false, so MoveToScreen leaves the window unplaced.
            if (hwnd == IntPtr.Zero) return;
            _stylesApplied = true;

            // Click-through, off the taskbar, and never grabs activation.
            var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // WS_EX_TRANSPARENT lets clicks pass to the windows beneath. IsHitTestVisible alone
            // only affects WPF hit testing.
            ex |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLong(hwnd, GWL_EXSTYLE, ex);

            var affinityOk = SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
            // The last error is read straight after the failed call, before any other P/Invoke can
            // overwrite it.
            var affinityError = affinityOk ? 0 : Marshal.GetLastWin32Error();
            if (!affinityOk)
            {
                // Exclusion is refused on older builds; fall back to WDA_MONITOR.
                SetWindowDisplayAffinity(hwnd, WDA_MONITOR);
            }

            // Report the affinity actually applied, even when exclusion was refused.
            GetWindowDisplayAffinity(hwnd, out var applied);
            _reportAffinity(affinityOk, affinityError, applied);
        }

        public void MoveToScreen(int physicalX, int physicalY)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero || !_stylesApplied) return;
            // Coordinates are physical pixels, bypassing WPF's DPI-scaled Left/Top. HWND_TOPMOST
            // is passed on every move to keep the window above others that became top-most later.
            SetWindowPos(hwnd, HWND_TOPMOST, physicalX, physicalY, 0, 0,
                SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        public void CloseSafe()
        {
            // Close can throw when the window is already closing or the dispatcher is shutting
            // down. Removal paths ignore that.
            try { Close(); } catch { }
        }
    }

    /// <summary>Find a monitor rect by \\.\DISPLAYn device name.</summary>
    private static bool TryGetMonitorRect(string deviceName, out RECT rect)
    {
        rect = default;
        if (string.IsNullOrEmpty(deviceName)) return false;

        var found = default(RECT);
        var matched = false;

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMon, IntPtr _, ref RECT r, IntPtr _) =>
        {
            // cbSize must be the size of the EX struct so GetMonitorInfo fills szDevice.
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(hMon, ref info) &&
                string.Equals(info.szDevice, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                found = info.rcMonitor;
                matched = true;
                // Returning false stops the enumeration at the first matching monitor.
                return false;
            }
            return true;
        }, IntPtr.Zero);

        rect = found;
        return matched;
    }

    /// <summary>One queued update: the wire message and the viewer's display name.</summary>
    private readonly record struct Pending(ViewerPointerUpdate Update, string Name);
}
