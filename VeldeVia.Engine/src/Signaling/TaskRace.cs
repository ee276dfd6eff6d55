namespace Signaling;

internal static class TaskRace
{
    /// <summary>
    /// Waits until <paramref name="first"/> or <paramref name="second"/> completes, or
    /// <paramref name="timeoutMs"/> passes: true when the time passed with neither completing
    /// (the wait settled undisturbed). Cancellation throws.
    /// </summary>
    public static async Task<bool> WaitForEitherOrTimeout(Task first, Task second, int timeoutMs, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var delay = Task.Delay(timeoutMs, timeout.Token);
        var winner = await Task.WhenAny(first, second, delay).ConfigureAwait(false);
        timeout.Cancel();
        cancellationToken.ThrowIfCancellationRequested();
        return winner == delay;
    }
}
