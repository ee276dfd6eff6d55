// Decides what the ONE setup does for whoever is running it.
namespace VeldeVia.BootstrapperApp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>What the one setup does for whoever is running it.</summary>
/// <remarks>
/// Run by a person, it offers to update or open a copy installed for everyone on the computer,
/// installs just for that person when asked to install automatically, or asks for whom.
///
/// Run silently, it installs or updates for everyone only where the session has the rights
/// for it, and otherwise installs just for this person or does nothing.
/// </remarks>
internal static class OneSetup
{
    /// <summary>The full setup's file name.</summary>
    internal const string FullSetupFileName = "VeldeVia_Setup_x64.exe";

    /// <summary>Windows' "the requested operation requires elevation."</summary>
    internal const int ErrorElevationRequired = 740;

    /// <summary>MSI's "the person declined the UAC prompt".</summary>
    internal const int ErrorInstallUserExit = 1602;

    internal enum MachineState { None, Older, Current }

    internal enum Route
    {
        /// <summary>Install just for this person, the way the app has always been installed. No prompt.</summary>
        InstallForMe,

        /// <summary>Ask for whom, then act.</summary>
        ChooseScope,

        /// <summary>Run the full setup, showing it.</summary>
        RunFullSetup,

        /// <summary>Run the full setup silently.</summary>
        RunFullSetupQuiet,

        /// <summary>Ask before changing what other people on this computer use.</summary>
        OfferMachineUpdate,

        /// <summary>They are running the copy the computer uses.</summary>
        OpenMachine,

        /// <summary>Nothing to do in this session.</summary>
        Nothing,

        /// <summary>An all-users install asked for from a session without the rights for one.</summary>
        RefuseNotElevated,
    }

    /// <summary>Which way the setup goes for this session.</summary>
    internal static Route Decide(
        bool silent, bool autoInstall, bool elevated, bool isSystem, bool allUsersAsked, bool forMeInstalled,
        MachineState machine)
    {
        // A person running it: an existing all-users copy takes precedence over AutoInstall and
        // over the all-users request.
        if (!silent)
        {
            if (machine == MachineState.Older)
            {
                return Route.OfferMachineUpdate;
            }

            if (machine == MachineState.Current)
            {
                return Route.OpenMachine;
            }

            // AutoInstall with AllUsers asked hands off to the full setup, shown, so it can ask
            // for elevation itself.
            if (autoInstall)
            {
                return allUsersAsked ? Route.RunFullSetup : Route.InstallForMe;
            }

            return Route.ChooseScope;
        }

        // The SYSTEM account always installs or updates for everyone unless the current version is
        // already there, whatever was asked.
        if (isSystem)
        {
            return machine == MachineState.Current ? Route.Nothing : Route.RunFullSetupQuiet;
        }

        if (elevated)
        {
            switch (machine)
            {
                case MachineState.Older:
                    return Route.RunFullSetupQuiet;
                case MachineState.Current:
                    return Route.Nothing;
                default:
                    // With no all-users copy, an elevated session installs for everyone, except
                    // that it keeps a person's own copy unless all-users was asked.
                    return !forMeInstalled || allUsersAsked ? Route.RunFullSetupQuiet : Route.InstallForMe;
            }
        }

        // Without rights, any all-users copy is left alone and no personal copy is added beside
        // it.
        if (machine != MachineState.None)
        {
            return Route.Nothing;
        }

        // Installing for everyone cannot succeed here, so it is refused rather than quietly
        // narrowed to this person.
        return allUsersAsked ? Route.RefuseNotElevated : Route.InstallForMe;
    }

    /// <summary>Whether the exit code is nothing gone wrong.</summary>
    /// <remarks>0 is success. 3010 and 3011 are "restart to finish", which is still this machine
    /// being on the new version.</remarks>
    internal static bool Succeeded(int exitCode) =>
        exitCode == 0 || exitCode == 3010 || exitCode == 3011;

    /// <summary>Whether the exit code means the person declined.</summary>
    internal static bool Declined(int exitCode) =>
        exitCode is ErrorInstallUserExit or unchecked((int)0x80070642); // 80070642 = the same 1602 as HRESULT

    /// <summary>The command line the full setup is run with.</summary>
    /// <remarks>
    /// Quiet names <c>/quiet</c> and <c>/norestart</c>; otherwise the full setup installs
    /// automatically. Everything forwarded passes through except <c>AllUsers</c> and
    /// <c>AutoInstall</c>, sorted by name.
    /// </remarks>
    internal static List<string> Arguments(
        bool quiet, IReadOnlyDictionary<string, string> forwarded, bool? desktopShortcut,
        bool? sendInstallLog
    )
    {
        // The quiet switches, or AutoInstall=1, always come before the name=value options.
        List<string> args = new();
        if (quiet)
        {
            args.Add("/quiet");
            args.Add("/norestart");
        }
        else
        {
            args.Add("AutoInstall=1");
        }

        // Keys are compared ignoring case, so a later key differing only in case replaces the
        // earlier one: the last value wins.
        Dictionary<string, string> rest = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, string value) in forwarded)
        {
            // AllUsers and AutoInstall are dropped because this setup settles them through the
            // route and the quiet or AutoInstall switch.
            if (key.Equals("AllUsers", StringComparison.OrdinalIgnoreCase)
                || key.Equals("AutoInstall", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rest[key] = value;
        }

        // An explicit choice overrides a forwarded option of the same name.
        if (desktopShortcut is { } wants)
        {
            rest["DesktopShortcut"] = wants ? "1" : "0";
        }

        if (sendInstallLog is { } shares)
        {
            rest["SendInstallLog"] = shares ? "1" : "0";
        }

        // Sorted by name, so the command line is the same for the same options, e.g.
        // DesktopShortcut=1 before SendInstallLog=0.
        foreach ((string key, string value) in rest.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase))
        {
            args.Add(key + "=" + value);
        }

        return args;
    }

    /// <summary>The all-users setup this folder carries, or null.</summary>
    /// <remarks>
    /// It is in the same folder as this program; nothing further is looked for.
    /// </remarks>
    internal static string? FullSetupPath(string baFolder)
    {
        string path = Path.Combine(baFolder, FullSetupFileName);
        return File.Exists(path) ? path : null;
    }

    internal static async Task<int?> RunAsync(
        string path, IReadOnlyList<string> arguments, Action<string> log)
    {
        try
        {
            ProcessStartInfo startInfo = new(path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path) ?? "",
            };
            // ArgumentList quotes each entry on its own, so a value with spaces stays one
            // argument. Only names before '=' are logged, never values.
            foreach (string arg in arguments)
            {
                startInfo.ArgumentList.Add(arg);
            }

            // Say what was run, with what, and what came back.
            log($"Starting the all-users setup {path} ({string.Join(" ", arguments.Select(a => a.Split('=')[0]))}).");
            using Process? process = Process.Start(startInfo);
            // Null means no process was started, kept apart from any exit code.
            if (process == null)
            {
                return null;
            }

            // Resumes on the caller's context, such as the UI thread, which then reads the exit
            // code and logs.
            await process.WaitForExitAsync().ConfigureAwait(true);
            log($"The all-users setup exited with {process.ExitCode} (0x{process.ExitCode:X8}).");
            return process.ExitCode;
        }
        catch (Exception e)
        {
            // Failing to start is reported as null, like Process.Start returning none, not as an
            // exit code.
            log("Could not start the all-users setup: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }
}
