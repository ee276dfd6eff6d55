using System;
using System.Diagnostics;
using System.IO;
using static VeldeVia.BootstrapperApp.OneSetup;

namespace VeldeVia.BootstrapperApp;

/// <summary>
/// Reads the installed machine build and whether the known machine install is older than
/// this setup.
/// </summary>
internal static class MachineInstallUpdate
{
    /// <summary>The ProductVersion or FileVersion of the EXE in a known install folder, if any.</summary>
    internal static Version? InstalledVersion(string installFolder)
    {
        // Any file or version-read error means no known version rather than a failure.
        try
        {
            var exe = Path.Combine(installFolder, "VeldeVia.exe");
            if (!File.Exists(exe))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(exe);
            // ProductVersion is preferred; FileVersion is only tried when it is missing or does
            // not parse.
            return ParseVersion(info.ProductVersion) ?? ParseVersion(info.FileVersion);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Parses a version of two to four fields, ignoring anything from the first '+', '-' or space.</summary>
    internal static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // ProductVersion can carry a channel suffix ("3.6.0+g37db9bf"); FileVersion can carry a
        // git commit after a space ("3.9.2.0 (0b2d44a)") or a pre-release tag ("3.9.2.0-rc.1").
        var trimmed = text.Trim();
        var suffix = trimmed.IndexOfAny(new[] { '+', '-', ' ' });
        if (suffix >= 0)
        {
            trimmed = trimmed[..suffix];
        }

        // A single field such as "3" fails Version.TryParse and yields null.
        if (!Version.TryParse(trimmed, out var parsed))
        {
            return null;
        }

        // Fields left out parse as -1; fill them with zero so that, for example, 3.9 and
        // 3.9.0.0 compare equal.
        return new Version(
            parsed.Major,
            parsed.Minor,
            Math.Max(parsed.Build, 0),
            Math.Max(parsed.Revision, 0));
    }

    /// <summary>
    /// An unknown version on either side is never reported as outdated.
    /// </summary>
    internal static bool IsOutdated(Version? installed, Version? setup) =>
        installed is not null && setup is not null && installed < setup;

    /// <summary>
    /// How this build relates to a known install. An install this EXE cannot locate reports
    /// <see cref="MachineState.None"/> and offers a normal install.
    /// </summary>
    internal static MachineState State(bool installed, Version? installedVersion, Version? setup)
    {
        if (!installed)
        {
            return MachineState.None;
        }

        // A located install with an unreadable version is treated as current.
        return IsOutdated(installedVersion, setup) ? MachineState.Older : MachineState.Current;
    }
}
