namespace Signaling;

/// <summary>The hub's answer to ResumeViewerSession.</summary>
internal sealed class ViewerResumeResultDto
{
    public bool Accepted { get; set; }
    /// <summary>The token for the next resume, when accepted.</summary>
    public string? ResumeToken { get; set; }
    /// <summary>One of <see cref="ViewerResumeOutcomes"/>.</summary>
    public string? Outcome { get; set; }
}

/// <summary>The outcomes the hub gives a viewer's resume.</summary>
internal static class ViewerResumeOutcomes
{
    public const string Resumed = "Resumed";
    public const string Released = "Released";
    public const string UnknownToken = "UnknownToken";
    public const string HostGone = "HostGone";
    public const string SessionEnded = "SessionEnded";

    /// <summary>A refused resume is followed by a plain join, unless the session itself has ended.</summary>
    public static bool ShouldFallBackToJoin(string? outcome) => outcome != SessionEnded;
}
