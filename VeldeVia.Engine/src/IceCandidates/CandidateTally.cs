/*
 * Keeps a running tally of gathered ICE candidates by type, plus counts of suppressed candidates
 * and candidate errors, then turns it into a relay verdict and log lines. Callers record each
 * candidate and error as it arrives, then call LogGatheringOutcome, which reads the same counters
 * through GetRelayState and Summarize. Anything recorded after that call is not in the logged
 * verdict.
 */
using Microsoft.Extensions.Logging;
using Codec;
using AgentPipeClient;

namespace IceCandidates;

/// <summary>
/// Folds the gathered candidates into the tally and logs the verdict.
/// </summary>
internal sealed class CandidateTally
{
    /// <summary>
    /// Keys are whatever ExtractCandidateType returns, compared ordinally, so "Relay" and "relay"
    /// would be separate entries, and HasRelay only looks up "relay".
    /// </summary>
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>
    /// Fixed order for the summary; these four types are always printed, even at zero.
    /// </summary>
    private static readonly string[] CandidateTypes = ["host", "srflx", "prflx", "relay"];

    public int SuppressedCount { get; private set; }
    public int ErrorCount { get; private set; }

    public string? FirstError { get; private set; }

    public bool HasRelay => CandidateCount("relay") > 0;

    /// <summary>
    /// Types never recorded read as 0 instead of throwing.
    /// </summary>
    public int CandidateCount(string type) => _counts.GetValueOrDefault(type);

    public void RecordCandidate(string? type, bool offered)
    {
        // A null type goes to the extractor as an empty string, and the returned key is counted
        // whatever it is.
        var key = IceUtilities.ExtractCandidateType(type ?? string.Empty);
        _counts[key] = CandidateCount(key) + 1;

        // A suppressed candidate is still counted under its type, so HasRelay can be true when
        // every relay candidate was suppressed.
        if (!offered) SuppressedCount++;
    }

    public void RecordError(string? reason)
    {
        ErrorCount++;
        // Only the first non-blank reason is kept, trimmed; every call still raises ErrorCount.
        if (FirstError == null && !string.IsNullOrWhiteSpace(reason))
        {
            FirstError = reason.Trim();
        }
    }

    /// <summary>
    /// With no TURN configured the result is NotConfigured whatever relay count exists.
    /// </summary>
    public IceGatherOutcome GetRelayState(bool turnConfigured) =>
        !turnConfigured ? IceGatherOutcome.NotConfigured
        : HasRelay ? IceGatherOutcome.Ready
        : IceGatherOutcome.Missing;

    public string Summarize()
    {
        var parts = new List<string>(CandidateTypes.Length + 2);
        foreach (var type in CandidateTypes) parts.Add($"{type}:{CandidateCount(type)}");
        // Types outside the fixed four are appended afterwards in dictionary order; for example
        // host 2, relay 1 and one suppressed gives "host:2 srflx:0 prflx:0 relay:1 suppressed:1".
        foreach (var (key, value) in _counts)
            if (Array.IndexOf(CandidateTypes, key) < 0) parts.Add($"{key}:{value}");
        if (SuppressedCount > 0) parts.Add($"suppressed:{SuppressedCount}");
        if (ErrorCount > 0) parts.Add($"errors:{ErrorCount}");
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Values outside the three known states print as "Unknown".
    /// </summary>
    private static string Word(IceGatherOutcome state) => state switch
    {
        IceGatherOutcome.Ready => "Ready",
        IceGatherOutcome.Missing => "Missing",
        IceGatherOutcome.NotConfigured => "NotConfigured",
        _ => "Unknown",
    };

    public IceGatherOutcome LogGatheringOutcome(
        bool turnConfigured, string who, ILogger log, CaptureDiagnostics diag)
    {
        var state = GetRelayState(turnConfigured);
        var summary = Summarize();

        var line = $"ice gathered: {summary} turn:{(turnConfigured ? "configured" : "none")} " +
                   $"relay:{Word(state)}";
        // The diagnostics sink gets the one-line verdict before the logger gets its message.
        diag.Info(line);

        switch (state)
        {
            case IceGatherOutcome.Ready:
                log.LogInformation("[{Who}] ICE gathering complete, relay allocation CONFIRMED ({Summary})",
                    who, summary);
                break;

            case IceGatherOutcome.Missing:
                log.LogError(
                    "[{Who}] TURN was configured but NOT ONE relay candidate was gathered ({Summary}). " +
                    "This connection has no relay however many turn: URLs the ICE list contains, " +
                    "so a peer behind symmetric NAT will not reach it. Check the ALLOCATE response " +
                    "before blaming the client: a 403 on a Create Permission for a private peer " +
                    "address is normal policy and is not this. First candidate error: {Error}",
                    who, summary, FirstError ?? "(none reported)");
                break;

            // Covers NotConfigured and any other value.
            default:
                log.LogInformation("[{Who}] ICE gathering complete, no TURN configured ({Summary})",
                    who, summary);
                break;
        }

        if (SuppressedCount > 0)
            log.LogWarning(
                "[{Who}] {Count} gathered candidate(s) were dropped by the adapter filter and never " +
                "offered to the peer. They are counted here because a filtered candidate and a candidate " +
                "that never existed used to look identical in this log.",
                who, SuppressedCount);

        // Returns the same state that was logged, so callers need not recompute it.
        return state;
    }
}
