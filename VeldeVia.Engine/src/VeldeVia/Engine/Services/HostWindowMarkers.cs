namespace VeldeVia.Engine.Services;

public static class HostWindowMarkers
{
/// <summary>The host's viewer-connections panel window.</summary>
public const string ViewerPanel = "VeldeViaViewerConnectionsPanel";
}
