using System.IO.Compression;
using IceCandidates;
using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class LogBundleExporterTests
{
    // The crash-dump folder is under the local AppData folder, which is XDG_DATA_HOME off Windows.
    static LogBundleExporterTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("veldevia-data-").FullName);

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

    [Fact]
    public void TheBundleHoldsTheUsableCrashDumpsButNotTheEmptyOnes()
    {
        Directory.CreateDirectory(CrashDumpInventory.Directory);
        File.WriteAllText(Path.Combine(CrashDumpInventory.Directory, "VeldeVia.exe.1234.dmp"), "MDMP");
        File.WriteAllText(Path.Combine(CrashDumpInventory.Directory, "VeldeVia.exe.5678.dmp"), "");
        var zipPath = Path.Combine(Path.GetTempPath(), $"bundle-test-{Guid.NewGuid():N}.zip");
        try
        {
            using var zip = ZipFile.OpenRead(LogBundleExporter.Create(zipPath).ZipPath);

            Assert.Equal("MDMP", new StreamReader(zip.GetEntry("crashdumps/VeldeVia.exe.1234.dmp")!.Open()).ReadToEnd());
            Assert.Null(zip.GetEntry("crashdumps/VeldeVia.exe.5678.dmp"));
        }
        finally
        {
            File.Delete(zipPath);
        }
    }
}
