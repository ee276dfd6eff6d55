/*
 * Tracks whether the agent is capturing the screen, and asks it over the agent connection to start
 * or pause so that repeated start or pause calls send at most one request. The _capturing flag is
 * claimed under _gate before the awaited call. It is rolled back if the agent refuses or the call
 * throws, so a later call retries. ResetCaptureState clears the flag without contacting the agent.
 */
using AgentPipeClient;
using Microsoft.Extensions.Logging;
using Signaling;

namespace Activity;

/// <summary>
/// Starts the agent's screen capture when a viewer arrives and pauses it when the viewer's
/// session ends.
/// </summary>
internal sealed class ScreenCaptureController
{
    private readonly AgentConnection _client;
    private readonly ILogger _log;
    private readonly bool _dxgi;
    private readonly Func<int> _getTargetFps;
    /// <summary>
    /// Read and written only while holding _gate.
    /// </summary>
    private bool _capturing;
    private readonly int _width;
    private readonly int _height;
    private readonly object _gate = new();

    public ScreenCaptureController(
        AgentConnection client,
        int width, int height,
        bool dxgi, Func<int> getTargetFps, ILogger log)
    {
        _client = client;
        _log = log;
        _dxgi = dxgi;
        _getTargetFps = getTargetFps;
        // Clearing the low bit rounds an odd size down, so 1921 becomes 1920 and 1080 stays 1080.
        _width = width & ~1; // H.264 needs even dimensions
        _height = height & ~1;
    }

    public int GetWidth() => _width;

    public int GetHeight() => _height;

    /// <summary>Start capture for the arriving viewer. A repeat while capturing is a no-op.</summary>
    public async Task StartCaptureAsync()
    {
        // Setting the flag before the await makes a concurrent start return here instead of
        // sending a second request.
        lock (_gate)
        {
            if (_capturing) return;
            _capturing = true;
        }

        try
        {
            // 30 fps is kept if the target lookup throws; otherwise ClampFps bounds the supplied
            // value.
            var fps = 30;
            try { fps = ScreenCaptureService.ClampFps(_getTargetFps()); }
            catch (Exception ex) { _log.LogDebug(ex, "Target fps lookup failed; using {Fps}", fps); }

            _log.LogInformation("Requesting agent screen capture start at {W}x{H} @ {Fps}fps (desktop duplication {Dxgi})...",
                GetWidth(), GetHeight(), fps, _dxgi ? "requested" : "off");
            var started = await _client.StartCaptureAsync(GetWidth(), GetHeight(), fps, _dxgi);
            if (started)
                _log.LogInformation("Agent screen capture started at {W}x{H} @ {Fps}fps — viewer connected, UAC/secure-desktop frames enabled", GetWidth(), GetHeight(), fps);
            else
            {
                // Clearing the flag lets the next StartCaptureAsync try again.
                lock (_gate) _capturing = false;
                _log.LogWarning("Agent screen capture was not started — the next viewer will retry");
            }
        }
        catch (Exception ex)
        {
            lock (_gate) _capturing = false;
            _log.LogWarning(ex, "Failed to start agent screen capture");
        }
    }

    /// <summary>Forgets that capture is running without asking the agent.</summary>
    public void ResetCaptureState()
    {
        lock (_gate) _capturing = false;
    }

    /// <summary>Pause capture when the viewer's session ends. A repeat is a no-op.</summary>
    public async Task PauseCaptureAsync()
    {
        lock (_gate)
        {
            if (!_capturing) return;
            // Cleared before the await so a concurrent pause returns at once.
            _capturing = false;
        }

        try
        {
            _log.LogInformation("Requesting agent screen capture pause...");
            var stopped = await _client.StopCaptureAsync();
            if (stopped)
                _log.LogInformation("Agent screen capture paused — last viewer disconnected");
            else
            {
                // Restoring the flag keeps capture marked as running, so a later pause sends the
                // request again.
                lock (_gate) _capturing = true;
                _log.LogWarning("Agent screen capture was not paused — it may still be capturing");
            }
        }
        catch (Exception ex)
        {
            // Same rollback when the stop request throws.
            lock (_gate) _capturing = true;
            _log.LogWarning(ex, "Failed to pause agent screen capture");
        }
    }
}
