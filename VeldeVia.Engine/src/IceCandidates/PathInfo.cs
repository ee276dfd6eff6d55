using Microsoft.Extensions.Logging;

namespace IceCandidates;

/// <summary>
/// The ICE candidate pair a peer sends media over. Its kind follows the remote end:
/// Value0 no pair read, Value1 host (same network), Value2 peer-reflexive, Value3 server-reflexive
/// (direct over the internet), Value4 relayed by a TURN server (either end a relay). Addresses
/// read "protocol/address:port".
/// </summary>
internal sealed record PathInfo
{
    public static readonly PathInfo None = new(StreamOutcome.Value0, "", "", "", "");

    private readonly StreamOutcome kind;
    private readonly string local;
    private readonly string remote;
    private readonly string localType;
    private readonly string remoteType;

    public PathInfo(StreamOutcome kind, string local, string remote, string localType, string remoteType)
    {
        this.kind = kind;
        this.local = local;
        this.remote = remote;
        this.localType = localType;
        this.remoteType = remoteType;
    }

    /// <summary>The kind for a pair of candidate types ("host", "srflx", "prflx", "relay").</summary>
    public static StreamOutcome KindOf(string localType, string remoteType) =>
        localType == "relay" || remoteType == "relay" ? StreamOutcome.Value4
        : remoteType switch
        {
            "host" => StreamOutcome.Value1,
            "prflx" => StreamOutcome.Value2,
            "srflx" => StreamOutcome.Value3,
            _ => StreamOutcome.Value0,
        };

    public StreamOutcome Kind() => kind;
    public string Local() => local;
    public string Remote() => remote;
    public string LocalKind() => localType;
    public string RemoteKind() => remoteType;
    public bool Relayed() => kind == StreamOutcome.Value4;

    public string Describe() => kind == StreamOutcome.Value0
        ? "path: not known"
        : $"path: {localType} {local} -> {remoteType} {remote}{(Relayed() ? " (relayed)" : "")}";

    public string Describe(StreamPhase reason) => $"{Describe()} ({reason})";

    public void Log(ILogger logger, StreamPhase reason) => logger.LogInformation("Media {Path} ({Reason})", Describe(), reason);
}
