using VeldeVia.Client;

namespace VeldeVia.Tests.Client;

[Collection(nameof(RecentHostsStore))]
public class RecentHostsStoreTests
{
    // The store lives under the roaming AppData folder, which is XDG_CONFIG_HOME off Windows.
    static RecentHostsStoreTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-recent-hosts-").FullName);

    public RecentHostsStoreTests() => RecentHostsStore.SaveList([]);

    [Fact]
    public void HostsComeBackNewestFirstOnceEachWithTheirNameAndPassword()
    {
        RecentHostsStore.Add("1111111111");
        RecentHostsStore.Add("2222222222", "Office");
        RecentHostsStore.SetSavedPassword("2222222222", "secret");
        RecentHostsStore.Add("ID 1111111111");
        RecentHostsStore.Add("2222222222");

        var hosts = RecentHostsStore.Load();

        Assert.Equal(["2222222222", "1111111111"], hosts.Select(h => h.Id));
        Assert.Equal("Office", hosts[0].FriendlyName);
        Assert.Equal("secret", hosts[0].SavedPassword);
    }

    [Fact]
    public void OnlyTheTwentyNewestAreKept()
    {
        for (var i = 0; i < 25; i++)
            RecentHostsStore.Add($"10000000{i:00}");

        var hosts = RecentHostsStore.Load();

        Assert.Equal(20, hosts.Count);
        Assert.Equal("1000000024", hosts[0].Id);
        Assert.Equal("1000000005", hosts[^1].Id);
    }
}
