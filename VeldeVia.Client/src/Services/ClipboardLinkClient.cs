using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// Carries controller links over the service's control pipe
/// (<c>VeldeViaControl</c>), declared as a clipboard relay.
/// </summary>
/// <remarks>
/// <para>
/// The service forwards clipboard links to this client, which proxies them to the managed
/// side as <see cref="IControlLink"/> instances. The pipe is newline-delimited JSON
/// (<see cref="ClipboardFrame"/>), and the server end is checked to be the service before
/// anything is sent.
/// </para>
/// </remarks>
public sealed class ClipboardLinkClient
{
    /// <summary>
    /// How long to wait before reconnecting to a relay that is not there or has dropped.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly ILogger _logger;
    private readonly Action<IControlLink> _onLinkOpened;
    private readonly Action<IControlLink> _onLinkClosed;
    private readonly ConcurrentDictionary<string, PipeLink> _links = new();

    /// <summary>
    /// Initialises a new <see cref="ClipboardLinkClient"/>.
    /// </summary>
    /// <param name="logger">The client's logger.</param>
    /// <param name="onLinkOpened">
    /// Invoked with an <see cref="IControlLink"/> when a proxied controller opens.
    /// </param>
    /// <param name="onLinkClosed">
    /// Invoked with the same link once it is torn down.
    /// </param>
    public ClipboardLinkClient(
        ILogger logger,
        Action<IControlLink> onLinkOpened,
        Action<IControlLink> onLinkClosed)
    {
        _logger = logger;
        _onLinkOpened = onLinkOpened;
        _onLinkClosed = onLinkClosed;
    }

    /// <summary>
    /// Maintains the relay connection for the life of the session.
    /// </summary>
    /// <param name="ct">
    /// Cancels the loop and every link it is carrying.
    /// </param>
    /// <returns>A task that completes once <paramref name="ct"/> is cancelled.</returns>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectAndPumpAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exc)
            {
                _logger.LogDebug(
                    exc, "Clipboard relay connection dropped; reconnecting");
            }

            // Links belong to one pipe connection, so every one is closed before reconnecting; the
            // service reopens the ones still live.
            CloseAllLinks();

            try
            {
                // A 2 s pause between attempts keeps a missing service from being polled in a
                // tight loop.
                await Task.Delay(RetryDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Reached on cancellation, covering links opened on a connection that was still pumping
        // when the loop broke.
        CloseAllLinks();
    }

    /// <summary>
    /// Opens the pipe, checks that the service owns it, and relays frames for as long as
    /// it lasts.
    /// </summary>
    /// <param name="ct">Aborts connection and relay when cancelled.</param>
    /// <returns>A task that completes when the relay goes away.</returns>
    private async Task ConnectAndPumpAsync(CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(
            ".", "VeldeViaControl", PipeDirection.InOut, PipeOptions.Asynchronous);
        // Times out after 3000 ms when the service is not listening; the exception is logged and
        // the loop retries.
        await pipe.ConnectAsync(3000, ct);

        // Only the service may answer.
        PipeServerIdentity.EnsureTrusted(
            pipe,
            "VeldeViaControl",
            m => _logger.LogError("{Message}", m),
            false);
        
        // One lock per connection, shared by the role declaration and every link on this pipe, so
        // frames from different links never interleave on the wire.
        var writeLock = new SemaphoreSlim(1, 1);

        // Declare the relay role.
        await WriteLineAsync(
            pipe,
            JsonSerializer.Serialize(
                new ControlRequest { Verb = ControlVerb.ClipboardRelay },
                ControlProtocol.Json),
            writeLock,
            ct);

        // A frame must fit in 512 KiB together with any unread bytes ahead of it; a longer line
        // fills the buffer and drops the connection.
        var buffer = new byte[512 * 1024];
        var used = 0;
        var first = true;

        while (!ct.IsCancellationRequested)
        {
            // Reads append after the bytes still held from an incomplete line; TryTakeLine lowers
            // used as it takes whole lines out.
            var read = await pipe.ReadAsync(buffer.AsMemory(used), ct);
            if (read == 0)
            {
                break;
            }
            used += read;

            while (ControlProtocol.TryTakeLine(buffer, ref used, out var line))
            {
                // The first line answers the relay declaration and is not a clipboard frame.
                if (first)
                {
                    first = false;
                    var ack = TryDeserialize<ControlResponse>(line);
                    // Only an explicit refusal ends the connection; an unreadable acknowledgement
                    // counts as accepted.
                    if (ack is { Ok: false })
                    {
                        _logger.LogInformation(
                            "Clipboard sync unavailable: {Error}", ack.Error);
                        // Returning ends this connection; RunAsync then waits and tries again.
                        return;
                    }

                    _logger.LogInformation(
                        "Clipboard relay connected to the VeldeVia service");
                    continue;
                }

                var frame = TryDeserialize<ClipboardFrame>(line);
                if (frame is not null)
                {
                    Dispatch(frame, pipe, writeLock, ct);
                }
            }

            // The buffer is full and holds no complete line, so no further read could make
            // progress.
            if (used >= buffer.Length)
            {
                _logger.LogWarning(
                    "Clipboard relay: oversized frame from the service; reconnecting");
                return;
            }
        }
    }

    /// <summary>
    /// Handles one frame the service's relay pipe delivered.
    /// </summary>
    /// <param name="frame">The decoded frame.</param>
    /// <param name="pipe">The relay pipe, for the link's outbound frames.</param>
    /// <param name="writeLock">Serialises writes to that pipe.</param>
    /// <param name="ct">Cancels the write side.</param>
    private void Dispatch(
        ClipboardFrame frame,
        PipeStream pipe,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        switch (frame.Kind)
        {
            case ClipboardFrameKind.Open:
                // A PipeLink is created before the id is checked; for a duplicate Open the
                // existing link is kept and the new one is discarded without being announced.
                var link = new PipeLink(frame.LinkId, pipe, writeLock, ct, _logger);
                if (_links.TryAdd(frame.LinkId, link))
                {
                    _onLinkOpened.Invoke(link);
                }
                break;
            
            case ClipboardFrameKind.Close:
                if (_links.TryRemove(frame.LinkId, out var closing))
                {
                    _onLinkClosed.Invoke(closing);
                    closing.RaiseClosed();
                }
                break;
            
            case ClipboardFrameKind.Control:
                // Frames for unknown or already closed link ids are ignored.
                if (_links.TryGetValue(frame.LinkId, out var controlled))
                {
                    controlled.RaiseControl(new ControlEnvelope
                    {
                        Kind = (ControlMessageKind)frame.ControlKind,
                        PayloadJson = frame.PayloadJson
                    });
                }
                break;
            
            case ClipboardFrameKind.Chunk:
                if (frame.Data is not null
                    && _links.TryGetValue(frame.LinkId, out var piped))
                {
                    // Chunk data travels as Base64 text because each frame is one JSON line.
                    piped.RaiseChunk(
                        frame.PullId, frame.Offset, Convert.FromBase64String(frame.Data));
                }
                break;
        }
    }

    /// <summary>
    /// Ends every link the relay was carrying.
    /// </summary>
    private void CloseAllLinks()
    {
        // Each key is removed with TryRemove, so a link that Dispatch closed in the meantime is
        // not closed twice.
        foreach (var id in _links.Keys)
        {
            if (_links.TryRemove(id, out var link))
            {
                _onLinkClosed.Invoke(link);
                link.RaiseClosed();
            }
        }
    }

    /// <summary>
    /// Reads one frame, returning <c>null</c> for a line that isn't the frame it was
    /// expected to be.
    /// </summary>
    /// <typeparam name="T">The frame type.</typeparam>
    /// <param name="line">One received line.</param>
    private T? TryDeserialize<T>(string line) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(line, ControlProtocol.Json);
        }
        catch (JsonException exc)
        {
            _logger.LogDebug(exc, "Ignoring an unreadable clipboard frame");
            return null;
        }
    }

    /// <summary>
    /// Writes one newline-terminated frame, one writer at a time.
    /// </summary>
    /// <param name="pipe">The pipe to write to.</param>
    /// <param name="json">The serialised frame.</param>
    /// <param name="writeLock">Serialises writers on the pipe.</param>
    /// <param name="ct">Observes cancellation.</param>
    private static async Task WriteLineAsync(
        PipeStream pipe,
        string json,
        SemaphoreSlim writeLock,
        CancellationToken ct)
    {
        // The newline is the frame delimiter the reader splits on, so it is encoded with the frame
        // as one write.
        var payload = Encoding.UTF8.GetBytes(json + "\n");
        await writeLock.WaitAsync(ct);
        try
        {
            // The write and flush stay inside the lock so one frame reaches the pipe whole before
            // another writer starts.
            await pipe.WriteAsync(payload, ct);
            await pipe.FlushAsync(ct);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// One proxied controller link: the managed side's <see cref="IControlLink"/> carried
    /// over the relay pipe.
    /// </summary>
    /// <param name="linkId">The link's id.</param>
    /// <param name="pipe">The relay pipe to carry outbound frames on.</param>
    /// <param name="writeLock">Serialises writes to <paramref name="pipe"/>.</param>
    /// <param name="ct">Cancels outbound frames.</param>
    /// <param name="logger">Sink for diagnostics.</param>
    private sealed class PipeLink(
        string linkId,
        PipeStream pipe,
        SemaphoreSlim writeLock,
        CancellationToken ct,
        ILogger logger) : IControlLink
    {
        /// <summary>
        /// Control payloads are written with enum names as strings and read case-insensitively,
        /// apart from the pipe's own frame format.
        /// </summary>
        private static readonly JsonSerializerOptions ControlChannelJson = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly string _linkId = linkId;
        private readonly PipeStream _pipe = pipe;
        private readonly SemaphoreSlim _writeLock = writeLock;
        private readonly CancellationToken _ct = ct;
        private readonly ILogger _logger = logger;
        /// <summary>
        /// Volatile because it is set from the reading loop or a failed send and read by senders on
        /// other threads.
        /// </summary>
        private volatile bool _closed;

        /// <summary>
        /// When a drop was last reported, in ticks; drops are reported at most once every
        /// three seconds.
        /// </summary>
        private long _lastDropTick;

        /// <inheritdoc />
        public event Action<ControlEnvelope>? ControlReceived;

        /// <inheritdoc />
        public event Action<int, long, byte[]>? ChunkReceived;

        /// <inheritdoc />
        public event Action? Closed;

        /// <inheritdoc />
        public bool IsOpen => !_closed && _pipe.IsConnected;

        /// <summary>
        /// Delivers a control message that arrived over the relay pipe.
        /// </summary>
        /// <param name="env">The decoded message.</param>
        public void RaiseControl(ControlEnvelope env)
        {
            ControlReceived?.Invoke(env);
        }

        /// <summary>
        /// Delivers a chunk of a clipboard pull's payload.
        /// </summary>
        /// <param name="pullId">The pull's id.</param>
        /// <param name="offset">The chunk's offset within the payload.</param>
        /// <param name="data">The chunk.</param>
        public void RaiseChunk(int pullId, long offset, byte[] data)
        {
            ChunkReceived?.Invoke(pullId, offset, data);
        }

        /// <summary>
        /// Reports that the link was torn down.
        /// </summary>
        public void RaiseClosed()
        {
            // Marked closed before subscribers run, so a send made from a Closed handler is
            // dropped.
            _closed = true;
            Closed?.Invoke();
        }

        /// <inheritdoc />
        public Task SendControlAsync(ControlMessageKind kind, object? payload)
        {
            var json = payload is null
                ? null
                : JsonSerializer.Serialize(payload, ControlChannelJson);
            return SendControlRawAsync(kind, json);
        }

        /// <inheritdoc />
        public Task SendControlRawAsync(ControlMessageKind kind, string? payloadJson)
        {
            return SendFrameAsync(new ClipboardFrame
            {
                LinkId = _linkId,
                Kind = ClipboardFrameKind.Control,
                ControlKind = (int)kind,
                PayloadJson = payloadJson
            });
        }

        /// <inheritdoc />
        public Task SendChunkAsync(
            int pullId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct)
        {
            return SendFrameAsync(new ClipboardFrame
            {
                LinkId = _linkId,
                Kind = ClipboardFrameKind.Chunk,
                PullId = pullId,
                Offset = offset,
                Data = Convert.ToBase64String(data.Span)
            });
        }

        /// <summary>
        /// Writes one frame to the relay pipe.
        /// </summary>
        /// <param name="frame">The frame.</param>
        private async Task SendFrameAsync(ClipboardFrame frame)
        {
            if (!IsOpen)
            {
                // A dead pipe would otherwise drop its frames in silence, leaving nothing
                // in the log to say clipboard sync had stopped. Say so, but no more than
                // once every three seconds.
                var now = Environment.TickCount64;
                // Rate limit: with drops at 0 ms, 1000 ms and 3500 ms, only the first and third
                // are logged.
                if (now - _lastDropTick >= 3000)
                {
                    _lastDropTick = now;
                    _logger.LogWarning(
                        "Clipboard: a {Kind} frame for link {LinkId} was dropped - the " +
                        "relay pipe is closed. Clipboard sync with that viewer is not " +
                        "working until it reconnects.",
                        frame.Kind,
                        _linkId);
                }

                return;
            }

            try
            {
                var text = JsonSerializer.Serialize(frame, ControlProtocol.Json);
                await ClipboardLinkClient.WriteLineAsync(_pipe, text, _writeLock, _ct);
            }
            catch (Exception exc) when (exc
                                        is IOException
                                        or ObjectDisposedException
                                        or OperationCanceledException)
            {
                // After one failed write the link stays closed; later sends are dropped with the
                // rate-limited warning.
                _closed = true;
                _logger.LogDebug(
                    exc, "Clipboard relay: send failed on link {LinkId}", _linkId);
            }
        }
    }
}
