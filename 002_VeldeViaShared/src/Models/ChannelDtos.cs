namespace VeldeVia.Shared.Models;

/// <summary>One in-stream control message: its kind, and its DTO as JSON.</summary>
public class ControlEnvelope
{
    public ControlMessageKind Kind { get; set; }
    public string? PayloadJson { get; set; }
}

/// <summary>An RTP packet the host sends again over the control channel after a viewer's NACK.</summary>
public class PacketRepairDto
{
    public int Sequence { get; set; }
    public uint Timestamp { get; set; }
    /// <summary>1 when the packet carries the RTP marker bit.</summary>
    public int Marker { get; set; }
    /// <summary>The RTP payload, Base64.</summary>
    public string Payload { get; set; } = string.Empty;
}

/// <summary>Several repaired packets in one control message.</summary>
public class PacketRepairBatchDto
{
    public List<PacketRepairDto> Packets { get; set; } = new();
}

/// <summary>
/// One input event from a viewer. X and Y are normalised to the shared picture (0..1); Button,
/// KeyCode and Delta are what the session agent's input message carries on.
/// </summary>
public class InputEventDto
{
    public InputEventType EventType { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Button { get; set; }
    public int KeyCode { get; set; }
    public int Delta { get; set; }
}

/// <summary>One file or folder of a peer's clipboard file offer.</summary>
public class RemoteFileDescriptor
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Declared size in bytes; a folder has none.</summary>
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
}
