using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Process-wide initialisation of the FFmpeg video codec libraries, which give viewers
/// better WebRTC picture quality than the stock codecs. When the FFmpeg shared libraries
/// are not found, the built-in VP8 encoder is used instead.
/// </summary>
public static class VideoCodecs
{
    /// <summary>True when the FFmpeg shared libraries were loaded.</summary>
    public static bool FFmpegAvailable { get; private set; }

    /// <summary>The FFmpeg binaries directory that actually loaded.</summary>
    public static string? FFmpegBinPath { get; private set; }

    /// <summary>
    /// Locate the FFmpeg binaries and initialise them, else keep the built-in encoder.
    /// Call once at engine startup.
    /// </summary>
    public static void Initialise(string? configuredPath, ILogger logger)
    {
        // Well-known deployment locations relative to the app. The first candidate that
        // holds the native avcodec library AND actually loads wins.
        foreach (var cand in CandidatePaths(configuredPath))
        {
            // A blank configured path is skipped rather than probed, so an unset setting falls
            // straight through to the app-relative locations.
            if (string.IsNullOrWhiteSpace(cand)) continue;
            // Only a directory that holds an avcodec library is tried, which keeps the loader off
            // folders that merely exist.
            if (!HasLibs(cand)) continue;
            try
            {
                // `default` disambiguates FFmpegInit.Initialise's nullable/non-nullable `path` overloads.
                FFmpegInit.Initialise(default, cand);
                // Both properties are set only after a successful load, so a failed candidate
                // never leaves them pointing at a directory that did not load.
                FFmpegAvailable = true;
                FFmpegBinPath = cand;
                logger.LogInformation(
                    "FFmpeg video codec initialized from {Path} — using FFmpeg (high-quality VP8)", cand);
                return;
            }
            catch (Exception ex)
            {
                // A load failure is logged and swallowed so the next candidate, and finally the
                // built-in encoder, still get their turn.
                logger.LogWarning(ex, "FFmpeg init failed from {Path} — trying next candidate / fallback", cand);
            }
        }

        // Reached only when every candidate was missing or failed to load; FFmpegAvailable stays
        // false.
        logger.LogWarning(
            "FFmpeg binaries not found — falling back to the built-in VP8 encoder. " +
            "For best quality, deploy FFmpeg 8.x shared libraries (see docs) and set FFmpeg:BinPath.");
    }

    /// <summary>
    /// Ordered FFmpeg directory probe list: the configured path, <c>ffmpeg\</c> next to the
    /// app, the app directory itself, then <c>ffmpeg\</c> one level above the app.
    /// </summary>
    private static IEnumerable<string?> CandidatePaths(string? configuredPath) =>
        CandidatePaths(configuredPath, AppContext.BaseDirectory);

    /// <summary>Probe order, with the app base directory passed in.</summary>
    internal static IEnumerable<string?> CandidatePaths(string? configuredPath, string baseDir)
    {
        yield return configuredPath;
        yield return Path.Combine(baseDir, "ffmpeg");
        yield return baseDir;
        // Trailing separators are trimmed first, otherwise GetDirectoryName of "C:\app\" would
        // return "C:\app" instead of "C:\".
        var parent = Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // At a filesystem root there is no parent, so the fourth candidate is left out.
        if (!string.IsNullOrEmpty(parent))
            yield return Path.Combine(parent, "ffmpeg");
    }

    private static bool HasLibs(string dir)
    {
        try
        {
            // Any enumeration error, such as access denied or a malformed path, counts as no
            // libraries.
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "avcodec-*.dll").Any();
        }
        catch
        {
            return false;
        }
    }
}
