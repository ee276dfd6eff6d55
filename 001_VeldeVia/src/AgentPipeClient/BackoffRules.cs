namespace AgentPipeClient;

/// <summary>How a retry delay grows while a backoff is in force.</summary>
internal static class BackoffRules
{
    /// <summary>
    /// While active, the delay is the last one doubled, never below the base delay; otherwise the
    /// base delay.
    /// </summary>
    public static long ExtendDelay(bool active, long delayMs, long lastMs)
        => active ? Math.Max(delayMs, lastMs * 2) : delayMs;
}
