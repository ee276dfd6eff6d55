namespace VeldeVia.Client.Services;

/// <summary>
/// Reports sleep and hibernation: a timer that ticks every few seconds finds the wall clock moved much
/// further than that when the machine was suspended in between.
/// </summary>
public static class SleepGapMonitor
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReportAbove = TimeSpan.FromSeconds(30);
    private static Timer? _timer;
    private static DateTime _last;

    public static void Start(Action<string> report)
    {
        _last = DateTime.UtcNow;
        _timer ??= new Timer(_ =>
        {
            var now = DateTime.UtcNow;
            var gap = now - _last;
            _last = now;
            if (gap > ReportAbove)
                report($"The machine was asleep or suspended for about {gap.TotalMinutes:0.#} min ({now - gap:u} to {now:u})");
        }, null, Tick, Tick);
    }
}
