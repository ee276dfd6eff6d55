using System.Diagnostics;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>The result of one component check.</summary>
public enum HealthState
{
    Ok,
    Warning,
    Fail,
}

/// <summary>
/// Checks the pieces sharing needs on this computer - the background service and its per-user agent -
/// and starts the service when it is installed but stopped. The service is read and started through
/// the Windows service control tool (sc.exe).
/// </summary>
public sealed class ComponentHealthService
{
    private readonly ILogger<ComponentHealthService> _logger;
    private readonly Func<bool> _agentConnected;

    public ComponentHealthService(ILogger<ComponentHealthService> logger, Func<bool> agentConnected)
    {
        _logger = logger;
        _agentConnected = agentConnected;
    }

    /// <summary>
    /// Runs every check. With <paramref name="fix"/>, a stopped service is started where that needs no
    /// administrator approval; <c>fixable</c> is true when it is still stopped and approval would start it.
    /// </summary>
    public async Task<(List<HealthItem> checks, bool fixable)> CheckAsync(bool fix)
    {
        var checks = new List<HealthItem>();
        var (exists, state, startType) = GetServiceState();
        var running = string.Equals(state, "RUNNING", StringComparison.OrdinalIgnoreCase);
        if (exists && !running && fix && await TryStartServiceAsync(elevateIfDenied: false))
        {
            (exists, state, startType) = GetServiceState();
            running = string.Equals(state, "RUNNING", StringComparison.OrdinalIgnoreCase);
        }

        checks.Add(!exists
            ? new HealthItem("Background service", HealthState.Warning,
                "not installed - UAC prompts and elevated windows cannot be controlled (Enable full control installs it)")
            : running
                ? new HealthItem("Background service", HealthState.Ok, $"running (start type: {startType})")
                : new HealthItem("Background service", HealthState.Fail, $"{state.ToLowerInvariant()} (start type: {startType})"));

        if (exists)
        {
            checks.Add(_agentConnected()
                ? new HealthItem("Desktop agent", HealthState.Ok, "connected")
                : new HealthItem("Desktop agent", HealthState.Warning, "not connected - it starts with sharing"));
        }

        foreach (var item in checks)
            _logger.LogInformation("Component check: {Item}", item);
        return (checks, exists && !running);
    }

    /// <summary>One line per check, for a message box.</summary>
    public static string Format(IEnumerable<HealthItem> checks) => string.Join(Environment.NewLine, checks);

    /// <summary>Whether the service is installed, its state (e.g. RUNNING, STOPPED) and its start type.</summary>
    public (bool exists, string state, string startType) GetServiceState()
    {
        var query = RunSc("query " + ProductBinaries.ServiceName);
        if (query is null || query.Value.ExitCode != 0)
            return (false, "MISSING", "none");
        var config = RunSc("qc " + ProductBinaries.ServiceName);
        return (true, ScField(query.Value.Output, "STATE") ?? "UNKNOWN",
            config is null ? "unknown" : ScField(config.Value.Output, "START_TYPE") ?? "unknown");
    }

    /// <summary>
    /// Starts the service. When Windows refuses for lack of rights and <paramref name="elevateIfDenied"/>
    /// is set, asks for administrator approval, sets the service to start automatically and starts it.
    /// </summary>
    public async Task<bool> TryStartServiceAsync(bool elevateIfDenied)
    {
        var start = await Task.Run(() => RunSc("start " + ProductBinaries.ServiceName));
        // 1056: already running.
        if (start is { ExitCode: 0 or 1056 })
            return true;
        // 5: access denied.
        if (start is not { ExitCode: 5 } || !elevateIfDenied)
        {
            _logger.LogInformation("Could not start the VeldeVia service (sc exit {Code})", start?.ExitCode);
            return false;
        }

        try
        {
            using var elevated = Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c sc config {ProductBinaries.ServiceName} start= auto & sc start {ProductBinaries.ServiceName}")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (elevated is null) return false;
            await elevated.WaitForExitAsync();
            return string.Equals(GetServiceState().state, "RUNNING", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            _logger.LogInformation("Starting the VeldeVia service: the administrator prompt was declined");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not start the VeldeVia service elevated");
            return false;
        }
    }

    private (int ExitCode, string Output)? RunSc(string arguments)
    {
        try
        {
            using var sc = Process.Start(new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (sc is null) return null;
            var output = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            return (sc.ExitCode, output);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "sc.exe {Args} failed", arguments);
            return null;
        }
    }

    /// <summary>The first word after "NAME :" in sc.exe output, e.g. "STATE : 4  RUNNING" gives RUNNING.</summary>
    private static string? ScField(string output, string name)
    {
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length < 2 || !parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            var words = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 1 ? words[1] : words.FirstOrDefault();
        }
        return null;
    }
}
