using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// Waits a few milliseconds with millisecond precision, ending early when a stop or wake handle is
/// set. On Windows a high-resolution waitable timer is used, since a plain timed wait is rounded up
/// to the 15.6 ms system tick; elsewhere a timed wait is already that precise. One waiter belongs
/// to one thread; dispose it when the thread ends.
/// </summary>
public sealed class PrecisionWaiter : IDisposable
{
    public enum WakeReason
    {
        Elapsed,
        Stopped,
        Woken,
    }

    private const uint CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x1F0003;

    private readonly TimerHandle? _timer;

    public PrecisionWaiter()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
        // Windows before 10 1803 has no high-resolution timer; the plain timed wait is used then.
        if (!handle.IsInvalid)
        {
            _timer = new TimerHandle(handle);
        }
    }

    /// <summary>Waits up to <paramref name="milliseconds"/>; <paramref name="stop"/> wins over <paramref name="wake"/>.</summary>
    public WakeReason WaitOrWake(int milliseconds, WaitHandle stop, WaitHandle wake)
    {
        int signalled;
        // A relative due time is negative, in 100 ns units.
        if (_timer is not null && SetWaitableTimer(_timer.SafeWaitHandle, -(long)milliseconds * 10_000, 0, IntPtr.Zero, IntPtr.Zero, false))
        {
            signalled = WaitHandle.WaitAny(new[] { stop, wake, _timer });
        }
        else
        {
            signalled = WaitHandle.WaitAny(new[] { stop, wake }, milliseconds);
        }

        return signalled switch
        {
            0 => WakeReason.Stopped,
            1 => WakeReason.Woken,
            _ => WakeReason.Elapsed,
        };
    }

    /// <summary>Waits up to <paramref name="milliseconds"/>; true when <paramref name="stop"/> was set.</summary>
    public bool Wait(int milliseconds, WaitHandle stop)
    {
        if (_timer is not null && SetWaitableTimer(_timer.SafeWaitHandle, -(long)milliseconds * 10_000, 0, IntPtr.Zero, IntPtr.Zero, false))
        {
            return WaitHandle.WaitAny(new[] { stop, _timer }) == 0;
        }

        return stop.WaitOne(milliseconds);
    }

    public void Dispose() => _timer?.Dispose();

    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, in long dueTime, int period, IntPtr completion, IntPtr argument, bool resume);
}
