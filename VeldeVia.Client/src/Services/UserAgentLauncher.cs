using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Protocol;

namespace VeldeVia.Client.Services;

/// <summary>
/// Keeps the interactive user's capture agent running when this machine is being shared.
/// </summary>
/// <remarks>
/// <para>The agent holds a mutex for its whole lifetime. If that mutex exists, there is nothing to do. If it does not,
/// the agent is started for this process's session.</para>
/// <para>An agent started here is stopped again when this launcher is disposed.</para>
/// </remarks>
public sealed class UserAgentLauncher : IDisposable
{
    private readonly ILogger<UserAgentLauncher> _logger;
    private Process? _process;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// DateTime.MinValue makes the very first missing-agent error log at once.
    /// </summary>
    private DateTime _lastMissingLogUtc = DateTime.MinValue;

    public UserAgentLauncher(ILogger<UserAgentLauncher> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The copy of VeldeVia.Service.exe that hosts the agent: the one next to this executable, or otherwise the one
    /// in its Service subfolder.
    /// </summary>
    public static string AgentExePath
    {
        get
        {
            var next = Path.Combine(AppContext.BaseDirectory, "VeldeVia.Service.exe");
            if (File.Exists(next))
            {
                return next;
            }
            return Path.Combine(AppContext.BaseDirectory, "Service", "VeldeVia.Service.exe");
        }
    }

    /// <summary>Start one for the current process's session unless an agent already holds that session's mutex.</summary>
    /// <remarks>
    /// Blocking: it opens a synchronisation object and may spawn a process. Called while servicing a share request, never
    /// per capture.
    /// </remarks>
    public void EnsureRunning()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // A live agent started by this launcher is enough; the mutex probe below only runs
            // when none was started here or it has exited.
            if (_process is { HasExited: false })
            {
                return;
            }

            // The agent is launched for this process's own session, so the mutex checked and the
            // session passed on the command line always match.
            int sessionId = Process.GetCurrentProcess().SessionId;
            if (IsRunning(sessionId))
            {
                return;
            }

            string exe = AgentExePath;
            if (!File.Exists(exe))
            {
                // Rate-limited to once a minute, because EnsureRunning is called whenever this machine is being shared
                // and has no agent.
                if (DateTime.UtcNow - _lastMissingLogUtc > TimeSpan.FromMinutes(1))
                {
                    _lastMissingLogUtc = DateTime.UtcNow;
                    _logger.LogError(
                        "Cannot share this screen: the capture agent {Exe} is missing. Repair or reinstall VeldeVia.",
                        exe);
                }
                return;
            }

            var startInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // Tells VeldeVia.Service.exe to run as the user capture agent for this session.
            startInfo.ArgumentList.Add("--agent");
            startInfo.ArgumentList.Add("--user");
            startInfo.ArgumentList.Add("--session");
            startInfo.ArgumentList.Add(sessionId.ToString(CultureInfo.InvariantCulture));

            // Process.Start may return null; _process then stays null, the log shows no pid, and
            // the next call tries again.
            _process = Process.Start(startInfo);
            _logger.LogInformation("Started the user capture agent (pid {Pid}) for session {Session}", _process?.Id, sessionId);
        }
    }

    private static bool IsRunning(int sessionId)
    {
        // The agent holds this mutex for as long as it runs.
        if (System.Threading.Mutex.TryOpenExisting(PipeProtocol.UserAgentMutexName(sessionId), out var mutex))
        {
            // Only the mutex's existence matters; the handle is released at once so this process
            // never keeps it alive.
            mutex.Dispose();
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Leaving the agent behind after this exits would keep capturing the console with nothing to see it.
            var process = _process;
            _process = null;
            if (process is null)
            {
                return;
            }
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    _logger.LogInformation("Stopped the user capture agent (pid {Pid})", process.Id);
                }
            }
            catch (Exception ex)
            {
                // HasExited and Kill can throw when the process ends in between; that race is
                // expected and only logged at debug level.
                _logger.LogDebug(ex, "Stopping the user capture agent failed (it may already have exited)");
            }
            finally
            {
                // Runs even when Kill fails, so the process handle is always released.
                process.Dispose();
            }
        }
    }
}
