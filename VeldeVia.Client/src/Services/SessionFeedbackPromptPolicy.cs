namespace VeldeVia.Client.Services;

/// <summary>
/// The rules for J-44's after-session feedback prompt, kept off the window so
/// the "no prompt is better than a bad prompt" contract is testable on its own.
/// Every condition is deliberately conservative.
/// </summary>
/// <remarks>
/// A prompt imposed on a session that never got past "Waiting for host to accept"
/// is worse than no prompt: the viewer closed the window in frustration and is
/// now filling in a form about it.
/// </remarks>
public static class SessionFeedbackPromptPolicy
{
    /// <summary>
    /// Minimum rendered-video time. A session that rendered for under two
    /// minutes was a test connect, a wrongly-typed code, or a session the
    /// viewer abandoned — not "a session" in any sense a rating can describe.
    /// </summary>
    public static readonly TimeSpan MinimumRenderedDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Cooldown between prompts, so the viewer is not asked after every session.
    /// </summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromDays(7);

    public enum Verdict
    {
        Show,
        SkipSettingOff,
        SkipNoVideo,
        SkipTooShort,
        SkipRecentlyAsked,
    }

    /// <summary>
    /// Checks run in a fixed order and the first one that fails decides the verdict, so the order
    /// sets which reason is logged.
    /// </summary>
    public static Verdict Decide(bool settingOn, bool renderedFrame, TimeSpan renderedDuration, bool abnormalEnd, DateTime? lastPromptUtc, DateTime nowUtc)
    {
        // The setting is the user's choice and is always respected first,
        // including for abnormal endings.
        if (!settingOn)
            return Verdict.SkipSettingOff;

        if (!renderedFrame)
            return Verdict.SkipNoVideo;

        // An abnormal ending may skip the duration and cooldown gates, but
        // NOT the two above: feedback about a session that never happened
        // is worse than no prompt, setting or no setting.
        if (abnormalEnd)
            return Verdict.Show;

        if (renderedDuration < MinimumRenderedDuration)
            return Verdict.SkipTooShort;

        // A last-prompt time later than now, for example after a clock change, does not block the
        // prompt. For example, asked 3 days ago gives SkipRecentlyAsked; asked 8 days ago gives
        // Show.
        if (lastPromptUtc is { } last && last <= nowUtc && nowUtc - last < Cooldown)
            return Verdict.SkipRecentlyAsked;

        return Verdict.Show;
    }

    /// <summary>Why a decision went the way it did — for the client log.</summary>
    public static string Describe(Verdict verdict) => verdict switch
    {
        Verdict.Show => "shown",
        Verdict.SkipSettingOff => "the user turned session feedback off",
        Verdict.SkipNoVideo => "no video was ever rendered",
        Verdict.SkipTooShort => "the session was shorter than 2 minutes of video",
        Verdict.SkipRecentlyAsked => "feedback was already asked for within the last 7 days",
        _ => "unknown",
    };

    /// <summary>
    /// Where the viewer is sent to respond. Under the configured server, so a
    /// self-hosted deployment does not send people off to the default site.
    /// </summary>
    public static string BoardUrl(string? serverBaseUrl)
    {
        var baseUrl = string.IsNullOrWhiteSpace(serverBaseUrl)
            ? VeldeVia.Shared.Configuration.SiteUrls.BaseUrl
            : serverBaseUrl.Trim().TrimEnd('/');

        return baseUrl + "/board";
    }
}
