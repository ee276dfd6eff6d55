using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

public class ControlChannelTests
{
    private sealed record Probe(int Id, string Note);

    [Fact]
    public async Task AnEnvelopeSentOnOneEndArrivesWhole()
    {
        using var viewer = new RTCPeerConnection(null);
        using var host = new RTCPeerConnection(null);
        var hostSide = new TaskCompletionSource<ControlChannel>();
        host.ondatachannel += dc =>
        {
            if (!ControlChannel.IsControlLabel(dc.label)) return;
            var channel = new ControlChannel(dc, NullLogger.Instance, "viewer");
            hostSide.TrySetResult(channel);
        };
        var viewerChannel = new ControlChannel(await viewer.createDataChannel(ControlChannel.Label, new RTCDataChannelInit { ordered = true }), NullLogger.Instance, "host");
        var opened = new TaskCompletionSource();
        viewerChannel.Opened += () => opened.TrySetResult();

        var offer = viewer.createOffer();
        await viewer.setLocalDescription(offer);
        host.setRemoteDescription(offer);
        var answer = host.createAnswer();
        await host.setLocalDescription(answer);
        viewer.setRemoteDescription(answer);

        var hostChannel = await hostSide.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var received = new TaskCompletionSource<ControlEnvelope>();
        hostChannel.ControlReceived += e => received.TrySetResult(e);
        if (!viewerChannel.IsOpen) await opened.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await viewerChannel.SendControlAsync(ControlMessageKind.LatencyProbe, new Probe(7, "ping"));
        var envelope = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(ControlMessageKind.LatencyProbe, envelope.Kind);
        Assert.Equal(new Probe(7, "ping"), System.Text.Json.JsonSerializer.Deserialize<Probe>(envelope.PayloadJson!, ControlChannel.PayloadJson));
        Assert.True(hostChannel.HasReceived);
        Assert.Equal((0L, 0), viewerChannel.SendQueue);
    }
}
