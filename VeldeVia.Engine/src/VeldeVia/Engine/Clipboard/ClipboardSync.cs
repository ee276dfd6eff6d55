using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using Diagnostics;
using FileTransfer;
using Microsoft.Extensions.Logging;
using Streaming.Host;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Clipboard;

/// <summary>
/// The clipboard protocol over every open link, apart from the clipboard itself: copied text and
/// files are offered to the peers; a peer's offer is checked against
/// <see cref="ClipboardTransferLimits"/> and handed on; a file's bytes are pulled only when a paste
/// reads them (<see cref="TransferStream"/>), and served here from the offered paths.
/// </summary>
public sealed class ClipboardSync : IDisposable
{
    private const int ChunkBytes = 32 * 1024;

    private readonly ILogger logger;
    private readonly Func<bool> syncEnabled;
    private readonly Func<bool> crossHostEnabled;
    private readonly object gate = new();
    private readonly Dictionary<IControlLink, LinkState> links = new();
    private (int Id, List<string> Paths) offer = (0, new());
    private (IControlLink? From, string? Text) held;
    private int lastOfferId;
    private int lastPullId;

    public ClipboardSync(ILogger logger, Func<bool> syncEnabled, Func<bool> crossHostEnabled)
    {
        this.logger = logger;
        this.syncEnabled = syncEnabled;
        this.crossHostEnabled = crossHostEnabled;
    }

    public TransferManager Transfers { get; } = new();

    /// <summary>A peer's text passed the limits; it belongs on the local clipboard.</summary>
    public event Action<IControlLink, string>? TextReceived;

    /// <summary>A peer's files passed the limits; <see cref="OpenFile"/> reads one of them.</summary>
    public event Action<IControlLink, int, IReadOnlyList<RemoteFileDescriptor>>? FilesReceived;

    public void AddLink(IControlLink link)
    {
        var state = new LinkState();
        lock (gate)
        {
            if (!links.TryAdd(link, state))
                return;
        }
        state.OnControl = envelope => OnControl(link, state, envelope);
        state.OnChunk = (pullId, offset, data) => state.Incoming(pullId)?.Deliver(offset, data);
        state.OnClosed = () => RemoveLink(link);
        link.ControlReceived += state.OnControl;
        link.ChunkReceived += state.OnChunk;
        link.Closed += state.OnClosed;
    }

    /// <summary>Ends the link's pulls both ways as <see cref="FilePullCancelReasons.LinkLost"/>.</summary>
    public void RemoveLink(IControlLink link)
    {
        LinkState? state;
        lock (gate)
        {
            if (!links.Remove(link, out state))
                return;
            if (held.From == link)
                held = default;
        }
        link.ControlReceived -= state.OnControl;
        link.ChunkReceived -= state.OnChunk;
        link.Closed -= state.OnClosed;
        foreach (var sink in state.TakeIncoming())
            sink.Accept(FilePullCancelReasons.LinkLost);
        foreach (var (cts, item) in state.TakeOutgoing())
        {
            item.Finish(TransferOutcome.Aborted, FilePullCancelReasons.LinkLost);
            cts.Cancel();
        }
    }

    /// <summary>Offers copied text to every open link but the one it came from.</summary>
    public ClipboardOfferOutcome OfferText(string text)
    {
        if (!syncEnabled())
            return ClipboardOfferOutcome.Excluded;
        return Send(ControlMessageKind.ClipboardTextOffer, new ClipboardTextOfferDto { Text = text }, text);
    }

    /// <summary>Offers copied files and folders; a folder is listed with everything under it.</summary>
    public ClipboardOfferOutcome OfferFiles(IReadOnlyList<string> paths)
    {
        if (!syncEnabled())
            return ClipboardOfferOutcome.Excluded;
        var files = new List<RemoteFileDescriptor>();
        var local = new List<string>();
        foreach (var path in paths)
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)) ?? string.Empty;
            var entries = Directory.Exists(path)
                ? Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories).Prepend(path)
                : new[] { path };
            foreach (var entry in entries)
            {
                bool isDirectory = Directory.Exists(entry);
                files.Add(new RemoteFileDescriptor
                {
                    Name = Path.GetRelativePath(parent, entry).Replace('/', '\\'),
                    IsDirectory = isDirectory,
                    Size = isDirectory ? 0 : new FileInfo(entry).Length,
                });
                local.Add(entry);
            }
        }
        int id;
        lock (gate)
        {
            id = ++lastOfferId;
            offer = (id, local);
        }
        return Send(ControlMessageKind.ClipboardFilesOffer, new ClipboardFilesOfferDto { OfferId = id, Files = files }, null);
    }

    /// <summary>
    /// The contents of one offered file, pulled from the peer on the first read. A folder or an
    /// empty file has nothing to pull.
    /// </summary>
    internal IStream OpenFile(IControlLink link, int offerId, int index, RemoteFileDescriptor file)
    {
        if (file.IsDirectory || file.Size == 0)
            return new EmptyStream();
        TransferItem? item = null;
        TransferStream? stream = null;
        stream = new TransferStream(file.Name, file.Size, new TransferCallbacks
        {
            StartTransfer = (sink, offset) =>
            {
                item ??= Transfers.Start(file.Name, file.Size, TransferDirection.Incoming, reason => stream!.CancelLocally(reason));
                return StartPull(link, offerId, index, sink, offset);
            },
            ProgressReported = (received, _, _) => item?.Report(received),
            ReleaseTransfer = (pullId, reason) => ReleasePull(link, pullId, reason),
        });
        stream.Finished += (outcome, reason) => item?.Finish(outcome, reason);
        return stream;
    }

    private int StartPull(IControlLink link, int offerId, int index, IChannelSink sink, long offset)
    {
        int pullId = Interlocked.Increment(ref lastPullId);
        LinkState? state;
        lock (gate)
            links.TryGetValue(link, out state);
        if (state == null)
        {
            sink.Accept(FilePullCancelReasons.LinkLost);
            return pullId;
        }
        state.AddIncoming(pullId, sink);
        _ = link.SendControlAsync(ControlMessageKind.FilePullStart, new FilePullDto { PullId = pullId, OfferId = offerId, Index = index, Offset = offset });
        return pullId;
    }

    private void ReleasePull(IControlLink link, int pullId, string reason)
    {
        LinkState? state;
        lock (gate)
            links.TryGetValue(link, out state);
        if (state?.TakeIncoming(pullId) != null)
            _ = link.SendControlAsync(ControlMessageKind.FilePullCancel, new FilePullDto { PullId = pullId, Reason = reason });
    }

    private ClipboardOfferOutcome Send(ControlMessageKind kind, object dto, string? text)
    {
        List<IControlLink> targets;
        lock (gate)
        {
            IControlLink? from = null;
            if (text != null && held.Text == text)
            {
                // What a peer just gave us comes back through the local clipboard: it goes no
                // further unless the cross-host bridge passes it on to the other peers.
                if (!crossHostEnabled())
                    return ClipboardOfferOutcome.AlreadyHeld;
                from = held.From;
            }
            targets = links.Keys.Where(l => l != from && l.IsOpen).ToList();
        }
        if (targets.Count == 0)
            return ClipboardOfferOutcome.LinkClosed;
        foreach (var link in targets)
            _ = link.SendControlAsync(kind, dto);
        return ClipboardOfferOutcome.Sent;
    }

    private void OnControl(IControlLink link, LinkState state, ControlEnvelope envelope)
    {
        try
        {
            switch (envelope.Kind)
            {
                case ControlMessageKind.ClipboardTextOffer when syncEnabled():
                    string? text = Read<ClipboardTextOfferDto>(envelope)?.Text;
                    if (!ClipboardTransferLimits.IsAcceptableText(text!, out var textRefusal))
                    {
                        logger.LogWarning("Clipboard: a peer's text was refused: {Reason}", textRefusal);
                        return;
                    }
                    lock (gate)
                        held = (link, text);
                    TextReceived?.Invoke(link, text!);
                    break;
                case ControlMessageKind.ClipboardFilesOffer when syncEnabled():
                    var files = Read<ClipboardFilesOfferDto>(envelope);
                    string filesRefusal = "the offer was empty";
                    if (files == null || !ClipboardTransferLimits.IsAcceptableFileSet(files.Files, out filesRefusal))
                    {
                        logger.LogWarning("Clipboard: a peer's files were refused: {Reason}", filesRefusal);
                        return;
                    }
                    lock (gate)
                        held = default;
                    FilesReceived?.Invoke(link, files.OfferId, files.Files);
                    break;
                case ControlMessageKind.FilePullStart when Read<FilePullDto>(envelope) is { } start:
                    Serve(link, state, start);
                    break;
                case ControlMessageKind.FilePullCancel when Read<FilePullDto>(envelope) is { } cancel:
                    var reason = FilePullCancelReasons.Describe(cancel.Reason);
                    logger.LogInformation("Clipboard: the peer cancelled pull {PullId}: {Reason}", cancel.PullId, reason);
                    if (state.TakeOutgoing(cancel.PullId) is { } outgoing)
                    {
                        outgoing.Item.Finish(TransferOutcome.CanceledByRemote, reason);
                        outgoing.Cts.Cancel();
                    }
                    else
                        state.TakeIncoming(cancel.PullId)?.Notify(reason);
                    break;
                case ControlMessageKind.FilePullComplete when Read<FilePullDto>(envelope) is { } complete:
                    state.TakeIncoming(complete.PullId)?.Flush();
                    break;
                case ControlMessageKind.FilePullError when Read<FilePullDto>(envelope) is { } error:
                    state.TakeIncoming(error.PullId)?.Reject(error.Reason ?? "the peer could not send the file");
                    break;
            }
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "Clipboard: unreadable {Kind} message", envelope.Kind);
        }
    }

    private void Serve(IControlLink link, LinkState state, FilePullDto pull)
    {
        string? path;
        lock (gate)
            path = offer.Id == pull.OfferId && pull.Index >= 0 && pull.Index < offer.Paths.Count ? offer.Paths[pull.Index] : null;
        if (path == null || !File.Exists(path))
        {
            _ = link.SendControlAsync(ControlMessageKind.FilePullError, new FilePullDto { PullId = pull.PullId, Reason = "the offered file is no longer available" });
            return;
        }
        var cts = new CancellationTokenSource();
        var item = Transfers.Start(Path.GetFileName(path), new FileInfo(path).Length, TransferDirection.Outgoing, reason =>
        {
            if (state.TakeOutgoing(pull.PullId) is not { } outgoing)
                return;
            outgoing.Item.Finish(TransferOutcome.CanceledHere, reason);
            outgoing.Cts.Cancel();
            _ = link.SendControlAsync(ControlMessageKind.FilePullCancel, new FilePullDto { PullId = pull.PullId, Reason = reason });
        });
        state.AddOutgoing(pull.PullId, cts, item);
        _ = Task.Run(() => SendFileAsync(link, state, pull, path, item, cts.Token));
    }

    private async Task SendFileAsync(IControlLink link, LinkState state, FilePullDto pull, string path, TransferItem item, CancellationToken ct)
    {
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, ChunkBytes, true);
            file.Position = pull.Offset;
            var buffer = new byte[ChunkBytes];
            long offset = pull.Offset;
            int read;
            while ((read = await file.ReadAsync(buffer, ct)) > 0)
            {
                await link.SendChunkAsync(pull.PullId, offset, buffer.AsMemory(0, read), ct);
                offset += read;
                item.Report(offset);
            }
            if (state.TakeOutgoing(pull.PullId) == null)
                return;
            await link.SendControlAsync(ControlMessageKind.FilePullComplete, new FilePullDto { PullId = pull.PullId });
            item.Finish(TransferOutcome.Completed, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Clipboard: sending {File} failed", path);
            if (state.TakeOutgoing(pull.PullId) == null)
                return;
            item.Finish(TransferOutcome.Failed, ex.Message);
            _ = link.SendControlAsync(ControlMessageKind.FilePullError, new FilePullDto { PullId = pull.PullId, Reason = ex.Message });
        }
    }

    private static T? Read<T>(ControlEnvelope envelope) =>
        JsonSerializer.Deserialize<T>(envelope.PayloadJson ?? "null", ControlChannel.PayloadJson);

    public void Dispose()
    {
        List<IControlLink> all;
        lock (gate)
            all = links.Keys.ToList();
        foreach (var link in all)
            RemoveLink(link);
    }

    /// <summary>One link's pulls: those it feeds here by id, and those served to it.</summary>
    private sealed class LinkState
    {
        private readonly Dictionary<int, IChannelSink> incoming = new();
        private readonly Dictionary<int, (CancellationTokenSource Cts, TransferItem Item)> outgoing = new();

        public Action<ControlEnvelope> OnControl = null!;
        public Action<int, long, byte[]> OnChunk = null!;
        public Action OnClosed = null!;

        public void AddIncoming(int pullId, IChannelSink sink)
        {
            lock (incoming)
                incoming[pullId] = sink;
        }

        public IChannelSink? Incoming(int pullId)
        {
            lock (incoming)
                return incoming.GetValueOrDefault(pullId);
        }

        public IChannelSink? TakeIncoming(int pullId)
        {
            lock (incoming)
                return incoming.Remove(pullId, out var sink) ? sink : null;
        }

        public List<IChannelSink> TakeIncoming()
        {
            lock (incoming)
            {
                var all = incoming.Values.ToList();
                incoming.Clear();
                return all;
            }
        }

        public void AddOutgoing(int pullId, CancellationTokenSource cts, TransferItem item)
        {
            lock (outgoing)
                outgoing[pullId] = (cts, item);
        }

        public (CancellationTokenSource Cts, TransferItem Item)? TakeOutgoing(int pullId)
        {
            lock (outgoing)
                return outgoing.Remove(pullId, out var entry) ? entry : null;
        }

        public List<(CancellationTokenSource Cts, TransferItem Item)> TakeOutgoing()
        {
            lock (outgoing)
            {
                var all = outgoing.Values.ToList();
                outgoing.Clear();
                return all;
            }
        }
    }
}
