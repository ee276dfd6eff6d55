using VeldeVia.BootstrapperApp;

namespace VeldeVia.Tests.Bootstrapper;

public class OneSetupTests
{
    [Theory]
    // A person running it: an all-users copy comes first, then AutoInstall, else the scope question.
    [InlineData(false, false, false, false, true, false, "Older", "OfferMachineUpdate")]
    [InlineData(false, true, true, false, true, false, "Current", "OpenMachine")]
    [InlineData(false, true, false, false, false, false, "None", "InstallForMe")]
    [InlineData(false, true, false, false, true, false, "None", "RunFullSetup")]
    [InlineData(false, false, true, false, false, true, "None", "ChooseScope")]
    // Silent as SYSTEM: everyone, unless the current version is there.
    [InlineData(true, false, false, true, false, false, "Older", "RunFullSetupQuiet")]
    [InlineData(true, false, false, true, true, false, "Current", "Nothing")]
    // Silent and elevated: a person's own copy is kept unless all-users was asked.
    [InlineData(true, false, true, false, false, false, "None", "RunFullSetupQuiet")]
    [InlineData(true, false, true, false, false, true, "None", "InstallForMe")]
    // Silent without rights: all-users copies are left alone, an all-users request is refused.
    [InlineData(true, false, false, false, false, false, "Older", "Nothing")]
    [InlineData(true, true, false, false, false, false, "None", "InstallForMe")]
    [InlineData(true, false, false, false, true, false, "None", "RefuseNotElevated")]
    public void DecideRoutesEachSession(bool silent, bool autoInstall, bool elevated, bool isSystem,
        bool allUsersAsked, bool forMeInstalled, string machine, string route)
    {
        var decided = OneSetup.Decide(silent, autoInstall, elevated, isSystem, allUsersAsked, forMeInstalled,
            Enum.Parse<OneSetup.MachineState>(machine));

        Assert.Equal(Enum.Parse<OneSetup.Route>(route), decided);
    }

    [Fact]
    public void ExitCodesAreJudgedAsSuccessOrDeclined()
    {
        Assert.All(new[] { 0, 3010, 3011 }, code => Assert.True(OneSetup.Succeeded(code)));
        Assert.All(new[] { 1602, 1603, OneSetup.ErrorElevationRequired, unchecked((int)0x80070642) },
            code => Assert.False(OneSetup.Succeeded(code)));
        Assert.True(OneSetup.Declined(1602));
        Assert.True(OneSetup.Declined(unchecked((int)0x80070642)));
        Assert.False(OneSetup.Declined(OneSetup.ErrorElevationRequired));
    }
}
