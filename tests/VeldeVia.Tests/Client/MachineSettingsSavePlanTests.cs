using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class MachineSettingsSavePlanTests
{
    private static readonly MachineSettingsSnapshot Loaded = new(true, false, true, "A1, B2");

    [Fact]
    public void AnUnchangedPageSendsNothingToTheService()
    {
        var plan = MachineSettingsSavePlan.Compute(Loaded, Loaded with { }, passwordChanged: false);

        Assert.False(plan.Any);
    }

    [Fact]
    public void EachChangedValueIsMarkedOnItsOwn()
    {
        var plan = MachineSettingsSavePlan.Compute(Loaded, Loaded with { WakeAllowList = "A1" }, passwordChanged: false);

        Assert.Equal(new MachineSettingsSavePlan(false, false, false, true), plan);
        Assert.True(MachineSettingsSavePlan.Compute(Loaded, Loaded, passwordChanged: true).Any);
        Assert.True(MachineSettingsSavePlan.Compute(Loaded, Loaded with { AllowInputWhenSignedOut = true }, false).InputChanged);
    }
}
