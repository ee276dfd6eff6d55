using System.Buffers.Binary;
using System.Text.Json;
using VeldeVia.Shared.Models;

namespace VeldeVia.Shared.Protocol;

/// <summary>
/// The session agent's named pipe. Each message is an 8-byte header - the
/// <see cref="PipeMessageType"/> (uint32) and the payload length (int32), both little-endian - then
/// the payload: JSON for every message but <see cref="PipeMessageType.Frame"/>, whose payload
/// <see cref="PipeFrameCodec"/> reads.
/// </summary>
public static class PipeProtocol
{
    public const int HeaderSize = 8;

    public static readonly JsonSerializerOptions Json = new();

    /// <summary>The agent pipe the service's agent serves for a Windows session.</summary>
    public static string PipeNameForSession(int sessionId) => $"VeldeViaAgent_{sessionId}";

    /// <summary>The pipe of the per-user agent that a user's own client starts for its session.</summary>
    public static string UserPipeNameForSession(int sessionId) => $"VeldeViaUserAgent_{sessionId}";

    /// <summary>The mutex the per-user agent holds for as long as it runs.</summary>
    public static string UserAgentMutexName(int sessionId) => $@"Global\VeldeViaUserAgent_{sessionId}";

    public static Task<(PipeMessageType Type, byte[] Payload)> ReadMessageAsync(Stream stream, int maxPayloadBytes, CancellationToken ct) =>
        ReadMessageAsync(stream, maxPayloadBytes, null, ct);

    /// <summary>
    /// Reads one message. <paramref name="allocator"/> may hand out the payload buffer for a type and
    /// length (it must be exactly that long), or null to have one allocated.
    /// </summary>
    /// <exception cref="EndOfStreamException">The stream ended inside a message.</exception>
    /// <exception cref="InvalidDataException">The length is negative or over <paramref name="maxPayloadBytes"/>.</exception>
    public static async Task<(PipeMessageType Type, byte[] Payload)> ReadMessageAsync(
        Stream stream, int maxPayloadBytes, Func<PipeMessageType, int, byte[]?>? allocator, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var type = (PipeMessageType)BinaryPrimitives.ReadUInt32LittleEndian(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        if (length < 0 || length > maxPayloadBytes)
        {
            throw new InvalidDataException($"A {type} message claims {length} bytes; at most {maxPayloadBytes} are accepted.");
        }

        if (length == 0)
        {
            return (type, Array.Empty<byte>());
        }

        var payload = allocator?.Invoke(type, length) ?? new byte[length];
        await stream.ReadExactlyAsync(payload.AsMemory(0, length), ct).ConfigureAwait(false);
        return (type, payload);
    }

    /// <summary>Writes one message with <paramref name="message"/> as its JSON payload, in one write.</summary>
    public static async Task WriteJsonAsync<T>(Stream stream, PipeMessageType type, T message, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        var buffer = new byte[HeaderSize + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)type);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), json.Length);
        json.CopyTo(buffer, HeaderSize);
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The JSON payload as a <typeparamref name="T"/>; null when it is empty or unreadable.</summary>
    public static T? Deserialize<T>(byte[] payload) where T : class
    {
        if (payload.Length == 0)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(payload, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
