using Microsoft.Extensions.Logging;
using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class DebugLogServiceTests
{
    [Fact]
    public void LoggingThroughTheFactoryKeepsOnlyTheNewestEntriesUpToTheBound()
    {
        var service = new DebugLogService(maxEntries: 2);
        using var factory = LoggerFactory.Create(builder => builder.AddProvider(service));
        var logger = factory.CreateLogger("Test");

        for (var i = 1; i <= 4; i++)
            logger.LogWarning("line {Number}", i);

        Assert.Equal(new[] { "line 3", "line 4" }, service.Entries.Select(e => e.Message));
        Assert.All(service.Entries, e => Assert.Equal("Test", e.Category));
    }
}
