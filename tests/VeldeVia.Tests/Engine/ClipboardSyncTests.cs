using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;
using VeldeVia.Engine.Clipboard;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

public class ClipboardSyncTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly RTCPeerConnection viewerPeer = new(null);
    private readonly RTCPeerConnection hostPeer = new(null);

    public void Dispose()
    {
        viewerPeer.Dispose();
        hostPeer.Dispose();
    }

    [Fact]
    public async Task TextAndASmallFileOfferedOnOneEndArriveWholeOnTheOther()
    {
        var (hostChannel, viewerChannel) = await ConnectAsync();
        using var host = new ClipboardSync(NullLogger.Instance, () => true, () => true);
        using var viewer = new ClipboardSync(NullLogger.Instance, () => true, () => true);
        host.AddLink(hostChannel);
        viewer.AddLink(viewerChannel);
        var text = new TaskCompletionSource<string>();
        viewer.TextReceived += (_, t) => text.TrySetResult(t);
        var files = new TaskCompletionSource<(IControlLink Link, int OfferId, IReadOnlyList<RemoteFileDescriptor> Files)>();
        viewer.FilesReceived += (link, offerId, list) => files.TrySetResult((link, offerId, list));

        Assert.Equal(ClipboardOfferOutcome.Sent, host.OfferText("ünïcode\r\nline two"));
        Assert.Equal("ünïcode\r\nline two", await text.Task.WaitAsync(Wait));

        var content = new byte[100_000];
        new Random(14).NextBytes(content);
        var path = Path.Combine(Path.GetTempPath(), $"clipboard-sync-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(path, content);
        try
        {
            Assert.Equal(ClipboardOfferOutcome.Sent, host.OfferFiles(new[] { path }));
            var offer = await files.Task.WaitAsync(Wait);
            var file = Assert.Single(offer.Files);
            Assert.Equal(Path.GetFileName(path), file.Name);

            var stream = viewer.OpenFile(offer.Link, offer.OfferId, 0, file);
            Assert.Equal(content, await Task.Run(() => ReadAll(stream, int.MaxValue)).WaitAsync(Wait));
            Assert.Equal(TransferState.Completed, Assert.Single(viewer.Transfers.Items).State);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ACancelledPullReachesThePeerWithItsReason()
    {
        var (hostChannel, viewerChannel) = await ConnectAsync();
        using var viewer = new ClipboardSync(NullLogger.Instance, () => true, () => true);
        viewer.AddLink(viewerChannel);
        var files = new TaskCompletionSource<(IControlLink Link, int OfferId, IReadOnlyList<RemoteFileDescriptor> Files)>();
        viewer.FilesReceived += (link, offerId, list) => files.TrySetResult((link, offerId, list));
        var received = System.Threading.Channels.Channel.CreateUnbounded<ControlEnvelope>();
        hostChannel.ControlReceived += e => received.Writer.TryWrite(e);

        await hostChannel.SendControlAsync(ControlMessageKind.ClipboardFilesOffer, new ClipboardFilesOfferDto
        {
            OfferId = 3,
            Files = { new RemoteFileDescriptor { Name = "big.bin", Size = 1_000_000 } },
        });
        var offer = await files.Task.WaitAsync(Wait);
        var stream = viewer.OpenFile(offer.Link, offer.OfferId, 0, offer.Files[0]);
        var reading = Task.Run(() => ReadAll(stream, 4));

        var start = await NextAsync(received, ControlMessageKind.FilePullStart);
        Assert.Equal((3, 0, 0L), (start.OfferId, start.Index, start.Offset));
        await hostChannel.SendChunkAsync(start.PullId, 0, new byte[] { 1, 2, 3, 4 }, CancellationToken.None);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, await reading.WaitAsync(Wait));

        var item = Assert.Single(viewer.Transfers.Items);
        item.Cancel(FilePullCancelReasons.UserHere);

        var cancel = await NextAsync(received, ControlMessageKind.FilePullCancel);
        Assert.Equal((start.PullId, FilePullCancelReasons.UserHere), (cancel.PullId, cancel.Reason));
        Assert.Equal((TransferState.Canceled, TransferOutcome.CanceledHere, FilePullCancelReasons.UserHere), (item.State, item.Outcome, item.Reason));
    }

    private static async Task<FilePullDto> NextAsync(System.Threading.Channels.Channel<ControlEnvelope> received, ControlMessageKind kind)
    {
        while (true)
        {
            var envelope = await received.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            if (envelope.Kind == kind)
                return JsonSerializer.Deserialize<FilePullDto>(envelope.PayloadJson!, ControlChannel.PayloadJson)!;
        }
    }

    /// <summary>Reads the stream as a paste would, up to <paramref name="limit"/> bytes or its end.</summary>
    private static byte[] ReadAll(IStream stream, int limit)
    {
        var result = new MemoryStream();
        var buffer = new byte[8192];
        var counted = Marshal.AllocHGlobal(4);
        try
        {
            while (result.Length < limit)
            {
                stream.Read(buffer, (int)Math.Min(buffer.Length, limit - result.Length), counted);
                int read = Marshal.ReadInt32(counted);
                if (read == 0)
                    break;
                result.Write(buffer, 0, read);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(counted);
        }
        return result.ToArray();
    }

    private async Task<(ControlChannel Host, ControlChannel Viewer)> ConnectAsync()
    {
        var hostSide = new TaskCompletionSource<ControlChannel>();
        hostPeer.ondatachannel += dc =>
        {
            if (ControlChannel.IsControlLabel(dc.label))
                hostSide.TrySetResult(new ControlChannel(dc, NullLogger.Instance, "viewer"));
        };
        var viewerChannel = new ControlChannel(await viewerPeer.createDataChannel(ControlChannel.Label, new RTCDataChannelInit { ordered = true }), NullLogger.Instance, "host");
        var opened = new TaskCompletionSource();
        viewerChannel.Opened += () => opened.TrySetResult();

        var offer = viewerPeer.createOffer();
        await viewerPeer.setLocalDescription(offer);
        hostPeer.setRemoteDescription(offer);
        var answer = hostPeer.createAnswer();
        await hostPeer.setLocalDescription(answer);
        viewerPeer.setRemoteDescription(answer);

        var hostChannel = await hostSide.Task.WaitAsync(Wait);
        if (!viewerChannel.IsOpen)
            await opened.Task.WaitAsync(Wait);
        return (hostChannel, viewerChannel);
    }
}
