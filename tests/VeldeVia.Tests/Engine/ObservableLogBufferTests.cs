using VeldeVia.Engine.Services;

namespace VeldeVia.Tests.Engine;

public class ObservableLogBufferTests
{
    [Fact]
    public void BufferKeepsOnlyTheNewestEntriesUpToItsCap()
    {
        var buffer = new WebRtcLogService(maxEntries: 3);
        for (int i = 1; i <= 5; i++)
            buffer.Add(new LogEntry { Message = "line " + i });

        Assert.Equal(new[] { "line 3", "line 4", "line 5" }, buffer.Entries.Select(e => e.Message));
    }
}
