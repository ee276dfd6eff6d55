/*
 * Watches the VeldeVia service on a background loop, polling every 30 seconds, and tries to start
 * the service when it is found not running. Start begins the loop and Dispose ends it through a
 * shared cancellation token. Each poll reads whether the service exists, its state and its start
 * type, ignores a missing service, and treats a running one as recovered. A stop during an install
 * is left to the installer. Otherwise the watchdog starts the service without elevation, and gives
 * up after five successful restarts. Flags make each transition log only once per outage.
 */
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

public sealed class ServiceWatchdog : IDisposable
{
    /// <summary>
    /// Counts only successful starts; once the limit is reached, polling goes on but no further
    /// start is attempted for the life of this instance.
    /// </summary>
    private const int MaxRestartsPerRun = 5;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly ComponentHealthService _health;
    private readonly ILogger _logger;
    private readonly Action<string>? _notifyOnce;

    private readonly CancellationTokenSource _cts = new();

    private int _restarts;
    /// <summary>
    /// Starts true so that the first poll finding the service down logs the "attempting to start
    /// it" warning.
    /// </summary>
    private bool _wasRunning = true;
    /// <summary>
    /// Cleared whenever the service is seen running, so after a recovery a later failure to start
    /// logs and notifies again.
    /// </summary>
    private bool _reportedUnfixable;
    private bool _reportedGaveUp;
    private bool _waitingForInstall;

    public ServiceWatchdog(ComponentHealthService health, ILogger logger, Action<string>? notifyOnce = null)
    {
        _health = health;
        _logger = logger;
        _notifyOnce = notifyOnce;
    }

    public void Start()
    {
        // Fire-and-forget: RunAsync catches its own exceptions, and cancellation from Dispose ends
        // it.
        _ = RunAsync(_cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The first check runs at once rather than after the first 30-second delay, so a service
        // that is already down is caught at startup.
        try { await CheckOnceAsync(ct); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Service watchdog poll failed — will retry in {Seconds}s", (int)PollInterval.TotalSeconds);
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, ct);
                await CheckOnceAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Service watchdog poll failed — will retry in {Seconds}s", (int)PollInterval.TotalSeconds);
            }
        }
    }

    private async Task CheckOnceAsync(CancellationToken ct)
    {
        // The state query runs on the thread pool; the token only stops it if it has not started
        // yet.
        var (exists, state, startType) = await Task.Run(_health.GetServiceState, ct);
        // An uninstalled service is not the watchdog's business, and no flags change.
        if (!exists) return;

        if (string.Equals(state, "RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            if (!_wasRunning)
                _logger.LogInformation("VeldeVia service is running again (start type: {StartType})", startType);
            _wasRunning = true;
            _reportedUnfixable = false;
            return;
        }

        // An installer that currently has the service stopped is not a
        // failure. Say so, rather than reporting a crash, and leave the
        // service alone until the install finishes and starts it.
        var installReason = InstallInProgress.Detect(logProcesses: true);
        if (installReason != null)
        {
            if (!_waitingForInstall)
            {
                _waitingForInstall = true;
                _logger.LogInformation(
                    "VeldeVia service is {State}, but an installation is in progress ({Reason}) - leaving it to the installer, which starts it when it finishes.",
                    state.ToLowerInvariant(), installReason);
            }
            return;
        }
        // Reset so that a later install is announced again.
        _waitingForInstall = false;

        if (_wasRunning)
        {
            _logger.LogWarning(
                "VeldeVia service is {State} (start type: {StartType}) — viewers cannot see UAC prompts or control elevated windows on this computer while it is down. Attempting to start it.",
                state.ToLowerInvariant(), startType);
        }
        // Set after the warning, so a repeated down poll does not log it again.
        _wasRunning = false;

        if (_restarts >= MaxRestartsPerRun)
        {
            if (!_reportedGaveUp)
            {
                _reportedGaveUp = true;
                _logger.LogError(
                    "VeldeVia service has been restarted {Count} times this run and is down again — not restarting it any more. Something is making it exit; see %ProgramData%\\VeldeVia\\logs\\service-*.log.",
                    _restarts);
            }
            return;
        }

        // No elevation is requested from this background loop. On success _wasRunning is set so
        // that the next drop logs the warning again.
        if (await _health.TryStartServiceAsync(elevateIfDenied: false))
        {
            _restarts++;
            _wasRunning = true;
            _logger.LogInformation(
                "Service watchdog started the VeldeVia service (restart {Count} of {Max} this run)",
                _restarts, MaxRestartsPerRun);
            return;
        }

        if (!_reportedUnfixable)
        {
            _reportedUnfixable = true;
            _logger.LogWarning(
                "Could not start the VeldeVia service without administrator approval. Remote control of ordinary windows still works; UAC prompts and elevated windows do not. Use Settings → Troubleshooting → Check components to start it.");
            _notifyOnce?.Invoke(
                "The VeldeVia background service is not running. Remote control still works, but viewers cannot see UAC prompts or control elevated windows. Open Settings → Troubleshooting → Check components to start it.");
        }
    }

    public void Dispose()
    {
        // Cancelling ends the Task.Delay in RunAsync, which leaves the loop through its
        // OperationCanceledException catch.
        try { _cts.Cancel(); } catch { /* already cancelled */ }
        _cts.Dispose();
    }
}
