using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VeldeVia.Shared.Configuration;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Client.Services;

/// <summary>
/// Checks the version manifest the client downloads from the server, downloads the installer, and
/// hands it to the OS (which owns the UAC prompt).
/// </summary>
public sealed class UpdateService
{
    // SocketsHttpHandler recycles pooled connections, so a poll after a keep-alive drop does not inherit
    // dead sockets. The total Timeout would apply to the whole response read - an installer is tens of
    // megabytes - so it is infinite and CheckCoreAsync/TryDownloadFromAsync bound themselves instead.
    private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>How long a manifest request may take end to end, connection through body.</summary>
    internal static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long an installer download may take end to end. An installer is tens of megabytes, so the
    /// manifest timeout would abort every download - but a finite ceiling still stands, so a server
    /// that stops sending cannot pin an HttpClient connection (and the download temp file) forever.
    /// </summary>
    internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The most an installer download is allowed to be, whatever it or the manifest claims about itself.
    /// 268,435,456 is a power of two, so no build can sit exactly on the cap.
    /// </summary>
    internal const long MaxInstallerBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Headroom allowed above a build's advertised size before a download is treated as a different
    /// (corrupt or hostile) build and stopped.
    /// </summary>
    internal const double DeclaredSizeSlack = 1.25;
    private readonly string _serverBase;
    private readonly string _manifestUrl;
    private readonly Func<string, string, string> _checkUrl;
    private readonly ILogger<UpdateService> _logger;

    // A client whose check has quietly stopped working looks exactly like one with no update to
    // offer, so count the failures and say so, rather than logging each one at a level nobody reads.
    private const int EscalateAfterFailedChecks = 3;
    private int _consecutiveCheckFailures;

    /// <summary>
    /// Swaps in the per-user installer a PER-USER install needs, or returns the manifest untouched.
    ///
    /// A per-machine install updates with the full per-machine installer. A per-user install may not
    /// use it: that installer needs administrator rights. The per-user entry is used only when the
    /// manifest publishes a URL for it (primary or fallback) and its SHA-256.
    /// </summary>
    internal static (VersionInfo Info, bool UsedPerUserInstaller) ForInstall(VersionInfo info, bool perUserInstall)
    {
        if (!perUserInstall)
            return (info, false);

        if ((string.IsNullOrWhiteSpace(info.UserDownloadUrl) && string.IsNullOrWhiteSpace(info.UserFallbackDownloadUrl))
            || string.IsNullOrWhiteSpace(info.UserSha256))
            return (info, false);

        return (info with
        {
            DownloadUrl = info.UserDownloadUrl,
            FileName = info.UserFileName,
            SizeBytes = info.UserSizeBytes,
            Sha256 = info.UserSha256,
            FallbackDownloadUrl = info.UserFallbackDownloadUrl,
        }, true);
    }

    public UpdateService(ServerConfig server, ILogger<UpdateService> logger)
    {
        _serverBase = server.BaseUrl;
        _manifestUrl = server.UpdateManifestUrl;
        _checkUrl = server.UpdateCheckUrl;
        _logger = logger;
    }

    /// <summary>
    /// The running client's own version, normalised to four parts so it compares directly against the
    /// manifest: .NET reports a missing build or revision as -1, which is read here as 0.
    /// </summary>
    public static Version CurrentVersion =>
        Normalize(Assembly.GetExecutingAssembly().GetName().Version) ?? new Version(1, 0, 0, 0);

    internal static Version? Normalize(Version? v) =>
        v is null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>Per-user download directory under the local application data folder.</summary>
    public static string DownloadDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "VeldeVia", "updates");

    /// <summary>
    /// Checks the version manifest. <c>updateExists</c> is true only when the advertised version is strictly
    /// newer than the running one; <c>updateRequired</c> is <c>min_required_version &gt; CurrentVersion</c>.
    /// </summary>
    public Task<(bool Exists, bool Required, VersionInfo? Info)> CheckAsync()
        => Task.Run(CheckCoreAsync);

    /// <summary>The manifest entry the most recent successful check returned.</summary>
    public VersionInfo? LastServed { get; private set; }

    private async Task<(bool Exists, bool Required, VersionInfo? Info)> CheckCoreAsync()
    {
        if (string.IsNullOrEmpty(_serverBase))
        {
            _logger.LogDebug("No server configured; skipping the update check");
            return (false, false, null);
        }
        try
        {
            using var timeout = new CancellationTokenSource(ManifestTimeout);
            // GetFromJsonAsync buffers the whole response before returning.
            var info = await Http.GetFromJsonAsync<VersionInfo>(
                _checkUrl(ServerEndpoints.AppIdForUpdateCheck(), AppVersion.Current), timeout.Token);
            if (info is null)
            {
                _logger.LogDebug("The update endpoint returned no content");
                return (false, false, null);
            }

            LastServed = info;

            // A per-user install cannot use the per-machine installer: swap in the per-user entry,
            // or - when the server publishes none - leave the manifest entry as-is and say so.
            var (effective, usedPerUser) = ForInstall(info, InstallLayout.IsPerUser);
            if (InstallLayout.IsPerUser)
            {
                _logger.LogInformation(usedPerUser
                    ? "Per-user install: updates use the per-user installer {File}"
                    : "Per-user install, but the server publishes no per-user installer - an update would run the full per-machine installer {File}, which needs administrator rights",
                    effective.FileName);
            }

            _consecutiveCheckFailures = 0;

            if (!Version.TryParse(effective.LatestVersion, out var parsed))
            {
                _logger.LogWarning("The server reported an unparseable latest version {Value}", effective.LatestVersion);
                return (false, false, null);
            }

            var latest = Normalize(parsed)!;
            var minRequired = Version.TryParse(effective.MinRequiredVersion, out var minVer)
                ? Normalize(minVer)! : new Version(1, 0, 0, 0);
            bool exists = latest > CurrentVersion;
            bool required = minRequired > CurrentVersion;
            if (!string.IsNullOrEmpty(effective.Rollout))
                _logger.LogInformation("Staged rollout: {Rollout}", effective.Rollout);

            // Log what the update points at, so a manifest without an installer or a hash shows up in the client log.
            if (exists)
            {
                _logger.LogInformation(
                    "Update available: {Current} -> {Latest} (mandatory={M}, source={Source}, installer={File}, {Size} bytes, hash {HashState})",
                    CurrentVersion, latest, required, effective.Source,
                    string.IsNullOrEmpty(effective.FileName) ? "(none)" : effective.FileName,
                    effective.SizeBytes,
                    string.IsNullOrEmpty(effective.Sha256) ? "NOT published - cannot verify" : "published");
            }
            else
            {
                _logger.LogInformation("No update available: running {Current}, server offers {Latest} (source={Source})",
                    CurrentVersion, latest, effective.Source);
            }
            return (exists, required, effective);
        }
        catch (Exception ex)
        {
            // An unreachable or malformed manifest is indistinguishable from "no update", so repeated
            // failures are logged loudly or they read as a client that simply stopped updating.
            _consecutiveCheckFailures++;
            if (_consecutiveCheckFailures >= EscalateAfterFailedChecks)
            {
                _logger.LogWarning(ex,
                    "Update check against {Url} has failed {Count} times in a row — this machine is not receiving updates. Still non-fatal; the next check will try again.",
                    _manifestUrl, _consecutiveCheckFailures);
            }
            else
            {
                _logger.LogInformation(ex, "Update check against {Url} failed (non-fatal)", _manifestUrl);
            }
            return (false, false, null);
        }
    }

    /// <summary>Downloads the installer named by the manifest and verifies its SHA-256.</summary>
    public Task<string?> DownloadAsync(VersionInfo info, IProgress<double>? progress, CancellationToken ct = default)
        => Task.Run(() => DownloadCoreAsync(info, progress, ct));

    private async Task<string?> DownloadCoreAsync(VersionInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // One file, but possibly two places it lives: the manifest's primary download URL and its
        // fallback URL for the very same installer.
        var candidates = CandidateUrls(info, _serverBase);
        if (candidates.Count == 0)
        {
            _logger.LogWarning("The server offered version {Version} but published no download URL", info.LatestVersion);
            return null;
        }

        var baseNameSource = string.IsNullOrWhiteSpace(info.FileName)
            ? candidates[0] : info.FileName;
        var fileName = SafeFileName(baseNameSource);
        Directory.CreateDirectory(DownloadDirectory);
        var finalPath = Path.Combine(DownloadDirectory, fileName);
        var partPath = finalPath + ".part";

        if (File.Exists(finalPath))
        {
            var existingOk = !string.IsNullOrEmpty(info.Sha256) && await MatchesHashAsync(finalPath, info.Sha256, ct);
            if (existingOk)
            {
                _logger.LogInformation("Update installer already downloaded: {Path}", finalPath);
                progress?.Report(1.0);
                return finalPath;
            }
            _logger.LogWarning("A previously downloaded {File} cannot be confirmed against a published hash; discarding it and fetching again", fileName);
            TryDelete(finalPath);
        }

        // Primary first, fallback second: a failure from one URL does not prove the release is
        // broken, so the next candidate is attempted before the download is declared dead.
        for (int i = 0; i < candidates.Count; i++)
        {
            var result = await TryDownloadFromAsync(candidates[i], info, fileName, finalPath, partPath, progress, ct);
            if (result != null) return result;
            if (ct.IsCancellationRequested) return null;
            if (i + 1 < candidates.Count)
                _logger.LogWarning("{Url} did not produce a verified installer; trying {Next} instead",
                    candidates[i], candidates[i + 1]);
            else if (candidates.Count > 1)
                _logger.LogError("None of the {Count} published URLs produced a verified installer for {Version}. This machine cannot update until one of them serves the build the server is advertising.",
                    candidates.Count, info.LatestVersion);
        }
        return null;
    }

    /// <summary>
    /// Whether <see cref="DownloadAsync"/> has anywhere to fetch THIS manifest from.
    /// </summary>
    public bool HasDownloadCandidate(VersionInfo info)
        => CandidateUrls(info, _serverBase).Count > 0;

    /// <summary>
    /// The distinct URLs the manifest offers for its installer: the primary followed by the
    /// fallback, a relative path being made absolute against <paramref name="serverBase"/>.
    /// </summary>
    internal static List<string> CandidateUrls(VersionInfo info, string serverBase)
    {
        var urls = new List<string>(2);
        foreach (var raw in new[] { info.DownloadUrl, info.FallbackDownloadUrl })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var absolute = Uri.IsWellFormedUriString(raw, UriKind.Absolute)
                ? raw
                : serverBase.TrimEnd('/') + "/" + raw.TrimStart('/');
            if (!urls.Contains(absolute, StringComparer.OrdinalIgnoreCase))
                urls.Add(absolute);
        }
        return urls;
    }

    /// <summary>
    /// The most bytes a download of THIS build is allowed to reach: the advertised size plus
    /// <see cref="DeclaredSizeSlack"/>, never more than <see cref="MaxInstallerBytes"/>. Without an
    /// advertised size only the cap applies.
    /// </summary>
    internal static long DownloadLimitFor(long advertisedBytes)
    {
        if (advertisedBytes <= 0) return MaxInstallerBytes;
        return Math.Min(MaxInstallerBytes, (long)(advertisedBytes * DeclaredSizeSlack));
    }

    /// <summary>Tries one URL; null means it did not produce a verified installer and the
    /// caller should move on to any remaining candidate.</summary>
    private async Task<string?> TryDownloadFromAsync(string url, VersionInfo info, string fileName,
        string finalPath, string partPath, IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            _logger.LogInformation("Downloading update {Version} from {Url}", info.LatestVersion, url);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(DownloadTimeout);
            var downloadCt = timeout.Token;

            // Response headers only first, so a response that is not the installer can be rejected
            // before the body moves at all.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, downloadCt);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength ?? info.SizeBytes;

            var limit = DownloadLimitFor(info.SizeBytes);
            // A response that declares more than the limit is not the advertised build.
            if (response.Content.Headers.ContentLength is long declared && declared > limit)
            {
                _logger.LogError("Refusing the update from {Url}: it declares {Declared} bytes, and the most this will accept for a build advertised at {Advertised} bytes is {Limit}.",
                    url, declared, info.SizeBytes, limit);
                return null;
            }

            // A declared size that disagrees with the advertised build cannot match the published hash.
            if (VeldeVia.Shared.Helpers.UpdateDownloadCheck.DeclaresDifferentBuild(
                    response.Content.Headers.ContentLength, info.SizeBytes, info.Sha256))
            {
                _logger.LogError(
                    "Refusing the update from {Url} before downloading it: it declares {Declared} bytes and the advertised build is {Advertised} bytes, so it is serving a different build and cannot match the published SHA-256.",
                    url, response.Content.Headers.ContentLength, info.SizeBytes);
                return null;
            }
            TryDelete(partPath);

            using (var src = await response.Content.ReadAsStreamAsync(ct))
            using (var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None,
                131072, true))
            {
                var buffer = new byte[131072];
                long done = 0;
                double lastReported = -1;
                int read;
                while ((read = await src.ReadAsync(buffer, downloadCt)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), downloadCt);
                    done += read;

                    // Stopped the moment it is OBSERVED over the limit rather than when the bytes run out, so
                    // a hostile or broken source that streams forever is cut off instead of left to fill the
                    // machine's disk.
                    if (done > limit)
                    {
                        _logger.LogError("Abandoning the update from {Url}: it has sent {Done} bytes, past the {Limit} allowed for a build advertised at {Advertised} bytes.",
                            url, done, limit, info.SizeBytes);
                        throw new InvalidDataException("The update download exceeded its size limit.");
                    }

                    if (total > 0)
                    {
                        var pct = Math.Min(1.0, done / (double)total);
                        if (pct - lastReported >= 0.01 || pct >= 1.0)
                        {
                            lastReported = pct;
                            progress?.Report(pct);
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(info.Sha256))
            {
                if (!await MatchesHashAsync(partPath, info.Sha256, ct))
                {
                    _logger.LogError(
                        "The installer fetched from {Url} did not match the published SHA-256 and has been discarded. Expected {Expected}. Either the transfer was corrupted, or that URL is serving a build other than the one the server is advertising - a mirror a release behind looks exactly like this.",
                        url, info.Sha256);
                    TryDelete(partPath);
                    return null;
                }
                _logger.LogInformation("Update installer verified against the published SHA-256");
            }
            else
            {
                _logger.LogWarning("The server published no SHA-256 for {File}; it cannot be verified before running", fileName);
            }

            File.Move(partPath, finalPath, overwrite: true);
            _logger.LogInformation("Update downloaded to {Path} in {Ms} ms ({Bytes} bytes) from {Url}", finalPath, sw.ElapsedMilliseconds, new FileInfo(finalPath).Length, url);
            return finalPath;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Update download cancelled");
            TryDelete(partPath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Downloading the update from {Url} failed", url);
            TryDelete(partPath);
            return null;
        }
    }

    /// <summary>
    /// Hands the installer to the OS so the OS shows its own UAC prompt.
    /// </summary>
    public bool LaunchInstaller(string installerPath)
    {
        try
        {
            if (!File.Exists(installerPath))
            {
                _logger.LogWarning("Update installer {Path} is missing", installerPath);
                return false;
            }
            // AutoInstall=1 means "the user pressed install; do not stop to ask again".
            // Process.Start returns immediately, so the UI thread is not held while the installer runs.
            _logger.LogInformation("Launching the update installer {Path} (AutoInstall — one click, then UAC)", installerPath);
            return Process.Start(new ProcessStartInfo(installerPath)
            {
                Arguments = "AutoInstall=1",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? "",
            }) is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not start the update installer {Path}", installerPath);
            return false;
        }
    }

    private static Task<bool> MatchesHashAsync(string path, string expected, CancellationToken ct) => Task.Run(async () =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }, ct);

    /// <summary>Strips any path, URL query string or illegal characters from a manifest-supplied name.</summary>
    public static string SafeFileName(string candidate)
    {
        var name = candidate;
        var query = name.IndexOf('?');
        if (query >= 0) name = name[..query];
        name = name.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        name = name.Trim('.', ' ');
        return name.Length == 0 ? "VeldeVia_Setup_x64.exe" : name;
    }

    private void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not delete {Path}", path); }
    }

    /// <summary>What the server's version manifest advertises.</summary>
    public record VersionInfo(
        string LatestVersion,
        string MinRequiredVersion,
        string DownloadUrl,
        string ReleaseNotes,
        string FileName = "",
        long SizeBytes = 0,
        string Sha256 = "",
        string MsiDownloadUrl = "",
        string Source = "config",
        string FallbackDownloadUrl = "",
        string UserDownloadUrl = "",
        string UserFileName = "",
        long UserSizeBytes = 0,
        string UserSha256 = "",
        string Rollout = "",
        string UserFallbackDownloadUrl = "");
}
