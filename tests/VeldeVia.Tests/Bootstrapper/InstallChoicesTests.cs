using VeldeVia.BootstrapperApp;

namespace VeldeVia.Tests.Bootstrapper;

public class InstallChoicesTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "Programs");

    [Fact]
    public void InstallFolderPrefersCommandLineThenExistingInstallThenDefault()
    {
        var custom = Path.Combine(Path.GetTempPath(), "Apps", "X");
        var existing = Path.Combine(Path.GetTempPath(), "Elsewhere", "VeldeVia");
        var fresh = Path.Combine(Root, InstallChoices.InstallFolderName);

        Assert.Equal(custom, InstallChoices.ResolveInstallFolder(" " + custom + "/", existing, Root));
        Assert.Equal(existing, InstallChoices.ResolveInstallFolder("  ", existing + "/", Root));
        Assert.Equal(fresh, InstallChoices.ResolveInstallFolder(null, null, Root));
    }

    [Fact]
    public void InstallInLegacyFolderMovesToNewName()
    {
        var legacy = Path.Combine(Root, InstallChoices.LegacyInstallFolderName);

        Assert.Equal(Path.Combine(Root, InstallChoices.InstallFolderName),
            InstallChoices.ResolveInstallFolder(null, legacy, Root));
    }

    [Fact]
    public void DesktopShortcutFollowsCommandLineElseKeepsExisting()
    {
        Assert.True(InstallChoices.ResolveDesktopShortcut(" YES ", false));
        Assert.False(InstallChoices.ResolveDesktopShortcut("0", true));
        Assert.True(InstallChoices.ResolveDesktopShortcut(null, true));
        Assert.False(InstallChoices.ResolveDesktopShortcut("maybe", false));
    }
}
