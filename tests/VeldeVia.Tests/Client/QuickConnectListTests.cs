using VeldeVia.Client.Controls;
using VeldeVia.Client.Models;

namespace VeldeVia.Tests.Client;

public class QuickConnectListTests
{
    [Fact]
    public void TilesGoToTheMostRecentHostsOnceEachUpToTheLimit()
    {
        var hosts = new[] { "111", "", "222", "111", "333", "444", "555" }
            .Select(id => new RecentHostEntry { Id = id })
            .ToList();

        var picked = QuickConnectList.Pick(hosts).Select(h => h.Id);

        Assert.Equal(new[] { "111", "222", "333", "444" }.Take(QuickConnectList.MaxTiles), picked);
    }
}
