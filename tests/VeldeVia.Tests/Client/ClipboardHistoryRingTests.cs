using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class ClipboardHistoryRingTests
{
    private static readonly DateTime Start = new(2026, 12, 13, 20, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TheRingKeepsTheNewestCopiesUpToItsCapacity()
    {
        var ring = new ClipboardHistoryRing();
        for (int i = 0; i <= ClipboardHistoryRing.Capacity; i++)
            ring.Add($"copy {i}", Start.AddSeconds(i));

        Assert.Equal(ClipboardHistoryRing.Capacity, ring.Entries.Count);
        Assert.Equal($"copy {ClipboardHistoryRing.Capacity}", ring.Entries[0].Text);
        Assert.Equal("copy 1", ring.Entries[^1].Text);
    }

    [Fact]
    public void ARepeatedCopyMovesToTheFrontOnceWithItsNewTime()
    {
        var ring = new ClipboardHistoryRing();
        ring.Add("https://example.test/a", Start);
        ring.Add("other", Start.AddSeconds(1));
        ring.Add("https://example.test/a", Start.AddSeconds(2));

        Assert.Equal(new[] { "https://example.test/a", "other" }, ring.Entries.Select(e => e.Text));
        Assert.Equal(Start.AddSeconds(2), ring.Entries[0].CopiedUtc);
    }
}
