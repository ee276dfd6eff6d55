using System.Diagnostics;
using System.Reflection;
using SIPSorcery.Net;

namespace IceCandidates;

/// <summary>
/// Reads which candidate pair a peer uses. The WebRTC stack names it nowhere in its public
/// surface, so it is looked up by reflection: a "NominatedEntry" object with "LocalCandidate" and
/// "RemoteCandidate" reached from the peer. Where the stack holds no such thing the pair is
/// <see cref="PathInfo.None"/>.
/// </summary>
internal static class PathProber
{
    /// <summary>How often the pair was read and how long the last read took.</summary>
    internal sealed class ReadCounters
    {
        private long count;
        private double lastMs;

        public long ReadCount() => Interlocked.Read(ref count);
        public double LastReadMs() => Volatile.Read(ref lastMs);

        internal void Add(double ms)
        {
            Interlocked.Increment(ref count);
            Volatile.Write(ref lastMs, ms);
        }
    }

    public static readonly ReadCounters Counters = new();

    public static PathInfo Probe(RTCPeerConnection? peer)
    {
        long started = Stopwatch.GetTimestamp();
        try
        {
            var entry = Member(Member(peer, "GetRtpChannel"), "NominatedEntry");
            if (entry == null)
                return PathInfo.None;
            var (local, localType) = Candidate(Member(entry, "LocalCandidate"));
            var (remote, remoteType) = Candidate(Member(entry, "RemoteCandidate"));
            return new PathInfo(PathInfo.KindOf(localType, remoteType), local, remote, localType, remoteType);
        }
        finally
        {
            Counters.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    public static PathInfo Describe(RTCPeerConnection peer) => Probe(peer);

    /// <summary>The pair in one line for the logs, or null when none can be read.</summary>
    public static string? DescribePairs(RTCPeerConnection? peer)
    {
        var path = Probe(peer);
        return path.Kind() == StreamOutcome.Value0 ? null : "candidate pair in use: " + path.Describe();
    }

    private static (string Address, string Type) Candidate(object? candidate)
    {
        if (candidate == null)
            return ("", "");
        string Text(string name) => Member(candidate, name)?.ToString() ?? "";
        return ($"{Text("protocol")}/{Text("address")}:{Text("port")}", Text("type"));
    }

    private static object? Member(object? target, string name)
    {
        if (target == null)
            return null;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var type = target.GetType();
        try
        {
            if (type.GetMethod(name, flags, Type.EmptyTypes) is { } method)
                return method.Invoke(target, null);
            if (type.GetProperty(name, flags) is { } property)
                return property.GetValue(target);
            return type.GetField(name, flags)?.GetValue(target);
        }
        catch (TargetInvocationException)
        {
            return null;
        }
    }
}
