using VeldeVia.Shared.Helpers;

namespace VeldeVia.Tests.Shared;

public class UpdateDownloadCheckTests
{
    [Theory]
    [InlineData(5_000_001L, 5_000_000L, "ab12", true)]
    [InlineData(5_000_000L, 5_000_000L, "ab12", false)]
    [InlineData(null, 5_000_000L, "ab12", false)]
    [InlineData(5_000_001L, 0L, "ab12", false)]
    [InlineData(5_000_001L, 5_000_000L, "", false)]
    public void OnlyAKnownOtherSizeAgainstAPublishedHashIsADifferentBuild(long? declared, long advertised, string sha256, bool different)
    {
        Assert.Equal(different, UpdateDownloadCheck.DeclaresDifferentBuild(declared, advertised, sha256));
    }
}
