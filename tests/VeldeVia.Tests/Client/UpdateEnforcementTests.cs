using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class UpdateEnforcementTests
{
    private static readonly Version Running = new(3, 9, 13);

    [Theory]
    [InlineData("3.9.13", "3.9.14", UpdateEnforcementState.Allowed)]
    [InlineData(null, "3.9.14", UpdateEnforcementState.Allowed)]
    [InlineData("3.9.14", "3.10", UpdateEnforcementState.BlockedUpdateAvailable)]
    [InlineData("3.9.14", "3.9.13.9", UpdateEnforcementState.BlockedNoRemedy)]
    [InlineData("3.9.14", null, UpdateEnforcementState.BlockedNoRemedy)]
    public void TheMinimumBlocksOlderBuildsAndTheLatestDecidesWhetherAnUpdateClearsIt(
        string? minimum, string? latest, UpdateEnforcementState expected)
    {
        var enforcement = UpdateEnforcement.Evaluate(minimum, latest, Running);

        Assert.Equal(expected, enforcement.State);
        Assert.Equal(expected != UpdateEnforcementState.Allowed, enforcement.IsBlocked);
    }

    [Fact]
    public void OnlyAMoveToANewerVersionIsAnnounced()
    {
        Assert.True(UpdateNotice.ShouldAnnounce("3.9.13", "3.9.14"));
        Assert.False(UpdateNotice.ShouldAnnounce("", "3.9.14"));
        Assert.False(UpdateNotice.ShouldAnnounce("3.9.14", "3.9.13"));
    }
}
