namespace VeldeVia.Engine.Sessions;

/// <summary>What a host running in a user's session should do about ownership.</summary>
public enum HostOwnershipAction
{
    /// <summary>We hold it - host.</summary>
    Host,
    /// <summary>Nobody has it; a live console user - wait for the takeover.</summary>
    WaitForConsole,
    /// <summary>Still ours but not renewed within the window - self-heal.</summary>
    RetryTakeover,
}
