using System.Diagnostics;

namespace VeldeVia.Client.Services;

/// <summary>
/// Names what the UI thread is busy with, so that a hang report (<see cref="UiHangWatchdog"/> dumps the
/// <see cref="IncidentRing"/>) says what the window was doing; a step that holds the UI thread for
/// longer than <see cref="SlowAfter"/> is logged as slow.
/// </summary>
public static class UiActivity
{
    private static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(1);

    public static IDisposable Begin(string activity)
    {
        IncidentRing.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [UI] {activity}");
        return new Scope(activity, Stopwatch.GetTimestamp());
    }

    private sealed class Scope(string activity, long started) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            var took = Stopwatch.GetElapsedTime(started);
            if (took > SlowAfter)
                CrashLog.LogWarning("The UI thread spent {Ms} ms {Activity}", (long)took.TotalMilliseconds, activity);
        }
    }
}
