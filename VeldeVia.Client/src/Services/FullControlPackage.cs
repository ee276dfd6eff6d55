using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace VeldeVia.Client.Services;

/// <summary>What the helper is being asked to do, exactly as its command line reads it back.
/// The elevated process receives nothing but the printed text.</summary>
/// <param name="MsiPath">Absolute path of the machine package, staged per-user.</param>
/// <param name="MsiSha256">Lower-case SHA-256 the MSI must still match at run time.</param>
/// <param name="RuntimePath">Absolute path of the staged Microsoft runtime installer, when it had to be fetched.</param>
/// <param name="RuntimeSha256">Its SHA-256.</param>
/// <param name="LogPath">Absolute path of the MSI's own log.</param>
/// <param name="DesktopShortcut">Whether the MSI should also place the desktop shortcut.</param>
internal sealed record FullControlRequest(
    string MsiPath,
    string MsiSha256,
    string? RuntimePath,
    string? RuntimeSha256,
    string LogPath,
    bool DesktopShortcut);

/// <summary>The payload that rides inside the per-user application folder: the all-users MSI this app was
/// built next to, plus the .NET Desktop Runtime it needs.</summary>
internal static class FullControlPackage
{
    /// <summary>The subfolder under the install folder the packaging drops into.</summary>
    public const string FolderName = "fullcontrol";

    /// <summary>The manifest next to the MSI inside <see cref="FolderName"/>.</summary>
    public const string InfoFileName = "full-control.json";

    /// <summary>The first command-line word: tells the ordinary GUI to run as the one-shot elevated
    /// helper instead of starting the app.</summary>
    public const string HelperArgument = "--install-full-control";

    /// <summary>The exit code the helper uses for "the staged package is not the one that was verified".</summary>
    internal const int ExitPackageDamaged = 13;

    /// <summary>The exit code the helper uses for "the Microsoft runtime setup failed". Kept above the
    /// low codes ordinary Windows commands use for setup and application failures.</summary>
    internal const int ExitRuntimeFailed = 0x20000001;

    /// <summary>The .NET Desktop Runtime's own install arguments: quiet and never rebooting.</summary>
    internal const string RuntimeArguments = "/install /quiet /norestart";

    /// <summary>
    /// The staged manifest, or <c>null</c> when there is none or it cannot be read.
    /// </summary>
    public static FullControlInfo? Load(string baseDirectory)
    {
        // Any failure to read or parse, including a missing folder or an unreadable file, yields
        // null, so callers treat a broken staging the same as none at all.
        try
        {
            var path = Path.Combine(baseDirectory, FolderName, InfoFileName);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// JSON text into a manifest, <c>null</c> when it is not that shape.
    /// </summary>
    internal static FullControlInfo? Parse(string json)
    {
        FullControlInfo? info;
        // Property names match case-insensitively; a JsonException means the text is not a
        // manifest, while a literal "null" document falls through to the check below.
        try { info = JsonSerializer.Deserialize<FullControlInfo>(json, JsonOpts); }
        catch (JsonException) { return null; }

        if (info is null) return null;
        // Both staged names are later joined onto folders, so each must be a plain name with no
        // separator, drive or ".." that could reach outside the folder.
        if (!IsBareFileName(info.PackageFileName)) return null;
        if (!IsBareFileName(info.RuntimeFileName)) return null;
        if (!info.PackageFileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return null;
        // Both hashes are checked for shape here so that a later comparison never runs against a
        // malformed value.
        if (!IsSha256(info.PackageSha256) || !IsSha256(info.RuntimeSha256)) return null;

        // Used as a directory name: a folder name, never a drive or a traversal.
        if (string.IsNullOrWhiteSpace(info.RuntimeVersion) || !IsBareFileName(info.RuntimeVersion)) return null;

        // Only an absolute https link; the SHA-256 remains the trust boundary.
        if (!Uri.TryCreate(info.RuntimeUrl, UriKind.Absolute, out var runtimeUri)
            || runtimeUri.Scheme != Uri.UriSchemeHttps)
            return null;
        return info;
    }

    /// <summary>
    /// Whether this machine already has a given shared-framework version, by the presence of its version folder.
    /// </summary>
    internal static bool RuntimeInstalled(string programFiles, string runtimeVersion)
        => Directory.Exists(Path.Combine(programFiles, "dotnet", "shared",
            "Microsoft.WindowsDesktop.App", runtimeVersion));

    // ---- the helper's command line -----------------------------------------------------------------

    /// <summary>
    /// The full command line the per-user app starts the helper with. Path tokens are quoted, then the
    /// whole line is handed to ShellExecute's lpParameters as a <em>single</em> string - never
    /// <c>ArgumentList</c>, which would quote each element separately and can produce something other
    /// than one valid command line.
    /// </summary>
    internal static string HelperArguments(FullControlRequest r)
    {
        // The order is fixed, but ParseHelperArguments reads the options by name, so the order
        // carries no meaning there; only the path tokens are quoted, because the hash and the flag
        // contain no spaces.
        var tokens = new List<string>
        {
            HelperArgument,
            Quote("--msi=" + r.MsiPath),
            "--msi-sha256=" + r.MsiSha256,
            Quote("--log=" + r.LogPath),
            "--desktop-shortcut=" + (r.DesktopShortcut ? "1" : "0"),
        };
        // The runtime path and its hash are always written together or not at all, which matches
        // the pairing rule in ParseHelperArguments.
        if (r.RuntimePath is not null)
        {
            tokens.Add(Quote("--runtime=" + r.RuntimePath));
            tokens.Add("--runtime-sha256=" + r.RuntimeSha256);
        }
        // Joined with single spaces into the one string that goes to ShellExecute; for example
        // "--install-full-control \"--msi=C:\\a b\\p.msi\" --msi-sha256=... \"--log=...\"
        // --desktop-shortcut=0".
        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Reads the helper's own argument vector back into a request. Everything the helper needs must
    /// survive this parse.
    /// </summary>
    /// <param name="args">The arguments <i>after</i> the helper word.</param>
    /// <returns>The request, or <c>null</c> when the vector is not one the per-user app could have written.</returns>
    internal static FullControlRequest? ParseHelperArguments(IEnumerable<string> args)
    {
        // Option names match case-insensitively, but their values are kept exactly as given.
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in args)
        {
            var eq = raw.IndexOf('=');
            // eq < 3 rejects "--=x" and tokens with no '=', because each option needs at least a
            // one-character name between "--" and '='.
            if (!raw.StartsWith("--", StringComparison.Ordinal) || eq < 3) return null;
            // A repeated option is ambiguous about which value wins; that is not a line this app writes.
            if (!pairs.TryAdd(raw[2..eq], raw[(eq + 1)..])) return null;
        }

        if (!pairs.TryGetValue("msi", out var msi) || !IsFullFilePath(msi, ".msi")) return null;
        if (!pairs.TryGetValue("msi-sha256", out var msiHash) || !IsSha256(msiHash)) return null;
        if (!pairs.TryGetValue("log", out var log) || !IsFullFilePath(log, ".log")) return null;
        // Anything other than exactly "1", including a missing option, means no shortcut.
        var desktopShortcut = pairs.TryGetValue("desktop-shortcut", out var dk) && dk == "1";

        pairs.TryGetValue("runtime", out var runtime);
        pairs.TryGetValue("runtime-sha256", out var runtimeHash);
        // The runtime path and its hash are one record: a path without the hash cannot be proven,
        // and a hash with no path is confusion the helper refuses.
        if ((runtime is null) != (runtimeHash is null)) return null;
        // runtimeHash cannot be null here, because the pairing check above has already rejected a
        // path that has no hash.
        if (runtime is not null && (!IsFullFilePath(runtime, ".exe") || !IsSha256(runtimeHash))) return null;

        return new FullControlRequest(msi, msiHash, runtime, runtimeHash, log, desktopShortcut);
    }

    /// <summary>
    /// The MSI's install arguments: quiet, never rebooting, verbose logging, plus its per-user options.
    /// </summary>
    internal static string MsiArguments(string msiPath, string logPath, bool desktopShortcut)
        => $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\" "
         + "KEEPPERUSERCLIENT=1 IGNOREPENDINGREBOOT=1"
         + (desktopShortcut ? " DESKTOPSHORTCUT=1" : "");

    /// <summary>
    /// Whether the .NET setup exit code means its runtime is now on the machine. 3010 and 1641 are
    /// success-with-reboot; 1638 is "another version of this product is already installed".
    /// </summary>
    internal static bool RuntimeSucceeded(int exitCode)
        => exitCode is 0 or 1638 or 1641 or 3010;

    /// <summary>What an elevated install's exit code means to the person waiting for it.</summary>
    internal static FullControlExit ClassifyExit(int exitCode)
    {
        // The helper's own code for a failed runtime setup.
        if (exitCode == ExitRuntimeFailed) return FullControlExit.RuntimeFailed;

        // A Win32 code carried as an HRESULT (0x80070000 | win32) is normalised to the bare Win32 code
        // so the comparisons below read the same either way.
        var win32 = (exitCode & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? exitCode & 0xFFFF
            : exitCode;

        // For example, 0x80070642 becomes 0x642 (1602, Cancelled), while 0x80004005 has a
        // different facility and is left unchanged, so it falls to Failed.
        return win32 switch
        {
            0 or 1641 or 3010 => FullControlExit.Succeeded,
            // 1602 and ERROR_CANCELLED are msiexec's own "cancelled", and ERROR_CANCELLED also surfaces
            // here when the UAC prompt is dismissed: the MSI was never asked to do anything.
            1223 or 1602 => FullControlExit.Cancelled,
            1618 => FullControlExit.AnotherInstallRunning,
            // The helper's own classification: a stale or altered staging.
            ExitPackageDamaged => FullControlExit.PackageDamaged,
            _ => FullControlExit.Failed,
        };
    }

    // ---- helpers -----------------------------------------------------------------------------------

    /// <summary>Lower-case hex SHA-256 of a file, streamed - the MSI body is far too big to buffer.</summary>
    internal static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces 64 lower-case hex characters, the form the manifest and the helper arguments
        // compare against.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Wraps one token so a path with a space survives the single-string command line.</summary>
    private static string Quote(string token) => "\"" + token + "\"";

    /// <summary>An absolute path with no quote in it: a quote inside a path cannot survive the quoted form
    /// that carries it through ShellExecute, and has no business being in one we generated ourselves.</summary>
    private static bool IsFullFilePath(string path, string extension)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('"')) return false;
        try
        {
            // For example, "C:\\x\\..\\y.msi" is fully qualified but normalises to "C:\\y.msi", so
            // it is rejected.
            return Path.IsPathFullyQualified(path)
                // Fully qualified is not yet "the exact one this per-user app built": a relative component
                // such as ".\x.msi" is fully qualified and still a different spelling than we wrote, and the
                // helper must not act on a path it was not handed verbatim.
                && string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase)
                && path.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Covers the exceptions GetFullPath throws for malformed paths, so a bad path is
            // reported as false and never surfaces as an error.
            return false;
        }
    }

    /// <summary>A bare file name: no directory structure, so no traversal.</summary>
    private static bool IsBareFileName(string name)
        => !string.IsNullOrWhiteSpace(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.Trim('.').Length > 0;

    /// <summary>Exactly 64 hex digits - a malformed hash must fail closed, not compare unequal later.</summary>
    private static bool IsSha256(string? hex)
        => hex is not null && hex.Length == 64 && hex.All(Uri.IsHexDigit);

    /// <summary>
    /// Created once and reused, because JsonSerializerOptions builds up metadata caches on first
    /// use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
