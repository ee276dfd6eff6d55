using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class LegacyDataMigrationTests
{
    [Fact]
    public void LegacyDataMovesIntoTheVeldeViaFolderWithoutOverwritingIt()
    {
        var root = Directory.CreateTempSubdirectory("veldevia-migration-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "ScreenShare", "logs"));
        File.WriteAllText(Path.Combine(root, "ScreenShare", "recent-hosts.json"), "legacy");
        File.WriteAllText(Path.Combine(root, "ScreenShare", "auth.token"), "legacy");
        File.WriteAllText(Path.Combine(root, "ScreenShare", "logs", "old.log"), "legacy");
        Directory.CreateDirectory(Path.Combine(root, "VeldeVia"));
        File.WriteAllText(Path.Combine(root, "VeldeVia", "auth.token"), "current");

        var result = LegacyDataMigration.Run(root);

        Assert.True(result.Ran);
        Assert.Equal("legacy", File.ReadAllText(Path.Combine(root, "VeldeVia", "recent-hosts.json")));
        Assert.Equal("legacy", File.ReadAllText(Path.Combine(root, "VeldeVia", "logs", "old.log")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(root, "VeldeVia", "auth.token")));
        Assert.False(File.Exists(Path.Combine(root, "ScreenShare", "recent-hosts.json")));
    }
}
