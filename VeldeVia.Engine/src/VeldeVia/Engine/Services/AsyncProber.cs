using Activity;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Viewer side: watches a peer's first connect. After the attempt's window
/// (PeerKeepPolicy.ChooseWindow) a peer that is not connected is given up (ProbeSource.Value1),
/// unless its DTLS handshake is what stalls: then it gets WatchdogLimits.DefaultBudgetMs more
/// to clear DTLS's retransmit first. Value0: the peer connected or is no longer current.
/// </summary>
internal static class AsyncProber
{
    public static async Task<ConnectAttemptResult> ProbeAsync(int attempt, Func<bool> keepPeer, Func<bool> dtlsStuck,
        Action<int, int> reportGrace, Func<int, Task> delay)
    {
        int waited = PeerKeepPolicy.ChooseWindow(attempt);
        await delay(waited).ConfigureAwait(false);
        if (keepPeer())
            return default;
        if (dtlsStuck())
        {
            int grace = WatchdogLimits.DefaultBudgetMs;
            reportGrace(waited, grace);
            await delay(grace).ConfigureAwait(false);
            waited += grace;
            if (keepPeer())
                return default;
        }
        return new ConnectAttemptResult(ProbeSource.Value1, waited);
    }
}
