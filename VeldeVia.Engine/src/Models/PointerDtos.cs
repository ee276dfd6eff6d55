namespace VeldeVia.Shared.Models;

/// <summary>Host → viewers: where every shared pointer is.</summary>
public sealed class PointerFrameDto
{
    public List<PointerPositionDto> Pointers { get; init; } = new();
}

/// <summary>One pointer, in coordinates normalised to the shared picture.</summary>
public sealed class PointerPositionDto
{
    public string Id { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public bool Visible { get; set; }
    public PointerState State { get; init; }
}

/// <summary>Host → a viewer: every shared pointer's label and colour, and which is the viewer's own.</summary>
public sealed class PointerRosterDto
{
    public string YourPointerId { get; init; } = "";
    public List<PointerRosterEntryDto> Pointers { get; init; } = new();
}

public sealed class PointerRosterEntryDto
{
    public string Id { get; init; } = "";
    public PointerKind Kind { get; init; }
    public string Label { get; init; } = "";
    public int ColorIndex { get; init; }
}
