namespace VeldeVia.Client.Services;

public enum UpdateEnforcementState
{
    /// <summary>This build meets the server's minimum version, or the server names none.</summary>
    Allowed,
    /// <summary>Below the minimum, and the newest version offered meets it: installing it clears the block.</summary>
    BlockedUpdateAvailable,
    /// <summary>Below the minimum, and nothing the server offers meets it.</summary>
    BlockedNoRemedy,
}

/// <summary>
/// Whether the server's minimum version blocks sharing and connecting from this build, and whether
/// the version it offers would clear that.
/// </summary>
public sealed record UpdateEnforcement(UpdateEnforcementState State, Version? Minimum, Version? Latest)
{
    public static UpdateEnforcement Allowed { get; } = new(UpdateEnforcementState.Allowed, null, null);

    public bool IsBlocked => State != UpdateEnforcementState.Allowed;

    /// <summary>
    /// Versions compare in four parts, a missing part reading as 0. A minimum that is absent or does not
    /// parse blocks nothing; a latest version that does not parse cannot clear a block.
    /// </summary>
    public static UpdateEnforcement Evaluate(string? minRequiredVersion, string? latestVersion, Version current)
    {
        if (!Version.TryParse(minRequiredVersion, out var parsedMin))
            return Allowed;

        var minimum = UpdateService.Normalize(parsedMin)!;
        var latest = Version.TryParse(latestVersion, out var parsedLatest) ? UpdateService.Normalize(parsedLatest) : null;
        if (UpdateService.Normalize(current) >= minimum)
            return new(UpdateEnforcementState.Allowed, minimum, latest);

        return new(latest is not null && latest >= minimum
            ? UpdateEnforcementState.BlockedUpdateAvailable
            : UpdateEnforcementState.BlockedNoRemedy, minimum, latest);
    }
}
