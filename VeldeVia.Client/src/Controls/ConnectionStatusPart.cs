namespace VeldeVia.Client.Controls;

/// <summary>Which parts a <see cref="ConnectionStatusPanel"/> shows: hosting, viewing, or both side by side.</summary>
public enum ConnectionStatusPart
{
    Both,
    Hosting,
    Viewing,
}
