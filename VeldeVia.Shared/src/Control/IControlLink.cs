using VeldeVia.Shared.Models;

namespace VeldeVia.Shared.Control;

/// <summary>
/// A link to one peer that carries clipboard and file-transfer traffic: control messages, and
/// chunks of a pull (pull id, offset, bytes). A WebRTC control channel is one; a link relayed over
/// the service's pipe is another.
/// </summary>
public interface IControlLink
{
    event Action<ControlEnvelope>? ControlReceived;

    event Action<int, long, byte[]>? ChunkReceived;

    event Action? Closed;

    bool IsOpen { get; }

    Task SendControlAsync(ControlMessageKind kind, object? payload);

    Task SendControlRawAsync(ControlMessageKind kind, string? payloadJson);

    Task SendChunkAsync(int pullId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct);
}
