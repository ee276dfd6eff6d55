using System.Diagnostics;
using System.Windows.Threading;

namespace VeldeVia.Client.Services;

/// <summary>
/// Posts a no-op to the UI thread every second from a background timer and logs when one has waited
/// longer than <see cref="HangThreshold"/>: a window that stops pumping messages leaves a dead remote.
/// The recovery is logged with how long the hang lasted.
/// </summary>
public sealed class UiHangWatchdog : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(5);

    private readonly Dispatcher _dispatcher;
    private readonly Timer _timer;
    private long _postedAt;     // Stopwatch ticks of the probe in flight; 0 when none is
    private bool _reported;

    private UiHangWatchdog(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _timer = new Timer(_ => Probe(), null, Period, Period);
    }

    public static UiHangWatchdog Start(Dispatcher dispatcher) => new(dispatcher);

    private void Probe()
    {
        var posted = Interlocked.Read(ref _postedAt);
        if (posted != 0)
        {
            var waited = Stopwatch.GetElapsedTime(posted);
            if (waited > HangThreshold && !_reported)
            {
                _reported = true;
                CrashLog.LogWarning("The UI thread has not processed a message for {Seconds:0.0}s - the window is hung", waited.TotalSeconds);
                IncidentRing.Dump($"UI thread hung for {waited.TotalSeconds:0.0}s");
            }
            return;
        }

        var now = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _postedAt, now);
        _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            var waited = Stopwatch.GetElapsedTime(now);
            if (_reported)
            {
                _reported = false;
                CrashLog.LogInformation("The UI thread is responding again after {Seconds:0.0}s", waited.TotalSeconds);
            }
            Interlocked.Exchange(ref _postedAt, 0);
        }));
    }

    public void Dispose() => _timer.Dispose();
}
