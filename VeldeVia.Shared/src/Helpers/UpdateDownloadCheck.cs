namespace VeldeVia.Shared.Helpers;

/// <summary>
/// Checks an update download's response against the build the manifest advertised, before the
/// body is read.
/// </summary>
public static class UpdateDownloadCheck
{
    /// <summary>
    /// True when the response declares a size other than the advertised build's while a SHA-256
    /// is published: such a download cannot match the hash, so it is a different build. An
    /// undeclared size, an unknown advertised size or an unpublished hash proves nothing.
    /// </summary>
    public static bool DeclaresDifferentBuild(long? declaredBytes, long advertisedBytes, string? sha256) =>
        declaredBytes is long declared
        && advertisedBytes > 0
        && !string.IsNullOrWhiteSpace(sha256)
        && declared != advertisedBytes;
}
