using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Applies the PreferredNetworkAdapter setting to gathered ICE candidates. Only host candidates
/// are judged: server-reflexive, peer-reflexive and relay paths are always offered, so the
/// setting never blocks a connection. A host candidate is dropped when its address belongs to an
/// adapter that is up but not preferred; addresses on no known adapter (loopback, mDNS names)
/// pass. "auto" (or nothing) prefers a wired adapter with a gateway, else a wireless one, and
/// leaves virtual adapters out; "ethernet" and "wifi" keep that kind; any other value names one
/// adapter. When nothing matches the preference, every host candidate passes.
/// </summary>
internal sealed class CandidateFilter
{
    private readonly ILogger logger;
    private readonly HashSet<string> allowed = new(StringComparer.Ordinal);
    private readonly HashSet<string> known = new(StringComparer.Ordinal);
    private int droppedCount;

    public CandidateFilter(ILogger logger, string? preferredAdapter)
        : this(logger, preferredAdapter, NetworkAdapters2.GetAdapters())
    {
    }

    internal CandidateFilter(ILogger logger, string? preferredAdapter, IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        this.logger = logger;
        var chosen = Choose(preferredAdapter?.Trim() ?? string.Empty, adapters);
        foreach (var adapter in adapters)
            known.UnionWith(adapter.Addresses);
        foreach (var adapter in chosen)
            allowed.UnionWith(adapter.Addresses);
        if (allowed.Count > 0)
            logger.LogInformation("ICE host candidates limited to {Adapters} ({Preference})",
                string.Join(", ", chosen.Select(a => a.Name)), string.IsNullOrEmpty(preferredAdapter) ? "auto" : preferredAdapter);
    }

    public bool Allows(string? candidate)
    {
        if (allowed.Count == 0 || string.IsNullOrEmpty(candidate))
            return true;
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 7 || parts[6] != "typ" || parts[7] != "host")
            return true;
        var address = parts[4];
        if (!known.Contains(address) || allowed.Contains(address))
            return true;
        if (Interlocked.Increment(ref droppedCount) == 1)
            logger.LogInformation("ICE host candidate {Address} dropped: its adapter is not the preferred one", address);
        return false;
    }

    private static List<NetworkAdapterInfo> Choose(string preference, IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        var real = adapters.Where(a => !a.IsVirtual && a.Addresses.Count > 0).ToList();
        if (preference.Length == 0 || preference.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var wired = real.Where(a => a.Type == NetworkInterfaceType.Ethernet && a.HasGateway).ToList();
            if (wired.Count > 0)
                return wired;
            var wireless = real.Where(a => a.Type == NetworkInterfaceType.Wireless80211 && a.HasGateway).ToList();
            return wireless.Count > 0 ? wireless : real;
        }
        if (preference.Equals("ethernet", StringComparison.OrdinalIgnoreCase))
            return real.Where(a => a.Type == NetworkInterfaceType.Ethernet).ToList();
        if (preference.Equals("wifi", StringComparison.OrdinalIgnoreCase))
            return real.Where(a => a.Type == NetworkInterfaceType.Wireless80211).ToList();
        return adapters.Where(a => a.Name.Equals(preference, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
