using System.Buffers.Binary;
using VeldeVia.Shared.Models;
using VeldeVia.Shared.Protocol;

namespace VeldeVia.Tests.Shared;

public class AgentPipeProtocolTests
{
    [Fact]
    public async Task AMessageReadsBackAsItWasWritten()
    {
        var stream = new MemoryStream();
        await PipeProtocol.WriteJsonAsync(stream, PipeMessageType.SetResolution,
            new PipeSetResolutionMessage { RequestId = 7, Width = 1920, Height = 1080 }, default);
        await PipeProtocol.WriteJsonAsync(stream, PipeMessageType.StopCapture, new SentinelObject(), default);
        stream.Position = 0;

        var (type, payload) = await PipeProtocol.ReadMessageAsync(stream, 1024, default);
        var message = PipeProtocol.Deserialize<PipeSetResolutionMessage>(payload);
        var (next, _) = await PipeProtocol.ReadMessageAsync(stream, 1024, default);

        Assert.Equal(PipeMessageType.SetResolution, type);
        Assert.Equal((7, 1920, 1080), (message!.RequestId, message.Width, message.Height));
        Assert.Equal(PipeMessageType.StopCapture, next);
    }

    [Fact]
    public async Task AMessageOverTheLimitOrCutShortIsRefused()
    {
        var stream = new MemoryStream();
        await PipeProtocol.WriteJsonAsync(stream, PipeMessageType.Auth, new PipeAuthMessage { Nonce = "ok" }, default);
        var bytes = stream.ToArray();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PipeProtocol.ReadMessageAsync(new MemoryStream(bytes), 4, default));
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            PipeProtocol.ReadMessageAsync(new MemoryStream(bytes[..^1]), 1024, default));
    }

    [Fact]
    public void AFramePayloadGivesItsSizeAndPlanes()
    {
        var payload = Frame(3, 2, extra: 0);

        Assert.True(PipeFrameCodec.TryReadHeader(payload, out var width, out var height));
        Assert.True(PipeFrameCodec.TryDecode(payload, out _, out _, out var y, out var u, out var v));

        Assert.Equal((3, 2), (width, height));
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, y);
        Assert.Equal(new byte[] { 6, 7 }, u);
        Assert.Equal(new byte[] { 8, 9 }, v);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(1)]
    public void AFramePayloadShortOrLongerThanItsPictureIsRefused(int extra)
    {
        var payload = Frame(3, 2, extra);

        Assert.False(PipeFrameCodec.TryReadHeader(payload, out _, out _));
        Assert.False(PipeFrameCodec.TryDecode(payload, out _, out _, out _, out _, out _));
    }

    // Width, height, then a 3x2 Y plane and 2x1 U and V planes, numbered byte by byte.
    private static byte[] Frame(int width, int height, int extra)
    {
        var pixels = width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2) + extra;
        var payload = new byte[PipeFrameCodec.HeaderSize + pixels];
        BinaryPrimitives.WriteInt32LittleEndian(payload, width);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), height);
        for (var i = 0; i < pixels; i++)
        {
            payload[PipeFrameCodec.HeaderSize + i] = (byte)i;
        }

        return payload;
    }
}
