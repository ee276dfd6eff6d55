using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

// The bodies the client sends to and reads from the server's /api endpoints.

/// <summary>A signed-in account as /api/auth/login returns it and auth.token stores it.</summary>
public sealed class UserSessionDto
{
    public string Token { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public DateTime Expiration { get; set; }
}

/// <summary>POST /api/sessions/create: a session code for this host.</summary>
public sealed class CreateSessionRequestDto
{
    public string HostSessionId { get; set; } = string.Empty;
}

/// <summary>POST /api/sessions/resolve: the session a code stands for.</summary>
public sealed class ResolveCodeRequestDto
{
    public string Code { get; set; } = string.Empty;
}

/// <summary>POST /api/sessions/stop: the code stops resolving.</summary>
public sealed class StopSessionRequestDto
{
    public string SessionCode { get; set; } = string.Empty;
}

/// <summary>POST /api/host-status: which of these hosts are online.</summary>
public sealed class HostStatusRequestDto
{
    public List<string> HostIds { get; set; } = [];
}

/// <summary>One host in the /api/host-status answer; Online is null when the server does not know.</summary>
public sealed class HostStatusDto
{
    public string HostId { get; set; } = string.Empty;
    public bool? Online { get; set; }
}

/// <summary>POST /api/hosts/register: this machine as a host other machines can find.</summary>
public sealed class RegisterHostRequestDto
{
    public string HostId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
}

/// <summary>POST /api/diagnostics/bug-report.</summary>
public sealed class BugReportDto
{
    public string SessionId { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public string[] RecentLogs { get; set; } = [];
    public BugSeverity Severity { get; set; }
    public int Rating { get; set; }
    public DateTime Timestamp { get; set; }
}
