namespace VeldeVia.Engine.Services;

/// <summary>
/// Runs one signaling reconnect at a time: an attempt, then a backoff sleep that doubles from
/// one second up to thirty, until an attempt succeeds or the run is cancelled. A network change
/// cuts the sleep short, or cancels an attempt begun on the old network, and starts over from
/// the shortest backoff.
/// </summary>
internal sealed class ReconnectGate
{
    public enum ReconnectAction
    {
        /// <summary>No reconnect is running: the caller has to start one.</summary>
        NotRunning,
        /// <summary>The run is already attempting on the new network: nothing to do.</summary>
        NoChange2,
        EndedBackoff,
        CancelledAttempt,
    }

    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    private readonly object sync = new();
    private bool running;
    private int failures;
    private long attemptStartedAt;
    private CancellationTokenSource? attemptCancel;
    private CancellationTokenSource? backoffCancel;

    public bool IsRunning()
    {
        lock (sync)
            return running;
    }

    /// <summary>The backoff after <paramref name="failures"/> failed attempts in a row.</summary>
    public static TimeSpan DelayAfter(int failures)
    {
        var ms = FirstDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, failures - 1));
        return TimeSpan.FromMilliseconds(Math.Min(ms, MaxDelay.TotalMilliseconds));
    }

    /// <summary>Another reason to reconnect joined the running one: its next backoff is the shortest.</summary>
    public void Touch(long now)
    {
        lock (sync)
        {
            if (running)
                failures = 0;
        }
    }

    public ReconnectAction OnNetworkChange(long now)
    {
        lock (sync)
        {
            if (!running)
                return ReconnectAction.NotRunning;
            failures = 0;
            if (backoffCancel != null)
            {
                backoffCancel.Cancel();
                return ReconnectAction.EndedBackoff;
            }
            if (attemptCancel != null && attemptStartedAt < now)
            {
                attemptCancel.Cancel();
                return ReconnectAction.CancelledAttempt;
            }
            return ReconnectAction.NoChange2;
        }
    }

    /// <summary>
    /// Attempts until one succeeds (true). False when another run is already going, or when
    /// <paramref name="cancellationToken"/> ends this one.
    /// </summary>
    public async Task<bool> RunAsync(
        Func<int, CancellationToken, Task<bool>> attempt,
        Action<int, TimeSpan> onRetryScheduled,
        Action<int, Exception> onAttemptFailed,
        Func<long> clock,
        CancellationToken cancellationToken)
    {
        lock (sync)
        {
            if (running)
                return false;
            running = true;
            failures = 0;
        }
        try
        {
            for (int number = 1; !cancellationToken.IsCancellationRequested; number++)
            {
                var attemptSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                lock (sync)
                {
                    attemptCancel = attemptSource;
                    attemptStartedAt = clock();
                }
                bool cut = false;
                try
                {
                    if (await attempt(number, attemptSource.Token).ConfigureAwait(false))
                        return true;
                    onAttemptFailed(number, new InvalidOperationException("the attempt did not connect"));
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attemptSource.IsCancellationRequested)
                {
                    // Cancelled by a network change: the next attempt starts at once.
                    cut = true;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    onAttemptFailed(number, ex);
                }
                finally
                {
                    lock (sync)
                        attemptCancel = null;
                    attemptSource.Dispose();
                }
                if (cut)
                    continue;

                TimeSpan delay;
                var backoffSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                lock (sync)
                {
                    delay = DelayAfter(++failures);
                    backoffCancel = backoffSource;
                }
                onRetryScheduled(number + 1, delay);
                try
                {
                    await Task.Delay(delay, backoffSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A network change ended the sleep early.
                }
                finally
                {
                    lock (sync)
                        backoffCancel = null;
                    backoffSource.Dispose();
                }
            }
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            lock (sync)
                running = false;
        }
    }
}
