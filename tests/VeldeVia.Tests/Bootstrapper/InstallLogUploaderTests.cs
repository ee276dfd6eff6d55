using VeldeVia.BootstrapperApp;

namespace VeldeVia.Tests.Bootstrapper;

public class InstallLogUploaderTests
{
    [Fact]
    public async Task FailedInstallLogReachesTheServer()
    {
        var uploads = Directory.CreateTempSubdirectory().FullName;
        var log = Path.Combine(uploads, "bundle.log");
        File.WriteAllText(log, "Apply complete, result: 0x80070643");
        await using var server = await StubServer.StartAsync("--UploadFolder=" + uploads);

        var accepted = await Task.Run(() => InstallLogUploader.Upload(log, 1603, server.BaseUrl + "/", "1.2.3"));

        Assert.True(accepted);
        var stored = File.ReadAllText(Assert.Single(Directory.GetFiles(uploads, "install-log-*.json")));
        Assert.Contains("0x80070643", stored);
        Assert.Contains("\"exitCode\":1603", stored);
        Assert.Contains("\"success\":false", stored);
    }
}
