namespace VeldeVia.Client.Services;

/// <summary>Where hosting runs: inside this process, or through the all-users service (<see cref="HostingRoutePolicy"/>).</summary>
public enum HostingRoute
{
    InProcess,
    Service,
}
