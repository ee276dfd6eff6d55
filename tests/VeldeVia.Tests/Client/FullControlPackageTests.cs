using System.Text.RegularExpressions;
using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class FullControlPackageTests
{
    // The helper logs through CrashLog under the roaming AppData folder, which is XDG_CONFIG_HOME off Windows.
    static FullControlPackageTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-full-control-").FullName);

    private static readonly string Folder = Directory.CreateTempSubdirectory("veldevia staged ").FullName;

    private static string Msi => Path.Combine(Folder, "VeldeVia Machine.msi");

    /// <summary>The argument vector the elevated process receives for a command line: quoted tokens unwrapped.</summary>
    private static string[] SplitAsTheShellDoes(string commandLine) =>
        Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

    [Fact]
    public void TheElevatedInstallRefusesAStagedPackageWhoseSha256Differs()
    {
        File.WriteAllText(Msi, "the package as staged");
        var verified = FullControlPackage.Sha256Of(Msi);
        File.WriteAllText(Msi, "the package altered after it was verified");
        var request = new FullControlRequest(Msi, verified, null, null, Path.Combine(Folder, "msi.log"), false);

        var args = SplitAsTheShellDoes(FullControlPackage.HelperArguments(request));
        var code = FullControlElevatedInstall.Run(args.Skip(1));

        Assert.Equal(FullControlPackage.HelperArgument, args[0]);
        Assert.Equal(FullControlExit.PackageDamaged, FullControlPackage.ClassifyExit(code));
    }

    [Fact]
    public void TheHelperReadsBackEveryPartOfTheLineItWasStartedWith()
    {
        var request = new FullControlRequest(Msi, new string('a', 64),
            Path.Combine(Folder, "windowsdesktop-runtime.exe"), new string('B', 64), Path.Combine(Folder, "msi.log"), true);

        var args = SplitAsTheShellDoes(FullControlPackage.HelperArguments(request));

        Assert.Equal(request, FullControlPackage.ParseHelperArguments(args.Skip(1)));
    }

    [Theory]
    [InlineData("--msi=/x/p.msi", "--log=/x/msi.log")]                                     // no hash
    [InlineData("--msi=x/p.msi", "--msi-sha256={0}", "--log=/x/msi.log")]                  // relative path
    [InlineData("--msi=/x/y/../p.msi", "--msi-sha256={0}", "--log=/x/msi.log")]            // not as written
    [InlineData("--msi=/x/p.exe", "--msi-sha256={0}", "--log=/x/msi.log")]                 // not an MSI
    [InlineData("--msi=/x/p.msi", "--msi-sha256=abc", "--log=/x/msi.log")]                 // malformed hash
    [InlineData("--msi=/x/p.msi", "--msi-sha256={0}", "--log=/x/msi.log", "--log=/y/msi.log")] // repeated option
    [InlineData("--msi=/x/p.msi", "--msi-sha256={0}", "--log=/x/msi.log", "--runtime=/x/r.exe")] // runtime without its hash
    [InlineData("--msi=/x/p.msi", "--msi-sha256={0}", "--log=/x/msi.log", "/quiet")]       // not an option
    public void ALineTheAppDoesNotWriteIsRefused(params string[] args)
    {
        var hash = new string('0', 64);
        Assert.Null(FullControlPackage.ParseHelperArguments(args.Select(a => string.Format(a, hash))));
    }

    [Theory]
    [InlineData(0, FullControlExit.Succeeded)]
    [InlineData(1223, FullControlExit.Cancelled)]
    [InlineData(unchecked((int)0x80070642), FullControlExit.Cancelled)]
    [InlineData(1618, FullControlExit.AnotherInstallRunning)]
    [InlineData(FullControlPackage.ExitRuntimeFailed, FullControlExit.RuntimeFailed)]
    [InlineData(unchecked((int)0x80004005), FullControlExit.Failed)]
    public void ExitCodesAreReadAsTheInstallsOutcome(int code, FullControlExit expected) =>
        Assert.Equal(expected, FullControlPackage.ClassifyExit(code));

    [Theory]
    [InlineData("../VeldeVia.msi", "https://dl.example/r.exe")]
    [InlineData("VeldeVia.msi", "http://dl.example/r.exe")]
    public void AManifestThatCouldReachOutsideItsFolderOrFetchOverHttpIsRefused(string package, string runtimeUrl)
    {
        var json = $$"""
            {"packageFileName":"{{package}}","packageSha256":"{{new string('a', 64)}}","productVersion":"1.0.0",
             "runtimeFileName":"r.exe","runtimeSha256":"{{new string('b', 64)}}","runtimeUrl":"{{runtimeUrl}}","runtimeVersion":"10.0.0"}
            """;
        Assert.Null(FullControlPackage.Parse(json));
        Assert.NotNull(FullControlPackage.Parse(json.Replace(package, "VeldeVia.msi").Replace(runtimeUrl, "https://dl.example/r.exe")));
    }
}
