using System.IO.Compression;
using IceCandidates;
using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class LogBundleExporterTests
{
    [Fact]
    public void TheBundleHoldsEveryFileOfTheLogFolderWithItsContent()
    {
        // Under the test host the log folder resolves to a folder under temp.
        var name = $"bundle-test-{Guid.NewGuid():N}";
        var subfolder = Path.Combine(LogPaths.LogDirectory, name);
        Directory.CreateDirectory(subfolder);
        File.WriteAllText(Path.Combine(LogPaths.LogDirectory, name + ".log"), "client line");
        File.WriteAllText(Path.Combine(subfolder, "frames.log"), "frame line");
        var zipPath = Path.Combine(Path.GetTempPath(), name + ".zip");
        try
        {
            var result = LogBundleExporter.Create(zipPath);

            using var zip = ZipFile.OpenRead(result.ZipPath);
            string Read(string entry) => new StreamReader(zip.GetEntry(entry)!.Open()).ReadToEnd();
            Assert.Equal("client line", Read(name + ".log"));
            Assert.Equal("frame line", Read(name + "/frames.log"));
            Assert.NotNull(zip.GetEntry("bundle-info.txt"));
        }
        finally
        {
            File.Delete(zipPath);
            File.Delete(Path.Combine(LogPaths.LogDirectory, name + ".log"));
            Directory.Delete(subfolder, recursive: true);
        }
    }
}
