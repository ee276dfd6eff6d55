using VeldeVia.Client.Services;
using Verdict = VeldeVia.Client.Services.SessionFeedbackPromptPolicy.Verdict;

namespace VeldeVia.Tests.Client;

public class SessionFeedbackPromptPolicyTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Long = TimeSpan.FromMinutes(30);

    [Fact]
    public void TheSettingAndAPictureComeFirstEvenForAnAbnormalEnd()
    {
        Assert.Equal(Verdict.SkipSettingOff, SessionFeedbackPromptPolicy.Decide(false, true, Long, true, null, Now));
        Assert.Equal(Verdict.SkipNoVideo, SessionFeedbackPromptPolicy.Decide(true, false, Long, true, null, Now));
    }

    [Fact]
    public void AnAbnormalEndSkipsTheDurationAndCooldownGates()
    {
        Assert.Equal(Verdict.Show, SessionFeedbackPromptPolicy.Decide(true, true, TimeSpan.FromSeconds(5), true, Now.AddDays(-1), Now));
    }

    [Fact]
    public void UnderTwoMinutesOfPictureIsNoSession()
    {
        Assert.Equal(Verdict.SkipTooShort, SessionFeedbackPromptPolicy.Decide(true, true, TimeSpan.FromSeconds(119), false, null, Now));
        Assert.Equal(Verdict.Show, SessionFeedbackPromptPolicy.Decide(true, true, TimeSpan.FromMinutes(2), false, null, Now));
    }

    [Fact]
    public void APromptWithinSevenDaysBlocksButOneInTheFutureDoesNot()
    {
        Assert.Equal(Verdict.SkipRecentlyAsked, SessionFeedbackPromptPolicy.Decide(true, true, Long, false, Now.AddDays(-3), Now));
        Assert.Equal(Verdict.Show, SessionFeedbackPromptPolicy.Decide(true, true, Long, false, Now.AddDays(-8), Now));
        Assert.Equal(Verdict.Show, SessionFeedbackPromptPolicy.Decide(true, true, Long, false, Now.AddDays(2), Now));
    }

    [Fact]
    public void TheBoardLivesUnderTheConfiguredServer()
    {
        Assert.Equal("https://veldevia.test/board", SessionFeedbackPromptPolicy.BoardUrl(" https://veldevia.test/ "));
        Assert.Equal(VeldeVia.Shared.Configuration.SiteUrls.BaseUrl + "/board", SessionFeedbackPromptPolicy.BoardUrl(""));
    }
}
