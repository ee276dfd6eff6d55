using System;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// File, process, service, registry and environment names of the product and of its
/// legacy build.
/// </summary>
public static class ProductBinaries
{
    public const string ClientExe = "VeldeVia.exe";
    public const string ServiceExe = "VeldeVia.Service.exe";
    public const string ClientProcess = "VeldeVia";
    public const string ServiceProcess = "VeldeVia.Service";
    /// <summary>
    /// Legacy names are kept so setup can still find and handle processes, services, folders and
    /// registry keys of the older build.
    /// </summary>
    public const string LegacyClientExe = "ScreenShare.Client.exe";
    public const string LegacyServiceProcess = "ScreenShare.Service";
    public const string LegacyClientProcess = "ScreenShare.Client";
    public const string LegacyAgentProcess = "ScreenShare.SessionAgent";
    public const string ServiceName = "VeldeViaService";
    public const string LegacyServiceName = "ScreenShareService";
    public const string DataFolder = "VeldeVia";
    public const string LegacyDataFolder = "ScreenShare";
    public const string RegistryKey = "SOFTWARE\\VeldeVia";
    public const string LegacyRegistryKey = "SOFTWARE\\ScreenShare";
    /// <summary>
    /// GUIDs used as upgrade codes for the per-user package and bundle; changing them breaks
    /// upgrade detection of existing installs.
    /// </summary>
    public const string PerUserPackageUpgradeCode = "{5C2B7E1A-3F64-4D8E-9A17-6B0C4E2D9F31}";
    public const string PerUserBundleUpgradeCode = "{8E4D1F07-62A3-4B95-B0C8-3A7F25E91D46}";
    public const string EnvironmentPrefix = "VELDEVIA_";
    public const string LegacyEnvironmentPrefix = "SCREENSHARE_";

    /// <summary>
    /// Lists current and legacy names together so one pass covers both builds.
    /// </summary>
    public static readonly string[] AllServiceProcesses = new[] { ServiceProcess, LegacyServiceProcess, LegacyAgentProcess };

    public static readonly string[] AllClientProcesses = new[] { ClientProcess, LegacyClientProcess };

    /// <summary>
    /// Reads an environment variable; an unset product variable falls back to the same name
    /// under the legacy prefix.
    /// </summary>
    public static string? GetEnvironmentVariable(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // An empty value counts as unset; names without the product prefix get no fallback.
        if (!string.IsNullOrEmpty(value) || !name.StartsWith(EnvironmentPrefix, StringComparison.Ordinal))
        {
            return value;
        }

        // E.g. VELDEVIA_X unset reads SCREENSHARE_X instead.
        return Environment.GetEnvironmentVariable(LegacyEnvironmentPrefix + name.Substring(EnvironmentPrefix.Length));
    }
}
