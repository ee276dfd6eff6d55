using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Services;

/// <summary>
/// Turns a running per-user client into a full, for-all-users install.
/// </summary>
public sealed class FullInstallService
{
    private readonly UpdateService _updates;
    private readonly ILogger<FullInstallService> _logger;

    public FullInstallService(UpdateService updates, ILogger<FullInstallService> logger)
    {
        _updates = updates;
        _logger = logger;
    }

    /// <summary>
    /// Downloads the full installer for the version already being served and launches it. The caller
    /// (the UI) is told what happened as an outcome, not as an exception; the per-user app keeps running
    /// regardless.
    /// </summary>
    /// <param name="why">What triggered the request, for the log only.</param>
    /// <param name="progress">Download progress for the banner; may be <c>null</c>.</param>
    /// <param name="ct">Cancelled if the dialog is closed.</param>
    public async Task<(FullInstallOutcome Outcome, string? Detail)> RunAsync(
        string why, IProgress<double>? progress, CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Enable full control requested ({Why}) - fetching the full VeldeVia installer", why);

            // LastServed is the result of the most recent update check; null means no check has
            // succeeded yet.
            var info = _updates.LastServed;
            if (info is null)
            {
                // The app may have launched and been asked before its first check finished; ask now
                // rather than refusing while the server is in fact reachable.
                await _updates.CheckAsync();
                info = _updates.LastServed;
            }
            if (info is null)
            {
                _logger.LogWarning("Enable full control: the update server could not be reached");
                return (FullInstallOutcome.ServerUnavailable, null);
            }

            // Never offer to "upgrade" to something older than what is running: that is a downgrade.
            if (IsOlderThanRunning(info.LatestVersion, UpdateService.CurrentVersion))
            {
                _logger.LogWarning("Enable full control: the server's full installer is {Served}, older than this app ({Running}); not installing it",
                    info.LatestVersion, UpdateService.CurrentVersion);
                return (FullInstallOutcome.ServerOlder, null);
            }

            if (!_updates.HasDownloadCandidate(info))
            {
                _logger.LogWarning("Enable full control: the server publishes no full installer");
                return (FullInstallOutcome.NoInstallerPublished, null);
            }

            var path = await _updates.DownloadAsync(info, progress, ct);
            // DownloadAsync signals failure by returning null; the failure detail is left to its
            // own logging.
            if (path is null) return (FullInstallOutcome.DownloadFailed, null);

            if (!_updates.LaunchInstaller(path))
                return (FullInstallOutcome.LaunchFailed, path);

            _logger.LogInformation("Full installer started from {Path}; it asks for administrator rights and then replaces this per-user copy", path);
            return (FullInstallOutcome.Started, path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Enable full control failed");
            // Every unexpected exception is reported as DownloadFailed, so the UI always gets an
            // outcome and never an exception.
            return (FullInstallOutcome.DownloadFailed, null);
        }
    }

    // ---- the packaged route ------------------------------------------------------------------------

    /// <summary>The machine package riding next to this executable, or <c>null</c> for every ordinary build.</summary>
    internal FullControlInfo? Embedded => FullControlPackage.Load(AppContext.BaseDirectory);

    /// <summary>
    /// Turns this per-user copy into a for-all-users install by running the staged MSI through the
    /// elevated helper:
    ///
    /// <list type="number">
    /// <item>Copies the staged MSI out of the per-user folder and re-checks its SHA-256.</item>
    /// <item>Checks whether the machine already has the .NET Desktop Runtime version the manifest names,
    /// by the presence of its shared-framework folder.</item>
    /// <item>If it is missing, downloads the runtime setup from the manifest's own URL, checked against
    /// its SHA-256.</item>
    /// <item>Hands everything to the elevated helper as ONE command line and waits for it.</item>
    /// </list>
    ///
    /// A declined prompt is reported exactly as such; the per-user copy keeps working when nobody
    /// approves elevation.
    /// </summary>
    /// <param name="info">The manifest read from next to this executable.</param>
    /// <param name="status">Phase text for the dialog; may be <c>null</c>.</param>
    /// <param name="progress">Runtime download progress; may be <c>null</c>.</param>
    /// <param name="ct">Cancelled if the dialog closes.</param>
    internal async Task<(FullInstallOutcome Outcome, string? Detail)> RunEmbeddedAsync(
        FullControlInfo info, IProgress<string>? status, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        string? logPath = null;
        try
        {
            // AppContext.BaseDirectory, not ProcessPath's folder: a single-file app is asked for
            // its folder as it actually runs, which is what "next to this executable" has to mean.
            var source = Path.Combine(AppContext.BaseDirectory, FullControlPackage.FolderName, info.PackageFileName);
            status?.Report("Preparing...");

            // One staging folder per package version, so a previous version's folder is never
            // confused for this one.
            var staging = Path.Combine(UpdateService.DownloadDirectory,
                "fullcontrol-" + UpdateService.SafeFileName(info.ProductVersion));
            // CreateDirectory does nothing if the folder already exists, so running this again
            // reuses the folder and overwrites the copy inside it.
            Directory.CreateDirectory(staging);

            var msi = Path.Combine(staging, info.PackageFileName);
            // The MSI is copied into staging so that the helper acts on this copy; the helper
            // verifies the copy, not the file in the app folder.
            await Task.Run(() => File.Copy(source, msi, overwrite: true), ct);

            // The helper re-checks this itself; checking it here as well turns a garbled copy into a
            // clear result instead of an exit code.
            var sha = await Task.Run(() => FullControlPackage.Sha256Of(msi), ct);
            // The comparison ignores case, because the manifest only guarantees 64 hex digits, not
            // lower case.
            if (!string.Equals(sha, info.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError("Enable full control: {Package} does not match its recorded SHA-256 {Sha}; not running it",
                    source, info.PackageSha256);
                return (FullInstallOutcome.PackageDamaged, null);
            }

            string? runtimePath = null;
            // The check only looks for the exact version folder under the native Program Files; a
            // different patch version counts as not installed.
            if (FullControlPackage.RuntimeInstalled(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), info.RuntimeVersion))
            {
                _logger.LogInformation("Enable full control: .NET Desktop Runtime {Version} is installed already",
                    info.RuntimeVersion);
            }
            else
            {
                _logger.LogInformation("Enable full control: .NET Desktop Runtime {Version} is not installed; fetching it (Microsoft first, then this product's server)",
                    info.RuntimeVersion);
                status?.Report("Downloading Microsoft .NET (needed once)...");

                // A VersionInfo carrying nothing but the runtime link, so the same download path does
                // the fetching as every other installer.
                var runtimeInfo = new UpdateService.VersionInfo(
                    ".NET Desktop Runtime " + info.RuntimeVersion,
                    "",
                    info.RuntimeUrl,
                    "",
                    info.RuntimeFileName,
                    0,
                    info.RuntimeSha256,
                    "",
                    "config",
                    "/downloads/" + info.RuntimeFileName,
                    "",
                    "",
                    0,
                    "",
                    "",
                    "");

                var savedRuntime = await _updates.DownloadAsync(runtimeInfo, progress, ct);
                if (savedRuntime is null) return (FullInstallOutcome.RuntimeDownloadFailed, null);
                // The helper accepts only a fully qualified path that is already normalised, so
                // the saved path is normalised before it is handed over.
                runtimePath = Path.GetFullPath(savedRuntime);
            }

            logPath = Path.Combine(staging, "fullcontrol-msi.log");
            // A desktop shortcut is requested from the MSI only when this user already has one.
            var shortcut = File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "VeldeVia.lnk"));

            var request = new FullControlRequest(msi, info.PackageSha256,
                runtimePath, runtimePath is null ? null : info.RuntimeSha256, logPath, shortcut);

            status?.Report("Waiting for Windows administrator approval...");
            // ProcessPath can be null; in that case the path falls back to the executable's
            // expected name in the app folder.
            var self = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VeldeVia.exe");
            var args = FullControlPackage.HelperArguments(request);
            _logger.LogInformation("Enable full control: starting {Exe} {Args} elevated", self, args);

            // ShellExecute with the whole argument line as one string, elevated, working in the staging
            // folder; every file the helper acts on is an absolute path it verifies by hash.
            Process? process;
            try
            {
                // Process.Start blocks until the UAC prompt is answered, so it runs on the thread
                // pool and the UI stays responsive.
                process = await Task.Run(() => Process.Start(new ProcessStartInfo
                {
                    FileName = self,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = staging,
                }), ct);
            }
            catch (System.ComponentModel.Win32Exception x) when (x.NativeErrorCode == 1223)
            {
                // UAC's "The operation was canceled by the user" (ERROR_CANCELLED). The per-user app is
                // untouched and keeps working exactly as it was.
                _logger.LogInformation("Enable full control: the administrator prompt was declined");
                return (FullInstallOutcome.Cancelled, null);
            }
            // With ShellExecute, a null result means no new process handle was returned, so there
            // is no exit code to wait for.
            if (process is null) return (FullInstallOutcome.InstallFailed, logPath);

            int code;
            using (process)
            {
                status?.Report(runtimePath is null
                    ? "Installing VeldeVia full control..."
                    : "Installing Microsoft .NET and VeldeVia full control...");
                // Cancelling stops the wait but not the elevated helper, which keeps running; the
                // OperationCanceledException is reported as Cancelled.
                await process.WaitForExitAsync(ct);
                code = process.ExitCode;
            }

            var exit = FullControlPackage.ClassifyExit(code);
            // Checked after the helper exits, so a non-zero code that still left an all-users
            // install behind counts as Installed.
            var installed = PerUserInstallCleanup.MachineInstallFolder() is not null;

            // The all-users install being present decides; the exit code only explains a failure.
            _logger.LogInformation("Enable full control: the elevated install exited with {Code} ({Exit}); all-users install present = {Installed}; log {Log}",
                code, exit, installed, logPath);

            if (installed) return (FullInstallOutcome.Installed, logPath);
            return (exit switch
            {
                FullControlExit.Cancelled => FullInstallOutcome.Cancelled,
                FullControlExit.AnotherInstallRunning => FullInstallOutcome.AnotherInstallRunning,
                FullControlExit.PackageDamaged => FullInstallOutcome.PackageDamaged,
                FullControlExit.RuntimeFailed => FullInstallOutcome.RuntimeInstallFailed,
                _ => FullInstallOutcome.InstallFailed,
            }, logPath);
        }
        catch (OperationCanceledException)
        {
            // logPath is null here if cancellation came before the request was built.
            return (FullInstallOutcome.Cancelled, logPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Enable full control from the embedded package failed");
            return (FullInstallOutcome.InstallFailed, logPath);
        }
    }

    /// <summary>True when the served version is older than this running one - the downgrade guard.</summary>
    internal static bool IsOlderThanRunning(string servedVersion, Version running)
        => Version.TryParse(servedVersion, out var served)
           && UpdateService.Normalize(served) < UpdateService.Normalize(running);
}
