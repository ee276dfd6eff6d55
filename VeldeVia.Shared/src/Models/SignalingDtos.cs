namespace VeldeVia.Shared.Models;

/// <summary>One ICE candidate as signalling carries it between a host and a viewer.</summary>
public class IceCandidateDto
{
    public string Candidate { get; set; } = string.Empty;
    public string? SdpMid { get; set; }
    public int SdpMLineIndex { get; set; }
}

/// <summary>
/// A viewer asks to join a host that wants to be consulted first. The host answers once, by
/// <see cref="ViewerId"/>, within <see cref="ExpiresInSeconds"/>.
/// </summary>
public class ConnectionApprovalRequestDto
{
    public string ViewerId { get; set; } = string.Empty;
    /// <summary>The viewer's network address.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>What the viewer calls itself; nothing verifies it.</summary>
    public string? DisplayName { get; set; }
    public int ExpiresInSeconds { get; set; }
}

/// <summary>A wrong password was offered for this host's session.</summary>
public class JoinAttemptAlertDto
{
    public string Source { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>Wrong passwords from this source so far.</summary>
    public int Failures { get; set; }
    public int MaxAttempts { get; set; }
    /// <summary>Above zero when the source is now locked out for that many minutes.</summary>
    public int LockoutMinutes { get; set; }
}

/// <summary>
/// Wrong passwords came from several sources in a short time, so the host's session refuses new
/// connections for <see cref="BlockMinutes"/>.
/// </summary>
public class JoinGuardAlertDto
{
    public int BlockMinutes { get; set; }
    public int Failures { get; set; }
    /// <summary>How many different sources the wrong passwords came from.</summary>
    public int Sources { get; set; }
}
