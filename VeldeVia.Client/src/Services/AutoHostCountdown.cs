namespace VeldeVia.Client.Services;

/// <summary>
/// Counts down once after the main window opens and then starts hosting, unless something the user
/// did first (a connect, a click on Start Hosting, closing) cancels it. Each second the remaining time
/// goes out through <see cref="TextChanged"/>; an empty text clears it. Started on the UI thread, its
/// events come back on that thread.
/// </summary>
public sealed class AutoHostCountdown
{
    internal const int Seconds = 5;

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _running;

    public AutoHostCountdown() : this(Task.Delay) { }

    internal AutoHostCountdown(Func<TimeSpan, CancellationToken, Task> delay) => _delay = delay;

    public event Action<string>? TextChanged;
    public event Action? Elapsed;

    public async void Start()
    {
        if (_running is not null) return;
        var running = _running = new CancellationTokenSource();
        try
        {
            for (var left = Seconds; left > 0; left--)
            {
                TextChanged?.Invoke($"Sharing this screen in {left}s…");
                await _delay(TimeSpan.FromSeconds(1), running.Token);
                running.Token.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _running = null;
        TextChanged?.Invoke(string.Empty);
        Elapsed?.Invoke();
    }

    public void Cancel()
    {
        var running = _running;
        if (running is null) return;
        _running = null;
        running.Cancel();
        TextChanged?.Invoke(string.Empty);
    }
}
