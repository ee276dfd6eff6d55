namespace VeldeVia.Engine.Services;

/// <summary>
/// Limits how often recovery is attempted against one refused token.
///
/// <para>The guard is per token and time-bounded rather than a cap on attempts:
/// a re-issue that supersedes the rejected token naturally permits the next
/// distinct refusal, while a run of refusals against the same token is cut
/// after a single try. The cooldown allows at most one re-issue per token per
/// window.</para>
/// </summary>
public sealed class AuthTokenRefreshPolicy
{
    /// <summary>Ceiling for one pass through recovery against a single token.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One lock covers both fields so a reader never pairs one token with another token's
    /// timestamp.
    /// </summary>
    private readonly object _sync = new();

    private string _exhaustedToken = string.Empty;
    private DateTime _exhaustedUtc = DateTime.MinValue;

    /// <summary>False while recovery against <paramref name="rejectedToken"/>
    /// should be suppressed.
    ///
    /// <para>Suppression is scoped to one token rather than to the time alone:
    /// a refusal of any other token is always allowed through.</para></summary>
    public bool MayRefresh(string rejectedToken, DateTime nowUtc)
    {
        lock (_sync)
        {
            // Only the most recent re-issued token is remembered, so recording a new one
            // immediately lifts suppression for the previous one.
            if (string.IsNullOrEmpty(_exhaustedToken) || _exhaustedToken != rejectedToken)
            {
                return true;
            }

            // Worked example: a token recorded at 12:00:00 is refused again at 12:00:20; 20 s is
            // below the 30 s cooldown, so recovery is suppressed until 12:00:30.
            return nowUtc - _exhaustedUtc >= Cooldown;
        }
    }

    /// <summary>Records a re-issue for this token, starting the window in which
    /// further recovery against it is suppressed.</summary>
    public void RecordIssued(string token, DateTime nowUtc)
    {
        lock (_sync)
        {
            // Overwriting rather than accumulating keeps the state to a single entry regardless of
            // how many tokens are issued.
            _exhaustedToken = token;
            _exhaustedUtc = nowUtc;
        }
    }
}
