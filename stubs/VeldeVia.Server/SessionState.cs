// Stands in for the VeldeVia server: the state behind the signaling hub and the web API (hosted
// sessions, their viewers, approval, the join guard, session codes, registered hosts) and the
// tokens it issues. Everything is kept in memory for the life of the process.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace VeldeVia.Server;

/// <summary>One hub callback for one connection, sent once the state lock is released.</summary>
internal sealed record Outgoing(string ConnectionId, string Method, params object?[] Args);

internal sealed record JoinRequest(string SessionId, bool IsHost, string? Password, string? Key, string? HostKey,
    string? DisplayName, bool ShareStatus, string? AppVersion, bool RequireApproval);

internal sealed record JoinAttemptAlert(string? DisplayName, int Failures, int LockoutMinutes, int MaxAttempts, string Source);
internal sealed record JoinGuardAlert(int BlockMinutes, int Failures, int Sources);
internal sealed record ConnectionApprovalRequest(string ViewerId, string? DisplayName, string Source, int ExpiresInSeconds);
internal sealed record ViewerResumeResult(bool Accepted, string? ResumeToken, string Outcome);

/// <summary>
/// The reasons a join is refused with. A kind the client acts on starts with its code and ": "
/// (JoinRejectionReasons); the others are words only.
/// </summary>
internal static class Reasons
{
    public const string HostNotSharing = "HostNotSharing: The host is not sharing right now (it may be offline or still starting up).";
    public const string WrongPassword = "WrongPassword: Incorrect password.";
    public const string AlreadyHosted = "This App ID is already being hosted by another connection.";
    public const string Declined = "The host declined the connection request.";
    public const string Unanswered = "The host did not answer the connection request in time.";
    public const string EndedByHost = "this viewer was disconnected.";
    public static string TooManyAttempts(int minutes) => $"TooManyAttempts: Too many failed attempts from your address: try again in {minutes} minute(s).";
    public static string HostGuarded(int minutes, int failures, int sources) =>
        $"HostGuarded: The host is refusing new connections for {minutes} minute(s) after {failures} wrong passwords from {sources} address(es).";
    public static string Blocked(int minutes) => $"The host has blocked connections from your address for {minutes} minute(s).";
    public static string UpdateRequired(string version, string minimum) =>
        $"UpdateRequired: version {version} is below the server's minimum supported version {minimum}.";
}

internal sealed class SessionState(IHubContext<SignalingHub> hub, IConfiguration config)
{
    private const int ApprovalSeconds = 60;
    private const int ResumeSeconds = 30;
    private const int BlockSourceMinutes = 60;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(30);

    private sealed class Peer(string connectionId, string source)
    {
        public string ConnectionId { get; } = connectionId;
        public string Source { get; } = source;
        public bool WantsResume;
        public Hosted? Session;
        public bool IsHost;
        public string? DisplayName;
        public string? ResumeToken;
    }

    private sealed class SourceRecord
    {
        public int Failures;
        public DateTime LockedUntil;
        public DateTime BlockedUntil;
        public bool Trusted;
    }

    private sealed class Hosted(string id)
    {
        public string Id { get; } = id;
        public string? Host;
        public string? HostKey;
        public string? Password;
        public string? Unattended;
        public bool RequireApproval;
        public bool ShareStatus;
        public bool ResumeEnabled;
        public readonly HashSet<string> Viewers = new();
        public readonly Dictionary<string, long> Pending = new();
        public readonly Dictionary<string, string> Lost = new();
        public readonly Dictionary<string, SourceRecord> Sources = new();
        public int Failures;
        public DateTime GuardUntil;
    }

    private sealed record SessionCode(string HostId, string Owner, DateTimeOffset ExpiresAt);

    private readonly object gate = new();
    private readonly Dictionary<string, Peer> peers = new();
    private readonly Dictionary<string, Hosted> sessions = new();
    private readonly HashSet<string> registered = new();
    private readonly Dictionary<string, SessionCode> codes = new();
    private long ticket;

    private int Setting(string key, int fallback) => config.GetValue("JoinGuard:" + key, fallback);

    public void Connect(string connectionId, string source)
    {
        lock (gate) peers[connectionId] = new Peer(connectionId, source);
    }

    public Task DisconnectAsync(string connectionId)
    {
        var outbox = new List<Outgoing>();
        lock (gate)
        {
            if (peers.Remove(connectionId, out var peer))
                Leave(peer, outbox, true);
        }
        return Deliver(outbox);
    }

    public Task JoinAsync(string connectionId, JoinRequest join)
    {
        var outbox = new List<Outgoing>();
        lock (gate)
        {
            var peer = peers[connectionId];
            var minimum = config["Update:MinRequiredVersion"];
            if (join.AppVersion != null && Version.TryParse(join.AppVersion, out var version)
                && Version.TryParse(minimum, out var min) && version < min)
            {
                outbox.Add(new(connectionId, "JoinRejected", Reasons.UpdateRequired(join.AppVersion, minimum!)));
            }
            else if (join.IsHost)
                JoinAsHost(peer, join, outbox);
            else
                JoinAsViewer(peer, join, outbox);
        }
        return Deliver(outbox);
    }

    private void JoinAsHost(Peer peer, JoinRequest join, List<Outgoing> outbox)
    {
        if (!sessions.TryGetValue(join.SessionId, out var session))
            sessions[join.SessionId] = session = new Hosted(join.SessionId);
        if (session.Host != null && session.Host != peer.ConnectionId)
        {
            // Another live connection hosts this id: only the same host key may take it over.
            if (join.HostKey == null || join.HostKey != session.HostKey)
            {
                outbox.Add(new(peer.ConnectionId, "JoinRejected", Reasons.AlreadyHosted));
                return;
            }
            if (peers.TryGetValue(session.Host, out var previous))
                previous.Session = null;
        }
        if (peer.Session != session)
            Leave(peer, outbox, false);
        peer.Session = session;
        peer.IsHost = true;
        session.Host = peer.ConnectionId;
        session.HostKey = join.HostKey;
        session.Password = join.Password;
        session.Unattended = join.Key;
        session.RequireApproval = join.RequireApproval;
        session.ShareStatus = join.ShareStatus;
        session.ResumeEnabled = peer.WantsResume;
    }

    private void JoinAsViewer(Peer peer, JoinRequest join, List<Outgoing> outbox)
    {
        Leave(peer, outbox, false);
        peer.DisplayName = join.DisplayName;
        if (!sessions.TryGetValue(join.SessionId, out var session) || session.Host == null)
        {
            outbox.Add(new(peer.ConnectionId, "JoinRejected", Reasons.HostNotSharing));
            return;
        }

        var now = DateTime.UtcNow;
        if (!session.Sources.TryGetValue(peer.Source, out var source))
            session.Sources[peer.Source] = source = new SourceRecord();
        string? refusal = null;
        if (source.BlockedUntil > now)
            refusal = Reasons.Blocked(MinutesLeft(source.BlockedUntil, now));
        else if (source.LockedUntil > now)
            refusal = Reasons.TooManyAttempts(MinutesLeft(source.LockedUntil, now));
        else if (session.GuardUntil > now && !source.Trusted)
            refusal = Reasons.HostGuarded(MinutesLeft(session.GuardUntil, now), session.Failures,
                session.Sources.Count(s => s.Value.Failures > 0));
        if (refusal != null)
        {
            outbox.Add(new(peer.ConnectionId, "JoinRejected", refusal));
            return;
        }

        bool unattended = !string.IsNullOrEmpty(session.Unattended) && join.Password == session.Unattended;
        if (!unattended && (string.IsNullOrEmpty(session.Password) || join.Password != session.Password))
        {
            RecordFailure(session, source, peer, now, outbox);
            return;
        }

        source.Failures = 0;
        source.Trusted = true;
        peer.Session = session;
        peer.IsHost = false;
        if (session.RequireApproval && !unattended)
        {
            // Held until the host answers or the request runs out.
            long mine = ++ticket;
            session.Pending[peer.ConnectionId] = mine;
            outbox.Add(new(session.Host, "ConnectionApprovalRequested",
                new ConnectionApprovalRequest(peer.ConnectionId, join.DisplayName, peer.Source, ApprovalSeconds)));
            outbox.Add(new(peer.ConnectionId, "JoinPendingApproval", ApprovalSeconds));
            _ = ExpireApprovalAsync(session, peer.ConnectionId, mine);
            return;
        }
        Admit(session, peer, outbox);
    }

    private void RecordFailure(Hosted session, SourceRecord source, Peer peer, DateTime now, List<Outgoing> outbox)
    {
        int maxAttempts = Setting("MaxAttempts", 5);
        int lockout = 0;
        source.Failures++;
        session.Failures++;
        if (source.Failures >= maxAttempts)
        {
            lockout = Setting("LockoutMinutes", 5);
            source.LockedUntil = now.AddMinutes(lockout);
        }
        outbox.Add(new(session.Host!, "JoinAttemptFailed",
            new JoinAttemptAlert(peer.DisplayName, source.Failures, lockout, maxAttempts, peer.Source)));
        if (session.GuardUntil <= now && session.Failures >= Setting("TripFailures", 10))
        {
            int block = Setting("BlockMinutes", 15);
            session.GuardUntil = now.AddMinutes(block);
            outbox.Add(new(session.Host!, "JoinGuardTripped",
                new JoinGuardAlert(block, session.Failures, session.Sources.Count(s => s.Value.Failures > 0))));
        }
        outbox.Add(new(peer.ConnectionId, "JoinRejected",
            lockout > 0 ? Reasons.TooManyAttempts(lockout) : Reasons.WrongPassword));
    }

    private static int MinutesLeft(DateTime until, DateTime now) => (int)Math.Ceiling((until - now).TotalMinutes);

    private void Admit(Hosted session, Peer peer, List<Outgoing> outbox)
    {
        session.Viewers.Add(peer.ConnectionId);
        peer.ResumeToken = NewSecret();
        outbox.Add(new(session.Host!, "ViewerJoined", peer.ConnectionId));
        outbox.Add(new(session.Host!, "ViewerJoinedInfo", peer.ConnectionId, peer.DisplayName ?? ""));
        outbox.Add(new(session.Host!, "SessionReady"));
        outbox.Add(new(peer.ConnectionId, "SessionReady"));
    }

    /// <summary>Takes a connection out of its session, telling the other side.</summary>
    private void Leave(Peer peer, List<Outgoing> outbox, bool connectionLost)
    {
        var session = peer.Session;
        peer.Session = null;
        if (session == null)
            return;
        if (peer.IsHost)
        {
            if (session.Host != peer.ConnectionId)
                return;
            session.Host = null;
            foreach (var viewer in session.Viewers.Concat(session.Pending.Keys))
            {
                outbox.Add(new(viewer, "PeerDisconnected", peer.ConnectionId));
                if (peers.TryGetValue(viewer, out var v))
                    v.Session = null;
            }
            session.Viewers.Clear();
            session.Pending.Clear();
            session.Lost.Clear();
            return;
        }
        session.Pending.Remove(peer.ConnectionId);
        if (!session.Viewers.Remove(peer.ConnectionId) || session.Host == null)
            return;
        if (connectionLost && session.ResumeEnabled && peer.ResumeToken != null)
        {
            // The host keeps the viewer's peer while the slot waits for a resume.
            session.Lost[peer.ResumeToken] = peer.ConnectionId;
            outbox.Add(new(session.Host, "ViewerSignalingLost", peer.ConnectionId));
            _ = ExpireLostAsync(session, peer.ResumeToken);
        }
        else
            outbox.Add(new(session.Host, "PeerDisconnected", peer.ConnectionId));
    }

    private async Task ExpireApprovalAsync(Hosted session, string viewer, long mine)
    {
        await Task.Delay(TimeSpan.FromSeconds(ApprovalSeconds));
        var outbox = new List<Outgoing>();
        lock (gate)
        {
            if (session.Pending.TryGetValue(viewer, out var current) && current == mine)
            {
                session.Pending.Remove(viewer);
                if (peers.TryGetValue(viewer, out var peer))
                    peer.Session = null;
                outbox.Add(new(viewer, "JoinRejected", Reasons.Unanswered));
            }
        }
        await Deliver(outbox);
    }

    private async Task ExpireLostAsync(Hosted session, string token)
    {
        await Task.Delay(TimeSpan.FromSeconds(ResumeSeconds));
        var outbox = new List<Outgoing>();
        lock (gate)
        {
            if (session.Lost.Remove(token, out var viewer) && session.Host != null)
                outbox.Add(new(session.Host, "PeerDisconnected", viewer));
        }
        await Deliver(outbox);
    }

    /// <summary>The session the connection hosts, or null.</summary>
    private Hosted? HostedBy(string connectionId, string? sessionId = null)
    {
        var session = peers.TryGetValue(connectionId, out var peer) && peer.IsHost ? peer.Session : null;
        return session != null && session.Host == connectionId && (sessionId == null || session.Id == sessionId) ? session : null;
    }

    public Task<bool> RespondAsync(string connectionId, string viewerId, bool approved) => Run(outbox =>
    {
        var session = HostedBy(connectionId);
        if (session == null || !session.Pending.Remove(viewerId) || !peers.TryGetValue(viewerId, out var viewer))
            return false;
        if (approved)
            Admit(session, viewer, outbox);
        else
        {
            viewer.Session = null;
            outbox.Add(new(viewerId, "JoinRejected", Reasons.Declined));
        }
        return true;
    });

    public Task DisconnectViewerAsync(string connectionId, string viewerId) => Run(outbox =>
    {
        var session = HostedBy(connectionId);
        if (session == null || !peers.TryGetValue(viewerId, out var viewer) || viewer.Session != session)
            return false;
        session.Viewers.Remove(viewerId);
        session.Pending.Remove(viewerId);
        viewer.Session = null;
        outbox.Add(new(viewerId, "SessionEnded", Reasons.EndedByHost));
        outbox.Add(new(connectionId, "PeerDisconnected", viewerId));
        return true;
    });

    public Task<int> BlockJoinSourceAsync(string connectionId, string sessionId, string source) => Run(_ =>
    {
        var session = HostedBy(connectionId, sessionId);
        if (session == null || string.IsNullOrWhiteSpace(source))
            return 0;
        if (!session.Sources.TryGetValue(source, out var record))
            session.Sources[source] = record = new SourceRecord();
        record.BlockedUntil = DateTime.UtcNow.AddMinutes(BlockSourceMinutes);
        record.Trusted = false;
        return BlockSourceMinutes;
    });

    public Task<bool> LiftJoinGuardAsync(string connectionId, string sessionId) => Run(_ =>
    {
        var session = HostedBy(connectionId, sessionId);
        if (session == null)
            return false;
        var now = DateTime.UtcNow;
        bool lifted = session.GuardUntil > now || session.Sources.Values.Any(s => s.LockedUntil > now);
        session.GuardUntil = default;
        session.Failures = 0;
        foreach (var record in session.Sources.Values)
        {
            record.Failures = 0;
            record.LockedUntil = default;
        }
        return lifted;
    });

    public Task UpdatePasswordAsync(string connectionId, string? password, bool unattended) => Run(_ =>
    {
        var session = HostedBy(connectionId);
        if (session != null && unattended)
            session.Unattended = password;
        else if (session != null)
            session.Password = password;
        return session != null;
    });

    public Task UpdateRequireApprovalAsync(string connectionId, bool require) => Run(_ =>
    {
        var session = HostedBy(connectionId);
        if (session != null)
            session.RequireApproval = require;
        return session != null;
    });

    public Task<bool> NotifyHostNetworkChangedAsync(string connectionId, string sessionId) => Run(outbox =>
    {
        var session = HostedBy(connectionId, sessionId);
        if (session == null)
            return false;
        foreach (var viewer in session.Viewers)
            outbox.Add(new(viewer, "HostNetworkChanged", sessionId));
        return true;
    });

    public Task<bool> EnableViewerResumeAsync(string connectionId) => Run(_ =>
    {
        var peer = peers[connectionId];
        peer.WantsResume = true;
        if (HostedBy(connectionId) is { } session)
            session.ResumeEnabled = true;
        return true;
    });

    public Task<string?> GetViewerResumeTokenAsync(string connectionId) => Run(_ =>
    {
        var peer = peers[connectionId];
        var session = peer.Session;
        return session != null && !peer.IsHost && session.ResumeEnabled && session.Viewers.Contains(connectionId)
            ? peer.ResumeToken : null;
    });

    public Task<ViewerResumeResult> ResumeViewerAsync(string connectionId, string sessionId, string? displayName,
        string? previousToken, bool peerKept) => Run(outbox =>
    {
        if (!sessions.TryGetValue(sessionId, out var session) || session.Host == null)
            return new ViewerResumeResult(false, null, "HostGone");
        // The slot is either waiting for its resume, or its old connection is not yet seen gone.
        string? old = null;
        if (previousToken != null && !session.Lost.Remove(previousToken, out old))
        {
            old = session.Viewers.FirstOrDefault(v => peers[v].ResumeToken == previousToken);
            if (old != null)
            {
                session.Viewers.Remove(old);
                peers[old].Session = null;
            }
        }
        if (old == null)
            return new ViewerResumeResult(false, null, "UnknownToken");
        if (!peerKept)
        {
            outbox.Add(new(session.Host, "PeerDisconnected", old));
            return new ViewerResumeResult(false, null, "Released");
        }
        var peer = peers[connectionId];
        Leave(peer, outbox, false);
        peer.Session = session;
        peer.IsHost = false;
        peer.DisplayName = displayName;
        peer.ResumeToken = NewSecret();
        session.Viewers.Add(connectionId);
        outbox.Add(new(session.Host, "ViewerResumed", old, connectionId));
        return new ViewerResumeResult(true, peer.ResumeToken, "Resumed");
    });

    /// <summary>
    /// Where a signal goes: from a viewer to its host (with the viewer's id), from the host to
    /// the named viewer, or to all its viewers when none is named.
    /// </summary>
    public Task RelayAsync(string connectionId, string method, object payload, string? target) => Run(outbox =>
    {
        if (!peers.TryGetValue(connectionId, out var peer) || peer.Session is not { Host: not null } session)
            return false;
        if (!peer.IsHost)
        {
            if (session.Viewers.Contains(connectionId))
                outbox.Add(new(session.Host, method, payload, connectionId));
        }
        else if (session.Host == connectionId)
        {
            foreach (var viewer in session.Viewers)
                if (target == null || target == viewer)
                    outbox.Add(new(viewer, method, payload));
        }
        return true;
    });

    public string CreateCode(string hostId, string owner, out DateTimeOffset expiresAt)
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var stale in codes.Where(c => c.Value.ExpiresAt <= now).Select(c => c.Key).ToList())
                codes.Remove(stale);
            string code;
            do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            while (codes.ContainsKey(code));
            expiresAt = now + CodeLifetime;
            codes[code] = new SessionCode(hostId, owner, expiresAt);
            return code;
        }
    }

    public string? ResolveCode(string code)
    {
        lock (gate)
            return codes.TryGetValue(code, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow ? entry.HostId : null;
    }

    /// <summary>Null when the code is unknown, false when it belongs to someone else.</summary>
    public bool? StopCode(string code, string owner)
    {
        lock (gate)
        {
            if (!codes.TryGetValue(code, out var entry))
                return null;
            return entry.Owner == owner && codes.Remove(code);
        }
    }

    public void Register(string hostId)
    {
        lock (gate) registered.Add(hostId);
    }

    /// <summary>True when it hosts now, false when known and not hosting, null when it hides it; absent when unknown.</summary>
    public IEnumerable<(string HostId, bool? Online)> Statuses(IEnumerable<string> hostIds)
    {
        lock (gate)
        {
            var answer = new List<(string, bool?)>();
            foreach (var id in hostIds.Distinct())
            {
                if (sessions.TryGetValue(id, out var session) && session.Host != null)
                    answer.Add((id, session.ShareStatus ? true : null));
                else if (session != null || registered.Contains(id))
                    answer.Add((id, false));
            }
            return answer;
        }
    }

    private async Task<T> Run<T>(Func<List<Outgoing>, T> change)
    {
        var outbox = new List<Outgoing>();
        T result;
        lock (gate) result = change(outbox);
        await Deliver(outbox);
        return result;
    }

    private async Task Deliver(List<Outgoing> outbox)
    {
        // One at a time, so each connection gets its callbacks in the order they were decided.
        foreach (var message in outbox)
            await hub.Clients.Client(message.ConnectionId).SendCoreAsync(message.Method, message.Args);
    }

    internal static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

/// <summary>Who a token was issued to: an account's email, or null for a demo token.</summary>
internal sealed record TokenHolder(string Subject, string? Email);

/// <summary>Signed JWTs (HS256) with an expiry, under a key made for this process.</summary>
internal sealed class Tokens
{
    public const string HolderKey = "token-holder";
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public (string Token, DateTime Expiration) Issue(string? email, TimeSpan lifetime)
    {
        var expiration = DateTime.UtcNow.Add(lifetime);
        var header = Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
        var payload = Encode(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["sub"] = email ?? "demo-" + SessionState.NewSecret(),
            ["email"] = email,
            ["exp"] = new DateTimeOffset(expiration).ToUnixTimeSeconds(),
        }));
        var body = header + "." + payload;
        return (body + "." + Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body))), expiration);
    }

    public TokenHolder? Read(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;
        var signature = Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        using var claims = JsonDocument.Parse(Convert.FromBase64String(Pad(parts[1])));
        var root = claims.RootElement;
        if (DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()) <= DateTimeOffset.UtcNow)
            return null;
        var email = root.GetProperty("email");
        return new TokenHolder(root.GetProperty("sub").GetString()!, email.ValueKind == JsonValueKind.String ? email.GetString() : null);
    }

    /// <summary>The bearer token a request carries, in its header or (for the hub) as access_token.</summary>
    public static string? Sent(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header[7..].Trim();
        var query = request.Query["access_token"].ToString();
        return query.Length > 0 ? query : null;
    }

    private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Pad(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        return text + new string('=', (4 - text.Length % 4) % 4);
    }
}
