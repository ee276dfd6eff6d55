using System.Diagnostics;

namespace VeldeVia.Client.Services;

/// <summary>
/// The elevated run (<c>VeldeVia.exe --install-full-control ...</c>) that <see cref="FullInstallService"/>
/// starts: checks the staged files against the hashes on its command line, installs the .NET Desktop
/// Runtime when one was staged, then runs the all-users MSI. The exit code is what
/// <see cref="FullControlPackage.ClassifyExit"/> reads.
/// </summary>
public static class FullControlElevatedInstall
{
    /// <summary>ERROR_INVALID_PARAMETER: not a command line the per-user app writes.</summary>
    private const int ExitBadArguments = 87;

    /// <param name="args">The arguments after <see cref="FullControlPackage.HelperArgument"/>.</param>
    public static int Run(IEnumerable<string> args)
    {
        var request = FullControlPackage.ParseHelperArguments(args);
        if (request is null)
        {
            CrashLog.LogError("Full control helper: refused a command line the app does not write");
            return ExitBadArguments;
        }

        try
        {
            if (!HashMatches(request.MsiPath, request.MsiSha256)
                || (request.RuntimePath is not null && !HashMatches(request.RuntimePath, request.RuntimeSha256!)))
            {
                CrashLog.LogError("Full control helper: a staged file no longer matches its SHA-256; not running it");
                return FullControlPackage.ExitPackageDamaged;
            }

            if (request.RuntimePath is not null)
            {
                var runtimeExit = RunAndWait(request.RuntimePath, FullControlPackage.RuntimeArguments);
                CrashLog.LogInformation("Full control helper: .NET Desktop Runtime setup exited with {Code}", runtimeExit);
                if (!FullControlPackage.RuntimeSucceeded(runtimeExit))
                    return FullControlPackage.ExitRuntimeFailed;
            }

            var msiExit = RunAndWait(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                FullControlPackage.MsiArguments(request.MsiPath, request.LogPath, request.DesktopShortcut));
            CrashLog.LogInformation("Full control helper: msiexec exited with {Code}; log {Log}", msiExit, request.LogPath);
            return msiExit;
        }
        catch (Exception ex)
        {
            CrashLog.LogError(ex, "Full control helper failed");
            return 1603; // ERROR_INSTALL_FAILURE
        }
    }

    private static bool HashMatches(string path, string sha256) =>
        File.Exists(path) && string.Equals(FullControlPackage.Sha256Of(path), sha256, StringComparison.OrdinalIgnoreCase);

    private static int RunAndWait(string exe, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true })
                            ?? throw new InvalidOperationException($"{exe} did not start");
        process.WaitForExit();
        return process.ExitCode;
    }
}
