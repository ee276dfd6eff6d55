namespace Activity;

/// <summary>
/// DescribeAction names the ProbeLevel values: Value0 kept, Value1 verify, Value2
/// ice-restart, Value3 rebuild.
/// </summary>
static class KeepPeerPolicy
{
    public const int VerifyTimeoutMs = 4500;

    /// <summary>Below this age a selected connection is kept rather than judged.</summary>
    public const int ShortRestartThresholdMs = 1500;

    /// <summary>Opts the ICE restart in.</summary>
    public const string EnableIceRestartVariable = "VELDEVIA_ENABLE_ICE_RESTART";

    /// <summary>
    /// The kill switch: set this and the ICE restart is off whatever the opt-in says.
    /// </summary>
    public const string DisableIceRestartVariable = "VELDEVIA_DISABLE_ICE_RESTART";

    /// <summary>Whether a raw environment value counts as set ("1" or "true").</summary>
    public static bool IsFlagSet(string value)
    {
        return ParseFlag(value);
    }

    /// <summary>The opt-in unless the kill switch is set; the kill switch wins.</summary>
    public static bool IsIceRestartAllowed(string enableValue, string disableValue)
    {
        // With both variables set the result is false, so the kill switch holds even when a
        // deployment opts in.
        return ParseFlag(enableValue) && !ParseFlag(disableValue);
    }

    /// <summary>The chosen behaviour spelled out for the log.</summary>
    public static string DescribeMode(bool optedIn)
    {
        return optedIn
            ? "ICE restart opted in via " + "VELDEVIA_ENABLE_ICE_RESTART"
            : "ICE restart off (the default)";
    }

    private static bool ParseFlag(string value)
    {
        // The trimmed "1" counts, and so does "true" in any case, so " TRUE " is set. Null, "yes"
        // and "0" are not.
        return value != null
            && (value.Trim() == "1" || value.Trim().Equals("true", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks keep, verify, ICE restart or rebuild for a connection that is being watched.
    /// </summary>
    public static ProbeLevel Decide(
        bool peerPresent,
        bool iceSelected,
        long elapsedMs,
        bool verified,
        bool restartSpent)
    {
        // A missing peer goes straight to rebuild, and nothing else is weighed.
        if (!peerPresent)
        {
            return ProbeLevel.Value3;
        }

        // Too soon to judge, so keep waiting rather than guess.
        if (iceSelected && elapsedMs < ShortRestartThresholdMs)
        {
            // At 1499 ms a selected pair is kept; at 1500 it moves on.
            return ProbeLevel.Value0;
        }

        if (iceSelected && !verified)
        {
            return ProbeLevel.Value1;
        }

        // Reached when no pair is selected, or when a selected one is verified. One ICE restart is
        // allowed; once restartSpent is set, every later call ends in a rebuild.
        if (!restartSpent)
        {
            return ProbeLevel.Value2;
        }

        return ProbeLevel.Value3;
    }

    /// <summary>
    /// Keeps when asked to; otherwise rebuilds while a repair is in flight on either
    /// side, and restarts ICE when none is.
    /// </summary>
    public static ProbeLevel DecideAfterRouteChange(bool shouldKeep, bool localRepairing, bool remoteRepairing)
    {
        if (shouldKeep)
        {
            return ProbeLevel.Value0;
        }

        // A repair in flight on either side turns the answer into a rebuild. Only when neither
        // side is repairing does an ICE restart come back.
        return localRepairing || remoteRepairing ? ProbeLevel.Value3 : ProbeLevel.Value2;
    }

    /// <summary>
    /// Whether to wait for the relay: not yet connected, a relay is expected, and the
    /// restart is not both in flight and stale.
    /// </summary>
    public static bool ShouldRebuild(
        bool isConnected,
        bool relayExpected,
        bool restartInFlight,
        bool restartStale)
    {
        // Not connected, relay expected, and a restart in flight but not stale gives true. Once
        // that restart turns stale, the wait ends.
        return !isConnected && relayExpected && !(restartInFlight && restartStale);
    }

    /// <summary>A stable, readable name for the log, so a run shows WHICH choice was applied rather than a number.</summary>
    public static string DescribeAction(ProbeLevel level)
    {
        string name;
        switch (level)
        {
            case ProbeLevel.Value0:
                name = "kept";
                break;

            case ProbeLevel.Value1:
                name = "verify";
                break;

            case ProbeLevel.Value2:
                name = "ice-restart";
                break;

            // Value3 and any value outside the enum both read "rebuild".
            default:
                name = "rebuild";
                break;
        }

        return name;
    }
}

static class FallbackPolicy
{
    public const int MinRetryIntervalMs = 50;

    public const int RetryBudgetMs = 2000;

    /// <summary>From this many attempts on, recovery is left to the connect watchdog.</summary>
    public const int MaxAttemptsBeforeWatchdog = 6;

    /// <summary>The attempt at which a relay-only rebuild is tried.</summary>
    public const int RelayAttemptThreshold = 2;

    /// <summary>Whether another attempt still fits the retry budget.</summary>
    public static bool ShouldKeepWaiting(
        long firstElapsedMs,
        long lastElapsedMs,
        int budgetMs)
    {
        if (budgetMs > 2000) return firstElapsedMs < budgetMs && lastElapsedMs < 2000L;
        return firstElapsedMs < 2000L;
    }

    /// <summary>
    /// Decides what one watchdog sample should do: nothing, a relay-only rebuild,
    /// leave it to the connect watchdog, or a direct rebuild.
    /// </summary>
    public static ProbeScope Decide(bool peerHealthy, bool sessionLive, bool collapseNow, bool relayAvailable, bool directAvailable, int attempts = 0, bool forceDirect = false)
    {
        // These three come first, so a healthy peer, a dead session or a collapse returns Value0
        // whatever the attempt count or forceDirect.
        if (peerHealthy || !sessionLive || collapseNow)
        {
            return ProbeScope.Value0;
        }

        // This is checked before forceDirect, so from 6 attempts on not even a forced direct
        // rebuild is issued.
        if (attempts >= MaxAttemptsBeforeWatchdog)
        {
            return ProbeScope.Value2;
        }

        if (forceDirect)
        {
            return ProbeScope.Value3;
        }

        // The relay-only rebuild happens at exactly attempt 2. Attempts 0, 1, 3, 4 and 5 with the
        // same transports get a direct rebuild.
        if (relayAvailable && !directAvailable && attempts == RelayAttemptThreshold)
        {
            return ProbeScope.Value1;
        }

        return ProbeScope.Value3;
    }

    public static bool IsRelayOnly(bool gatheringDone, bool relayAvailable)
    {
        return gatheringDone && relayAvailable;
    }

    public static bool ShouldRevertToDirect(bool value, bool other)
    {
        return value && !other;
    }

    public static string Describe(ProbeScope scope)
    {
        return scope switch
        {
            ProbeScope.Value1 => "relay-only rebuild",
            ProbeScope.Value2 => "left to the connect watchdog",
            ProbeScope.Value3 => "direct rebuild",
            _ => "none",
        };
    }
}

static class SdpAnswerParser
{
    /// <summary>The SDP attribute that marks a replacement peer.</summary>
    public const string ReplaceMarkerPrimary = "a=x-veldevia-peer-replace";

    /// <summary>
    /// Strips a trailing CR and whitespace, then needs an exact, case-sensitive match of either
    /// spelling. A marker in other case, or with a value appended, does not count.
    /// </summary>
    private static bool IsReplaceMarkerLine(string line)
    {
        string trimmed = line
            .TrimEnd(new char[] { '\r' })
            .Trim();

        return trimmed.Equals("a=x-veldevia-peer-replace", System.StringComparison.Ordinal)
            || trimmed.Equals("a=x-screenshare-peer-replace", System.StringComparison.Ordinal);
    }

    /// <summary>The older spelling of the marker, still recognised on input.</summary>
    public const string ReplaceMarkerLegacy = "a=x-screenshare-peer-replace";

    /// <summary>
    /// True when both ids are present and differ, ignoring case and surrounding whitespace.
    /// </summary>
    public static bool AreDistinctValues(string first, string second)
    {
        // "abc " and "ABC" are not distinct. A null or blank id on either side gives false.
        return !string.IsNullOrWhiteSpace(first)
            && !string.IsNullOrWhiteSpace(second)
            && !string.Equals(first.Trim(), second.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Pulls the DTLS fingerprint out of an SDP body.</summary>
    public static string ExtractFingerprint(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return null;
        }

        foreach (string rawLine in sdp.Split(new char[] { '\n' }))
        {
            string line = rawLine.TrimEnd(new char[] { '\r' }).Trim();

            // The prefix match ignores case, and only the first fingerprint line is returned, so
            // later media sections are never read. Null comes back when none is found or the body
            // is empty.
            if (line.StartsWith("a=fingerprint:", System.StringComparison.OrdinalIgnoreCase))
            {
                string attribute = line;
                int prefixLength = "a=fingerprint:".Length;

                return attribute.Substring(prefixLength, attribute.Length - prefixLength).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the SDP with the marker as a session-level attribute, just before
    /// the first m= line. Idempotent: an answer already carrying a marker is
    /// returned unchanged rather than stacked.
    /// </summary>
    public static string InsertReplaceMarker(string
        sdp)
    {
        if (string.IsNullOrEmpty(sdp) || ContainsReplaceMarker(sdp))
        {
            return sdp;
        }

        // Any CRLF in the body makes the inserted line use CRLF too.
        string newline = sdp.Contains("\r\n") ? "\r\n" : "\n";
        // Searching for the newline before "m=" anchors the match at a line start. For
        // "v=0\r\nm=video" the marker lands right after "v=0\r\n", ahead of the media line.
        int mediaIndex = sdp.IndexOf(newline + "m=", System.StringComparison.Ordinal);

        if (mediaIndex < 0)
        {
            // No media section: append the marker on a line of its own.
            if (!sdp.EndsWith(newline, System.StringComparison.Ordinal))
            {
                // A newline is supplied first when the body lacks one, so the marker is never
                // glued onto the last line.
                return sdp + newline + "a=x-veldevia-peer-replace" + newline;
            }

            return sdp + "a=x-veldevia-peer-replace" + newline;
        }

        // A session-level attribute, placed before the first media description.
        return sdp.Insert(mediaIndex + newline.Length, "a=x-veldevia-peer-replace" + newline);
    }

    public static bool ContainsReplaceMarker(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return false;
        }

        foreach (string line in sdp.Split(new char[] { '\n' }))
        {
            if (IsReplaceMarkerLine(line))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Removes the marker for any consumer that has not agreed to it.</summary>
    public static string StripReplaceMarkers(string sdp)
    {
        // A null or empty body, or one with neither spelling, is returned unchanged.
        if (!ContainsReplaceMarker(sdp))
        {
            return sdp;
        }

        // Lines are split and joined on LF only, so any CR stays on its line and a CRLF body keeps
        // its endings.
        return string.Join(
            "\n",
            System.Linq.Enumerable.Where(sdp.Split(new char[] { '\n' }), (string line) => !IsReplaceMarkerLine(line)));
    }
}

static class HostAddressFilter
{
    /// <summary>
    /// Whether an ICE candidate line carries a loopback, private, link-local,
    /// carrier-grade NAT or unique-local address. A token that is not an address
    /// does not count.
    /// </summary>
    public static bool IsPrivateCandidate(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        string body = candidate.Trim();

        if (body.StartsWith("a=", System.StringComparison.Ordinal))
        {
            body = body.Substring(2);
        }

        if (body.StartsWith("candidate:", System.StringComparison.OrdinalIgnoreCase))
        {
            body = body.Substring("candidate:".Length);
        }

        // Splits on spaces only; tabs are not separators.
        string[] tokens = body.Split(
            new char[]
            {
                ' ',
            },
            System.StringSplitOptions.RemoveEmptyEntries);

        // ICE candidate-attribute layout: foundation component transport priority
        // connection-address port typ <type> - address is the fifth token.
        if (tokens.Length < 6)
        {
            // Fewer than six tokens means no port after the address, so the line is not judged.
            return false;
        }

        // The address is the fifth token once the "a=" and "candidate:" prefixes are gone. A
        // hostname there, such as an mDNS name, fails to parse and counts as not private.
        if (!System.Net.IPAddress.TryParse(tokens[4], out System.Net.IPAddress address))
        {
            return false;
        }

        return IsPrivateAddress(address);
    }

    /// <summary>
    /// Removes every candidate line whose address is private or local, and returns
    /// how many it dropped so the log can print a count instead of the addresses.
    /// Other lines are kept exactly as they were, line endings included.
    /// </summary>
    public static string StripPrivateCandidates(
        string sdp,
        out int removed)
    {
        removed = 0;

        if (string.IsNullOrEmpty(sdp))
        {
            return sdp;
        }

        System.Text.StringBuilder result = new System.Text.StringBuilder(sdp.Length);
        int lineStart = 0;

        while (lineStart < sdp.Length)
        {
            // Each line is taken together with its own LF and kept or dropped whole. A dropped
            // candidate leaves no blank line, and a final line without a newline is still handled.
            int newlineIndex = sdp.IndexOf('\n', lineStart);
            int lineEnd = newlineIndex < 0
                ? sdp.Length
                : newlineIndex + 1;

            string rawLine = sdp.Substring(lineStart, lineEnd - lineStart);

            string line = rawLine.TrimEnd(new char[] { '\r', '\n' });

            lineStart = lineEnd;

            // Only lines starting with "a=candidate:" are judged; a bare "candidate:" line is
            // copied through.
            if (line.StartsWith("a=candidate:", System.StringComparison.OrdinalIgnoreCase) && IsPrivateCandidate(line))
            {
                removed++;

                continue;
            }

            result.Append(rawLine);
        }

        return result.ToString();
    }

    /// <summary>
    /// Loopback and the standard private, link-local, carrier-grade NAT and
    /// unique-local ranges.
    /// </summary>
    private static bool IsPrivateAddress(System.Net.IPAddress address)
    {
        if (System.Net.IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            byte[] bytes = address.GetAddressBytes();

            if (bytes[0] == 10)
            {
                return true;
            }

            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return true;
            }

            if (bytes[0] == 192 && bytes[1] == 168)
            {
                return true;
            }

            if (bytes[0] == 169 && bytes[1] == 254)
            {
                return true;
            }

            // 100.64.0.0/10, carrier-grade NAT.
            return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            return IsPrivateAddress(address.MapToIPv4());
        }

        // Site-local here is the deprecated fec0::/10 range.
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
        {
            return true;
        }

        // fc00::/7, unique local.
        return (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }
}

static class TransportBackoff
{
    public const int GraceWindowMs = 5000;

    /// <summary>Milliseconds left of the grace window, or 0 when none was started or it has run out.</summary>
    public static int RemainingMs(
        long nowMs,
        long startedMs)
    {
        // A startedMs of 0 means no window was started.
        long elapsed = nowMs - startedMs;

        if (startedMs == 0 || elapsed >= 5000L)
        {
            return 0;
        }

        // Never 0 while inside the window. Started at 1000 and asked at 4200, it returns 1800; one
        // millisecond before expiry it still returns 1.
        return (int)System.Math.Max(1L, 5000L - elapsed);
    }
}

/// <summary>
/// Holds at most one claim, a rebuild or an ICE restart. The claim lapses on its own after its
/// window, so one that is never released cannot block recovery for good.
/// </summary>
sealed class ClaimDescriber
{
    /// <summary>How long a rebuild claim holds before it lapses.</summary>
    public const int RebuildWindowMs = 15000;

    /// <summary>How long an ICE restart claim holds before it lapses.</summary>
    public const int RestartWindowMs = 5000;

    /// <summary>Injected so the expiry can be tested without the real clock.</summary>
    private readonly System.Func<long> clock;

    private ProbeState state;

    private long since;

    private readonly object sync = new object();

    public ClaimDescriber(System.Func<long> clock = null)
    {
        this.clock = clock ?? (() => System.Environment.TickCount64);
    }

    public ProbeState CurrentState
    {
        get
        {
            lock (sync)
            {
                return RefreshState(clock());
            }
        }
    }

    /// <summary>Milliseconds since the current claim was granted, or 0 when there is none.</summary>
    public long ElapsedInState
    {
        get
        {
            lock (sync)
            {
                long now = clock();

                return RefreshState(now) == ProbeState.Value0
                    ? 0L
                    : now - since;
            }
        }
    }

    /// <summary>
    /// Claims a rebuild. Refused while another rebuild holds the claim, and while an
    /// ICE restart holds it unless <paramref name="overrideRestart"/> is set.
    /// </summary>
    public bool TryClaim(
        bool overrideRestart,
        out ProbeState holder)
    {
        lock (sync)
        {
            long now = clock();
            ProbeState current = RefreshState(now);

            // A rebuild is never pre-empted, and an ICE restart only with overrideRestart. On
            // refusal, holder names the claim in the way.
            if (current == ProbeState.Value2 || current == ProbeState.Value1 && !overrideRestart)
            {
                holder = current;

                return false;
            }

            // A rebuild taking over from a restart resets since, so it gets its full 15 s.
            state = ProbeState.Value2;
            since = now;
            holder = ProbeState.Value0;

            return true;
        }
    }

    /// <summary>Claims an ICE restart. Only granted when nothing holds the claim.</summary>
    public bool TryClaimRestart(out ProbeState holder)
    {
        lock (sync)
        {
            long now = clock();
            ProbeState current = RefreshState(now);

            if (current != ProbeState.Value0)
            {
                holder = current;

                return false;
            }

            state = ProbeState.Value1;
            since = now;
            holder = ProbeState.Value0;
        }

        return true;
    }

    /// <summary>Releases an ICE restart claim; a rebuild claim is left in place.</summary>
    public void CompleteRestart()
    {
        lock (sync)
        {
            // Only a restart claim is released here. A late completion after a rebuild took over
            // leaves that rebuild in place.
            if (state == ProbeState.Value1)
            {
                state = ProbeState.Value0;
            }
        }
    }

    /// <summary>Releases whatever claim is held.</summary>
    public void Reset()
    {
        lock (sync)
        {
            // since is not cleared; it is set again whenever a claim is granted and is not read
            // while nothing is held.
            state = ProbeState.Value0;
        }
    }

    /// <summary>
    /// Expiry is lazy: a lapsed claim is cleared only when a caller looks. A rebuild granted at
    /// 1000 still holds at 15999 and has lapsed at 16000. Callers hold sync, since this writes
    /// state.
    /// </summary>
    private ProbeState RefreshState(
        long now)
    {
        if (state == ProbeState.Value0)
        {
            return ProbeState.Value0;
        }

        // These literals have the values of RebuildWindowMs and RestartWindowMs.
        int window = state == ProbeState.Value2
            ? 15000
            : 5000;

        if (now - since >= window)
        {
            state = ProbeState.Value0;
        }

        return state;
    }

    public static string Describe(ProbeState value)
    {
        string name;
        switch (value)
        {
            case ProbeState.Value1:
                name = "an ICE restart";
                break;

            case ProbeState.Value2:
                name = "a rebuild";
                break;

            default:
                name = "nothing";
                break;
        }

        return name;
    }
}

static class MediaRecoveryPolicy
{
    public const int PathProofMs = 1500;

    /// <summary>
    /// Whether an id matches either of two known ids, comparing letters and digits
    /// only and ignoring case. A blank id matches anything.
    /// </summary>
    public static bool IsForThisSession(string id, string first, string second)
    {
        string normalized = NormalizeId(id);

        if (normalized.Length == 0)
        {
            return true;
        }

        // Only letters and digits are compared, ignoring case, so "ab-12" matches "AB12". A blank
        // first or second normalises to empty and never matches a non-blank id.
        return normalized == NormalizeId(first) || normalized == NormalizeId(second);
    }

    public static bool IsStillConnecting(SIPSorcery.Net.RTCPeerConnectionState state)
    {
        return state == SIPSorcery.Net.RTCPeerConnectionState.@new
            || state == SIPSorcery.Net.RTCPeerConnectionState.connecting;
    }

    public static bool ShouldRebuild(bool isConnected, bool rebuildWanted, bool repairInFlight, bool repairStale)
    {
        return !isConnected && rebuildWanted && !(repairInFlight && repairStale);
    }

    private static string NormalizeId(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "";
        }

        return new string(
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(id, char.IsLetterOrDigit),
                    char.ToUpperInvariant)));
    }
}

static class GraceWindow
{
    public const int MaxSessionAgeMs = 12000;

    public static bool IsHolding(long ageMs)
    {
        // Negative ages are refused, and 12000 itself is already out.
        return ageMs >= 0L && ageMs < 12000L;
    }
}

static class CaptureTiming
{
    /// <summary>How long capture runs on after the last viewer left, in case one comes back.</summary>
    public static readonly System.TimeSpan CaptureStopDelay = System.TimeSpan.FromSeconds(30);

    public static bool IsReadyToConnect(int pending, bool ready, bool blocked)
    {
        // Ready only with nothing pending, the ready flag set and no block.
        return pending == 0 && ready && !blocked;
    }

    public static bool IsStillIdle(int pending, long epoch, long currentEpoch)
    {
        // Also requires nothing pending, not just equal epochs.
        return pending == 0 && epoch == currentEpoch;
    }

    public static readonly System.TimeSpan DefaultTimeout = System.TimeSpan.FromSeconds(30d);
}

sealed class EventLog
{
    public const int RetryThreshold = 2;

    private bool signalPending;

    private int failedAttempts;

    public bool CanRetry
    {
        get
        {
            // Retries stop at two failures and are held back while a signal is pending.
            return failedAttempts < RetryThreshold && !signalPending;
        }
    }

    public bool HasExceededRetries
    {
        get
        {
            return failedAttempts >= RetryThreshold;
        }
    }

    public void UpdatePendingSignal(bool signalled, bool handled)
    {
        // A signal that is raised and handled leaves the pending flag as it was; only a cleared
        // signal resets it.
        if (signalled && !handled)
        {
            signalPending = true;
            return;
        }

        if (!signalled)
        {
            signalPending = false;
        }
    }

    /// <summary>
    /// Records the outcome of an attempt made while a signal was pending; returns
    /// true exactly when the failures reach the threshold.
    /// </summary>
    public bool RecordAttempt(bool succeeded)
    {
        // A failure counts only when a signal was pending, and the pending flag is consumed either
        // way. True comes back once, on the attempt that brings the count to 2; later failures
        // keep counting but return false.
        bool failed = !succeeded && signalPending;
        signalPending = false;

        if (!failed)
        {
            return false;
        }

        failedAttempts++;

        return failedAttempts == RetryThreshold;
    }
}

sealed class JoinTracker
{
    private readonly object sync = new object();

    private readonly System.Collections.Generic.Dictionary<string, string> originalByAlias =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

    private readonly System.Collections.Generic.Dictionary<string, string> aliasByOriginal =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

    /// <summary>The original id behind an alias, or the id itself when it is none.</summary>
    public string ResolveAlias(string alias)
    {
        lock (sync)
        {
            return originalByAlias.TryGetValue(alias, out string original) ? original : alias;
        }
    }

    /// <summary>The current alias of an original id, or the id itself when it has none.</summary>
    public string ResolveReverseAlias(string original)
    {
        lock (sync)
        {
            return aliasByOriginal.TryGetValue(original, out string alias) ? alias : original;
        }
    }

    /// <summary>Moves an id to a new alias and returns the original id behind it.</summary>
    public string Rebind(string oldId, string newId)
    {
        lock (sync)
        {
            // Rebinding an alias resolves back to the first original, so chains never form: a to b
            // and then b to c still maps c to a.
            string original = originalByAlias.TryGetValue(oldId, out string known) ? known : oldId;
            // The old alias is dropped, so each original keeps at most one alias.
            originalByAlias.Remove(oldId);

            if (newId != original)
            {
                originalByAlias[newId] = original;
                aliasByOriginal[original] = newId;
            }
            else
            {
                // Rebinding back to the original itself drops the alias rather than storing a
                // self-mapping.
                aliasByOriginal.Remove(original);
            }

            return original;
        }
    }

    public void RemoveAlias(string id)
    {
        lock (sync)
        {
            // Takes either an alias or an original id and clears both directions.
            string original = originalByAlias.TryGetValue(id, out string known) ? known : id;

            if (aliasByOriginal.Remove(original, out string alias))
            {
                originalByAlias.Remove(alias);
            }

            originalByAlias.Remove(id);
        }
    }

    public int AliasCount
    {
        get
        {
            lock (sync)
            {
                // Counts originals that currently have an alias, one alias each.
                return aliasByOriginal.Count;
            }
        }
    }
}

sealed class ConnectionStateTracker
{
    /// <summary>A new trigger inside this window is folded into the running recovery.</summary>
    public const int MaxRecoveryWindowMs = 90000;

    private readonly Microsoft.Extensions.Logging.ILogger logger;

    private readonly System.Func<long> clock;

    private long startedAtMs;

    private System.Action<long> completedHandlers;

    private readonly object sync = new object();

    private readonly System.Collections.Generic.List<string> steps = new System.Collections.Generic.List<string>();

    private string currentTrigger = "";

    private string currentPath = "kept";

    public ConnectionStateTracker(
        Microsoft.Extensions.Logging.ILogger logger, System.Func<long> clock = null)
    {
        this.logger = logger;

        this.clock = clock ?? (() => System.Environment.TickCount64);
    }

    public void AddCompletedHandler(System.Action<long> handler)
    {
        lock (sync)
        {
            completedHandlers += handler;
        }
    }

    public void RemoveCompletedHandler(System.Action<long> handler)
    {
        lock (sync)
        {
            completedHandlers -= handler;
        }
    }

    public bool IsActive
    {
        get
        {
            lock (sync)
            {
                // A start time of 0 means no episode is running; Complete and Fail reset it to 0.
                return startedAtMs != 0L;
            }
        }
    }

    public long StartedAtMs
    {
        get
        {
            lock (sync)
            {
                return startedAtMs;
            }
        }
    }

    public string Trigger
    {
        get
        {
            lock (sync)
            {
                return currentTrigger;
            }
        }
    }

    /// <summary>
    /// Starts a recovery episode, or records the trigger as a step when one is
    /// already running inside the recovery window.
    /// </summary>
    public void Begin(string trigger)
    {
        long startedAt;

        lock (sync)
        {
            long now = clock();

            // A trigger within 90 s of the episode start, not of the last step, becomes an "also"
            // step. It is neither logged as a start nor passed to the handlers.
            if (startedAtMs != 0L && now - startedAtMs < 90000L)
            {
                AppendStep("also " + trigger, now);
                return;
            }

            startedAtMs = now;
            currentTrigger = trigger;
            // A new episode starts its path at "kept" with an empty step list.
            currentPath = "kept";
            steps.Clear();

            startedAt = now;
        }

        // Logging and handlers run after the lock is released, so handler code never runs while
        // sync is held.
        if (logger != null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                logger,
                "Recovery started: {Trigger}",
                new object[]
                {
                    trigger,
                });
        }

        // Handlers receive the start time, and only for a new episode.
        completedHandlers?.Invoke(startedAt);
    }

    public void RecordStep(
        string step)
    {
        long elapsed;
        string trigger;

        lock (sync)
        {
            // Steps outside an episode are dropped, not logged.
            if (startedAtMs == 0L)
            {
                return;
            }

            long now = clock();
            AppendStep(step, now);

            elapsed = now - startedAtMs;
            trigger = currentTrigger;
        }

        if (logger != null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                logger,
                "Recovery step +{Elapsed} ms: {Step} ({Trigger})",
                new object[]
                {
                    elapsed,
                    step,
                    trigger,
                });
        }
    }

    public void SetPath(string path)
    {
        lock (sync)
        {
            // A path set outside an episode is dropped.
            if (startedAtMs != 0L)
            {
                currentPath = path;
            }
        }
    }

    public string Complete(
        string outcome)
    {
        string summary;

        lock (sync)
        {
            // Returns null when no episode runs, so a second Complete, or a Complete after Fail,
            // logs nothing.
            if (startedAtMs == 0L)
            {
                return null;
            }

            summary =
                BuildSummary(
                    currentTrigger,
                    outcome,
                    clock() - startedAtMs,
                    currentPath,
                    steps);

            startedAtMs = 0L;
            steps.Clear();
        }

        if (logger != null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                logger,
                "{Summary}",
                new object[]
                {
                    summary,
                });
        }

        return summary;
    }

    public void Fail(
        string why)
    {
        string trigger;
        long elapsed;

        string stepList;

        lock (sync)
        {
            if (startedAtMs == 0L)
            {
                return;
            }

            trigger = currentTrigger;
            elapsed = clock() - startedAtMs;

            stepList =
                string.Join(
                    ", ",
                    (System.Collections.Generic.IEnumerable<string>)steps);

            startedAtMs = 0L;
            steps.Clear();
        }

        if (logger != null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                logger,
                "Recovery not completed: {Trigger} - {Why} after {Elapsed} ms (steps {Steps})",
                new object[]
                {
                    trigger,
                    why,
                    elapsed,
                    stepList.Length == 0
                        ? "none"
                        : stepList,
                });
        }
    }

    public static string BuildSummary(
        string trigger,
        string outcome,
        long elapsedMs,
        string path,
        System.Collections.Generic.IReadOnlyList<string> steps)
    {
        // Example result: "Recovery complete: network -> connected in 2300 ms (path: kept; steps
        // none)".
        string stepList =
            steps.Count == 0
                ? "none"
                : string.Join(
                    ", ",
                    (System.Collections.Generic.IEnumerable<string>)steps);

        return
            $"Recovery complete: {trigger} -> {outcome} in {elapsedMs} ms (path: {path}; steps {stepList})";
    }

    private void AppendStep(
        string step,
        long now)
    {
        // Each step carries its offset from the episode start, for example "ice restart +2300".
        steps.Add($"{step} +{now - startedAtMs}");
    }
}

/// <summary>
/// Times one connect attempt. A stamp of 0 stands for a phase not yet reached, and each phase is
/// stamped once, on its first mark.
/// </summary>
sealed class ConnectionTracker
{
    readonly System.Func<long> clock;

    long startedAt;

    long gatheredAt;

    long iceSelectedAt;

    long finishedAt;

    long answerAt;

    bool finished;

    string pair = "?";

    string kind = "unknown";

    public ConnectionTracker(System.Func<long> clock = null)
    {
        this.clock = clock ?? (() => System.Environment.TickCount64);
    }

    public void Start()
    {
        // Every stamp is reset, so one tracker serves successive attempts.
        startedAt = clock();

        gatheredAt = 0L;
        iceSelectedAt = 0L;
        finishedAt = 0L;
        answerAt = 0L;
        pair = "?";

        kind = "unknown";
        finished = false;
    }

    public bool IsStarted
    {
        get
        {
            return startedAt != 0L;
        }
    }

    public bool HasIceSelected
    {
        get
        {
            return iceSelectedAt != 0L;
        }
    }

    public bool IsFinished
    {
        get
        {
            return finished;
        }
    }

    public void MarkGatheringComplete()
    {
        if (startedAt != 0L && gatheredAt == 0L)
        {
            gatheredAt = clock();
        }
    }

    public void MarkAnswerReceived()
    {
        if (startedAt != 0L && answerAt == 0L)
        {
            answerAt = clock();
        }
    }

    public void MarkIceConnected()
    {
        if (startedAt != 0L && iceSelectedAt == 0L)
        {
            iceSelectedAt = clock();
        }
    }

    public void RecordPair(
        string localType,
        string remoteType,
        string pairKind)
    {
        // The resolved ICE pair, so a stall can say WHICH path it was stuck on rather
        // than only how long it waited. Type, not addresses.
        pair = localType + "->" + remoteType;
        kind = pairKind;
    }

    public string Finish()
    {
        // Returns null before Start or once finished, so the summary is produced at most once per
        // attempt.
        if (startedAt == 0L || finished)
        {
            return null;
        }

        finishedAt = clock();
        finished = true;

        return Summarize();
    }

    public string Summarize()
    {
        // Start 1000, gathered 1200, ICE at 1800 and finished 2100 give gather=200ms ice=800ms
        // dtls=300ms total=1100ms. Unset phases print "-", and iceAfterAnswer is negative when ICE
        // was selected before the answer.
        return
            $"connect phases: gather={SinceStart(gatheredAt)} ice={SinceStart(iceSelectedAt)} dtls={Between(iceSelectedAt, finishedAt)} total={SinceStart(finishedAt)} pair={pair} kind={kind} answer={SinceStart(answerAt)} iceAfterAnswer={Between(answerAt, iceSelectedAt)}";
    }

    /// <summary>ICE picked a pair but the transport never finished.</summary>
    public bool IsDtlsStuck() => HasIceSelected && !IsFinished;

    /// <summary>The path a later check found, in place of the pair recorded at connect.</summary>
    public void SetPath(string remote, string local, bool relayed) =>
        RecordPair(local, remote, relayed ? "relayed" : "direct");

    /// <summary>
    /// Sets finished without a finish stamp, so a later Finish returns null and dtls and total stay
    /// "-".
    /// </summary>
    public void MarkFinished()
    {
        // Already completed: neither log nor claim the stall branch.
        finished = true;
    }

    public string DescribeStall(
        string peerState,
        string iceState,
        long elapsedMs)
    {
        // dtlsWaiting runs to the current clock, since the handshake has not finished.
        bool iceSelected = iceSelectedAt != 0L;

        string hint = iceSelected
            ? "ICE selected a pair and the peer never reached 'connected', so the remaining time is the DTLS handshake - look at the sip.RTPSession and sip.DtlsSrtpTransport lines"
            : "ICE never selected a pair, so this is candidate gathering or connectivity checks and NOT the DTLS handshake - look at the sip.RtpIceChannel and sip.ChecklistEntry lines";

        return
            $"connect stalled after {elapsedMs}ms: peer={peerState} ice={iceState} gather={SinceStart(gatheredAt)} iceDone={SinceStart(iceSelectedAt)} dtlsWaiting={(iceSelected ? Between(iceSelectedAt, clock()) : "-")} pair={pair} — {hint}";
    }

    private string SinceStart(
        long at)
    {
        if (at != 0L && startedAt != 0L)
        {
            return $"{at - startedAt}ms";
        }

        return "-";
    }

    private static string Between(
        long from,
        long to)
    {
        if (from != 0L && to != 0L)
        {
            return $"{to - from}ms";
        }

        return "-";
    }
}

static class PeerKeepPolicy
{
    public const int FullWindow = 16000;

    public const int ReducedWindow = 9000;

    public static int ChooseWindow(int attempts)
    {
        // Attempts 0 and 1 get the full 16000 ms window; from 2 on, the reduced 9000 ms.
        if (attempts > 1)
        {
            return ReducedWindow;
        }

        return FullWindow;
    }

    public static int RemainingBudget(int elapsedMs, bool active)
    {
        if (!active)
        {
            return 0;
        }

        // With 10000 ms elapsed, 6000 remain; at 16000 or beyond, or when inactive, 0.
        int remaining = FullWindow - elapsedMs;

        if (remaining <= 0)
        {
            return 0;
        }

        return remaining;
    }

    public static bool ShouldKeep(bool ready, bool available, bool blocked)
    {
        // False only when available, not ready and not blocked.
        return ready || !available || blocked;
    }
}

static class WatchdogLimits
{
    public const int HardLimit = 25000;

    public const int SoftLimit = 21000;

    public static int DefaultBudgetMs
    {
        get
        {
            return 9000;
        }
    }

    public static int FallbackBudgetMs
    {
        get
        {
            return 4000;
        }
    }
}

readonly record struct ConnectAttemptResult(ProbeSource Outcome, int WaitedMs);
