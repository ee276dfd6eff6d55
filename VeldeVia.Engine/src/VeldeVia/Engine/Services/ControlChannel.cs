using System.Buffers.Binary;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Services;

/// <summary>
/// The control data channel between a host and a viewer. Each message is one ControlEnvelope in
/// JSON: its kind and the DTO as JSON. Sends go out in order from a queue, so a caller never waits
/// for the channel unless it awaits <see cref="SendControlAsync{T}"/>. A chunk of a file pull is a
/// binary message instead: <see cref="ControlFrameType.Chunk"/>, the pull id, the offset, the bytes.
/// </summary>
public sealed class ControlChannel : IDisposable, IControlLink
{
    public const string Label = "veldevia_control";

    /// <summary>The JSON options of every payload and envelope on the channel.</summary>
    public static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    private readonly RTCDataChannel channel;
    private readonly ILogger logger;
    private readonly string peer;
    private readonly object sendLock = new();
    private readonly Queue<(byte[] Data, TaskCompletionSource? Done)> pending = new();
    private long queuedBytes;
    private bool pumping;
    private volatile bool disposed;
    private volatile bool received;

    public ControlChannel(RTCDataChannel channel, ILogger logger, string label)
    {
        this.channel = channel;
        this.logger = logger;
        peer = label;
        channel.onopen += OnOpen;
        channel.onclose += OnClose;
        channel.onmessage += OnMessage;
    }

    public static bool IsControlLabel(string? label) => label == Label;

    public event Action? Opened;
    public event Action? Closed;
    public event Action<ControlEnvelope>? ControlReceived;
    public event Action<int, long, byte[]>? ChunkReceived;

    public bool IsOpen => !disposed && channel.readyState == RTCDataChannelState.open;

    /// <summary>True once anything arrived from the other end.</summary>
    public bool HasReceived => received;

    /// <summary>The bytes and the messages waiting to be sent.</summary>
    public (long, int) SendQueue
    {
        get
        {
            lock (sendLock)
                return (queuedBytes, pending.Count);
        }
    }

    /// <summary>Queues a message without waiting for it; on a closed channel it is dropped.</summary>
    public void Post<T>(ControlMessageKind kind, T dto) => Enqueue(kind, dto, null);

    /// <summary>Queues a message; the task ends when it was handed to the channel.</summary>
    public Task SendControlAsync<T>(ControlMessageKind kind, T dto)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(kind, dto, done);
        return done.Task;
    }

    public Task SendControlAsync(ControlMessageKind kind, object? payload) => SendControlAsync<object?>(kind, payload);

    public Task SendControlRawAsync(ControlMessageKind kind, string? payloadJson)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsOpen)
            Enqueue(JsonSerializer.SerializeToUtf8Bytes(new ControlEnvelope { Kind = kind, PayloadJson = payloadJson }, PayloadJson), done);
        else
            done.TrySetResult();
        return done.Task;
    }

    public Task SendChunkAsync(int pullId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!IsOpen)
        {
            done.TrySetResult();
            return done.Task;
        }
        var frame = new byte[13 + data.Length];
        frame[0] = (byte)ControlFrameType.Chunk;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1), pullId);
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(5), offset);
        data.Span.CopyTo(frame.AsSpan(13));
        Enqueue(frame, done);
        return done.Task.WaitAsync(ct);
    }

    private void Enqueue<T>(ControlMessageKind kind, T dto, TaskCompletionSource? done)
    {
        if (!IsOpen)
        {
            logger.LogDebug("Control message {Kind} to {Peer} dropped: the channel is not open", kind, peer);
            done?.TrySetResult();
            return;
        }
        var envelope = new ControlEnvelope { Kind = kind, PayloadJson = JsonSerializer.Serialize(dto, PayloadJson) };
        Enqueue(JsonSerializer.SerializeToUtf8Bytes(envelope, PayloadJson), done);
    }

    private void Enqueue(byte[] data, TaskCompletionSource? done)
    {
        lock (sendLock)
        {
            pending.Enqueue((data, done));
            queuedBytes += data.Length;
            if (pumping)
                return;
            pumping = true;
        }
        _ = Task.Run(Pump);
    }

    private void Pump()
    {
        while (true)
        {
            (byte[] Data, TaskCompletionSource? Done) next;
            lock (sendLock)
            {
                if (pending.Count == 0)
                {
                    pumping = false;
                    return;
                }
                next = pending.Dequeue();
            }
            Exception? failure = null;
            try
            {
                channel.send(next.Data, 0, next.Data.Length);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Control message to {Peer} not sent", peer);
                failure = ex;
            }
            lock (sendLock)
                queuedBytes -= next.Data.Length;
            if (failure == null)
                next.Done?.TrySetResult();
            else
                next.Done?.TrySetException(failure);
        }
    }

    private void OnOpen()
    {
        logger.LogInformation("Control channel to {Peer} open", peer);
        Opened?.Invoke();
    }

    private void OnClose()
    {
        logger.LogInformation("Control channel to {Peer} closed", peer);
        Closed?.Invoke();
    }

    private void OnMessage(RTCDataChannel source, DataChannelPayloadProtocols protocol, byte[] data)
    {
        received = true;
        // A JSON envelope starts with '{', so the chunk's type byte cannot be mistaken for one.
        if (data.Length >= 13 && data[0] == (byte)ControlFrameType.Chunk)
        {
            ChunkReceived?.Invoke(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1)), BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(5)), data[13..]);
            return;
        }
        ControlEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ControlEnvelope>(data, PayloadJson);
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "Malformed control message from {Peer}", peer);
            return;
        }
        if (envelope != null)
            ControlReceived?.Invoke(envelope);
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        channel.onopen -= OnOpen;
        channel.onclose -= OnClose;
        channel.onmessage -= OnMessage;
        lock (sendLock)
        {
            while (pending.Count > 0)
                pending.Dequeue().Done?.TrySetResult();
            queuedBytes = 0;
        }
    }
}
