namespace VeldeVia.Client.Controls;

/// <summary>The two tabs of the connections card: this machine's viewers, or the hosts it watches.</summary>
public enum ConnectionTab
{
    Viewers,
    Hosts,
}
