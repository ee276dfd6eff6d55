using VeldeVia.Client.Recording;

namespace VeldeVia.Tests.Client;

public class SessionRecorderPathTests
{
    private static readonly DateTime Stamp = new(2026, 3, 4, 5, 6, 7, 89, DateTimeKind.Utc);

    [Fact]
    public void RecordingsGoIntoTheConfiguredFolderNamedByRoleTimeAndTheTagsLettersAndDigits()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("veldevia-rec-").FullName, "not yet there");

        var path = SessionRecorder.BuildOutputPath(dir, "host", "123 456-789", Stamp);

        Assert.Equal(Path.Combine(dir, "VeldeVia_host_2026-03-04_05-06-07_123456789.mp4"), path);
        Assert.True(Directory.Exists(dir));
    }

    [Fact]
    public void ScreenshotsCarryMillisecondsAndNoTagSuffixWithoutATag()
    {
        var dir = Directory.CreateTempSubdirectory("veldevia-shot-").FullName;

        var path = SessionRecorder.BuildScreenshotPath(dir, " ", Stamp);

        Assert.Equal(Path.Combine(dir, "VeldeVia_screenshot_2026-03-04_05-06-07-089.png"), path);
    }

    [Fact]
    public void AFolderThatCannotBeCreatedGivesNoPath()
    {
        var file = Path.GetTempFileName();

        Assert.Null(SessionRecorder.BuildOutputPath(Path.Combine(file, "sub"), "viewer", "x", Stamp));
    }
}
