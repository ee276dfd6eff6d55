using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace IceCandidates;

/// <summary>Filesystem roots for logs.</summary>
internal static class LogPaths
{
    // Cached: checked once per process.
    private static readonly bool runningUnderTests = IsTestHost();

    private static bool IsTestHost()
    {
        try
        {
            // Matches test runner host names; any failure reading the entry assembly counts as not
            // under tests.
            var name = Assembly.GetEntryAssembly()?.GetName().Name;
            return name != null
                && (name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("vstest.console", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The log directory for this process.</summary>
    public static string LogDirectory => ResolveLogDirectory(
        runningUnderTests,
        IsService(),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Path.GetTempPath());

    /// <summary>
    /// The location <see cref="LogDirectory"/> resolves to, given the facts about the
    /// process - split out so the resolution is testable.
    /// </summary>
    internal static string ResolveLogDirectory(bool tests, bool service, string machine, string user, string temp)
    {
        // Test runs log under temp, keeping them out of real machine or user log folders.
        var root = tests
            ? Path.Combine(temp, "VeldeVia-tests")
            : (service ? machine : user);

        return Path.Combine(root, "VeldeVia", "logs");
    }

    /// <summary>A non-interactive or SYSTEM session.</summary>
    private static bool IsService()
    {
        try
        {
            // A non-interactive process counts as a service without checking its identity.
            if (!Environment.UserInteractive)
            {
                return true;
            }
            using var identity = WindowsIdentity.GetCurrent();
            // A SYSTEM account in an interactive session also logs to the machine-wide folder.
            return identity.IsSystem;
        }
        catch
        {
            // If identity lookup fails, logging falls back to the per-user folder.
            return false;
        }
    }

    /// <summary>
    /// Built from LogDirectory on every read, so the service check runs again each time.
    /// </summary>
    public static string QualityDirectory => Path.Combine(LogDirectory, "quality");

    public static string FramesDirectory => Path.Combine(LogDirectory, "frames");
}
