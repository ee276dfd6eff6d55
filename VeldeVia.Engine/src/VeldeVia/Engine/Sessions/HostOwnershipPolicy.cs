namespace VeldeVia.Engine.Sessions;

/// <summary>
/// Decides whether the host takes a session, waits for the console, or retries a takeover.
/// </summary>
public static class HostOwnershipPolicy
{
    public static HostOwnershipAction Decide(
        bool isConsoleSession,
        bool sessionHeldByAnother,
        bool isRejoin,
        bool isRemoteSession = false)
    {
        // A free session is hosted only when it is the console or a remote session; otherwise the
        // host waits for the console.
        if (!sessionHeldByAnother)
            return isConsoleSession || isRemoteSession ? HostOwnershipAction.Host : HostOwnershipAction.WaitForConsole;
        // A held session is retried when rejoining or on the console; a held non-console session
        // waits instead.
        if (isRejoin)
            return HostOwnershipAction.RetryTakeover;
        if (!isConsoleSession)
            return HostOwnershipAction.WaitForConsole;
        return HostOwnershipAction.RetryTakeover;
    }
}
