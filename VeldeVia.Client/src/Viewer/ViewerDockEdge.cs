namespace VeldeVia.Client.Viewer;

/// <summary>The window edge a viewer's command bar sits on.</summary>
public enum ViewerDockEdge
{
    Left,
    Right,
    Top
}
