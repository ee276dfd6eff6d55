using VeldeVia.BootstrapperApp;

namespace VeldeVia.Tests.Bootstrapper;

public class InstallProgressModelTests
{
    private static TimeSpan At(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void CacheCreepsTowardItsCeilingWithoutReachingIt()
    {
        var model = new InstallProgressModel();
        model.CacheStarted(At(0));

        Assert.Equal(3, model.Current(At(6)));
        Assert.Equal(4, model.Current(At(60)));
    }

    [Fact]
    public void MainPackageSpansFromItsStartTo88()
    {
        var model = new InstallProgressModel();
        model.PackageStarted("Prerequisite", At(0));
        model.PackageStarted(InstallProgressModel.MainPackageId, At(100));
        var start = model.Current(At(100));

        model.PackageProgress(InstallProgressModel.MainPackageId, 50, At(101));
        Assert.Equal((int)(start + ((88 - start) / 2.0)), model.Current(At(101)));

        model.PackageCompleted(InstallProgressModel.MainPackageId, At(102));
        Assert.Equal(88, model.Current(At(102)));
        model.Finishing(At(102));
        Assert.Equal(98, model.Current(At(200)));
        model.Completed();
        Assert.Equal(100, model.Current(At(201)));
    }

    [Fact]
    public void ProgressNeverGoesBackAndOtherPackagesDoNotMoveTheMainSegment()
    {
        var model = new InstallProgressModel();
        model.PackageStarted(InstallProgressModel.MainPackageId, At(0));
        model.PackageProgress(InstallProgressModel.MainPackageId, 80, At(1));
        var shown = model.Current(At(1));

        model.PackageProgress(InstallProgressModel.MainPackageId, 10, At(2));
        model.PackageProgress("Other", 100, At(3));

        Assert.Equal(shown, model.Current(At(3)));
    }
}
