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

/// <summary>A peer's copied text (<see cref="ControlMessageKind.ClipboardTextOffer"/>).</summary>
public class ClipboardTextOfferDto
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>A peer's copied files (<see cref="ControlMessageKind.ClipboardFilesOffer"/>); their bytes are pulled one file at a time.</summary>
public class ClipboardFilesOfferDto
{
    public int OfferId { get; set; }
    public List<RemoteFileDescriptor> Files { get; set; } = new();
}

/// <summary>
/// One pull of a file offer: FilePullStart names the offer, the file's index and the offset to send
/// from; FilePullCancel, FilePullComplete and FilePullError name the pull, with the reason
/// (<see cref="FilePullCancelReasons"/>) or the error.
/// </summary>
public class FilePullDto
{
    public int PullId { get; set; }
    public int OfferId { get; set; }
    public int Index { get; set; }
    public long Offset { get; set; }
    public string? Reason { get; set; }
}
