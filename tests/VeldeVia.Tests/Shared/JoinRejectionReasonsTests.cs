using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Shared;

public class JoinRejectionReasonsTests
{
    [Fact]
    public void EachReasonIsKnownByItsLeadingCodeOnly()
    {
        Func<string?, bool>[] checks =
        {
            JoinRejectionReasons.IsUpdateRequired, JoinRejectionReasons.IsHostGuarded,
            JoinRejectionReasons.IsHostNotSharing, JoinRejectionReasons.IsPasswordFailure,
            JoinRejectionReasons.IsTooManyAttempts,
        };
        string[] reasons =
        {
            "UpdateRequired: this version is below the minimum 3.9.0", "HostGuarded: refusing new places for 15 minutes",
            "HostNotSharing", "WrongPassword: incorrect password", "TooManyAttempts: try again in 5 minutes",
        };

        for (var check = 0; check < checks.Length; check++)
        {
            for (var reason = 0; reason < reasons.Length; reason++)
            {
                Assert.Equal(check == reason, checks[check](reasons[reason]));
            }
        }

        Assert.False(JoinRejectionReasons.IsPasswordFailure(null));
        Assert.False(JoinRejectionReasons.IsPasswordFailure("The host said: WrongPassword"));
        Assert.False(JoinRejectionReasons.IsHostNotSharing("HostNotSharingYet"));
    }

    [Fact]
    public void OnlyTheServersOwnEndReasonsAreFromTheServer()
    {
        Assert.True(SessionEndReasons.IsFromServer("Server: the session expired"));
        Assert.False(SessionEndReasons.IsFromServer("the host stopped sharing"));
        Assert.False(SessionEndReasons.IsFromServer(null));
    }
}
