using System.Diagnostics;
using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class ReconnectGateTests
{
    [Fact]
    public void BackoffDoublesFromOneSecondUpToThirty()
    {
        Assert.Equal(TimeSpan.FromSeconds(1), ReconnectGate.DelayAfter(1));
        Assert.Equal(TimeSpan.FromSeconds(2), ReconnectGate.DelayAfter(2));
        Assert.Equal(TimeSpan.FromSeconds(16), ReconnectGate.DelayAfter(5));
        Assert.Equal(TimeSpan.FromSeconds(30), ReconnectGate.DelayAfter(12));
    }

    [Fact]
    public async Task ANetworkChangeEndsTheBackoffSleep()
    {
        var gate = new ReconnectGate();
        Assert.Equal(ReconnectGate.ReconnectAction.NotRunning, gate.OnNetworkChange(1));
        var actions = new List<ReconnectGate.ReconnectAction>();
        int attempts = 0;
        var watch = Stopwatch.StartNew();

        bool connected = await gate.RunAsync(
            (attempt, token) => Task.FromResult(++attempts == 2),
            (attempt, delay) => actions.Add(gate.OnNetworkChange(Environment.TickCount64)),
            (attempt, error) => { },
            () => Environment.TickCount64,
            CancellationToken.None);

        Assert.True(connected);
        Assert.Equal(2, attempts);
        Assert.Equal([ReconnectGate.ReconnectAction.EndedBackoff], actions);
        Assert.True(watch.ElapsedMilliseconds < 900);
        Assert.False(gate.IsRunning());
    }

    [Fact]
    public async Task OnlyOneRunAtATimeAndCancellationEndsIt()
    {
        var gate = new ReconnectGate();
        using var stop = new CancellationTokenSource();
        var started = new TaskCompletionSource();

        var first = gate.RunAsync(
            async (attempt, token) => { started.TrySetResult(); await Task.Delay(Timeout.Infinite, token); return true; },
            (attempt, delay) => { }, (attempt, error) => { }, () => Environment.TickCount64, stop.Token);
        await started.Task;

        Assert.True(gate.IsRunning());
        Assert.False(await gate.RunAsync((a, t) => Task.FromResult(true), (a, d) => { }, (a, e) => { }, () => 0, CancellationToken.None));
        stop.Cancel();
        Assert.False(await first);
        Assert.False(gate.IsRunning());
    }
}
