using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class AutoHostCountdownTests
{
    // Each one-second wait is a task the test completes by hand.
    private readonly Queue<TaskCompletionSource> _waits = new();
    private readonly List<string> _texts = new();
    private int _elapsed;

    private AutoHostCountdown Countdown()
    {
        var countdown = new AutoHostCountdown((_, _) =>
        {
            var wait = new TaskCompletionSource();
            _waits.Enqueue(wait);
            return wait.Task;
        });
        countdown.TextChanged += _texts.Add;
        countdown.Elapsed += () => _elapsed++;
        return countdown;
    }

    [Fact]
    public void CountsDownEverySecondThenStartsHostingOnce()
    {
        var countdown = Countdown();
        countdown.Start();
        for (var second = 0; second < AutoHostCountdown.Seconds; second++)
        {
            Assert.Equal(0, _elapsed);
            _waits.Dequeue().SetResult();
        }

        Assert.Equal(1, _elapsed);
        // One text a second, counting down, then cleared.
        Assert.Equal(AutoHostCountdown.Seconds + 1, _texts.Count);
        Assert.Contains($"in {AutoHostCountdown.Seconds}s", _texts[0]);
        Assert.Contains("in 1s", _texts[^2]);
        Assert.Equal("", _texts[^1]);
    }

    [Fact]
    public void CancelClearsTheTextAndHostingNeverStarts()
    {
        var countdown = Countdown();
        countdown.Start();
        _waits.Dequeue().SetResult();

        countdown.Cancel();
        _waits.Dequeue().SetResult();

        Assert.Equal(0, _elapsed);
        Assert.Empty(_waits);
        Assert.Equal("", _texts.Last());
    }
}
