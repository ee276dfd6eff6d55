using Microsoft.Win32;

namespace VeldeVia.Client.Services;

/// <summary>
/// Decides whether hosting runs through the all-users service or inside this process.
/// </summary>
public static class HostingRoutePolicy
{
    public const string ForceInProcessVariable = "VELDEVIA_HOST_INPROCESS";

    /// <summary>
    /// The service route is used only when the service is installed and in-process hosting has not
    /// been forced.
    /// </summary>
    public static HostingRoute Choose(bool serviceInstalled, bool forceInProcess) =>
        serviceInstalled && !forceInProcess ? HostingRoute.Service : HostingRoute.InProcess;

    public static HostingRoute ChooseForThisMachine() =>
        Choose(ServicePresence.IsInstalled(), ForceInProcessRequested());

    /// <summary>
    /// Always returns false, so ForceInProcessVariable is never consulted and the choice depends
    /// only on whether the service is present.
    /// </summary>
    private static bool ForceInProcessRequested() => false;
}

/// <summary>
/// Whether the all-users host service is registered on this machine, read from its service key.
/// </summary>
public static class ServicePresence
{
    public static bool IsInstalled()
    {
        try
        {
            // A missing key returns null, which means not installed.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\VeldeViaService");
            return key is not null;
        }
        catch
        {
            // ACL hiccup or registry weirdness: the Service route is the fail-closed choice.
            return true;
        }
    }
}
