using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

public class ClipboardTransferLimitsTests
{
    [Fact]
    public void TextIsMeasuredInUtf8BytesNotCharacters()
    {
        var text = new string('€', 2_000_000);

        Assert.False(ClipboardTransferLimits.IsAcceptableText(text, out var reason));
        Assert.Contains("over the 5.0 MB limit", reason);
    }

    [Fact]
    public void AFileSetIsRefusedOnceItsTotalPassesTheLimitThoughEachFileFits()
    {
        var files = Enumerable.Range(0, 5)
            .Select(i => new RemoteFileDescriptor { Name = $"part{i}", Size = ClipboardTransferLimits.MaxFileBytes })
            .ToList();

        Assert.True(ClipboardTransferLimits.IsAcceptableFileSet(files.Take(4).ToList(), out _));
        Assert.False(ClipboardTransferLimits.IsAcceptableFileSet(files, out var reason));
        Assert.Contains("totals", reason);
    }

    [Fact]
    public void AChunkMayEndAtTheDeclaredLengthButNotRunPastIt()
    {
        Assert.True(ClipboardTransferLimits.IsWithinDeclaredLength(100, 80, 20, out _));
        Assert.False(ClipboardTransferLimits.IsWithinDeclaredLength(100, 90, 20, out _));
        Assert.False(ClipboardTransferLimits.IsWithinDeclaredLength(long.MaxValue, long.MaxValue - 5, 20, out _));
    }
}
