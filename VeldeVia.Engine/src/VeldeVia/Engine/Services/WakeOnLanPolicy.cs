using System;
using System.Linq;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Pure policy for Wake-on-LAN services: hosts can be woken only when the feature is enabled and, if the host
/// has an allowlist, the caller's App number is on it.
/// </summary>
public static class WakeOnLanPolicy
{
    /// <summary>
    /// Returns true when a wake request for this caller may be sent.
    /// </summary>
    /// <param name="allowWakeOnLan">Whether the Wake-on-LAN service feature is enabled for this host.</param>
    /// <param name="allowedViewerIds">App numbers allowed to wake this host; null or empty means "any
    /// caller".</param>
    /// <param name="viewerAppId">The App number sent with the request (digits + optional spaces; non-digits ignored).</param>
    public static bool MayWake(bool allowWakeOnLan, System.Collections.Generic.IReadOnlyCollection<string>? allowedViewerIds, string? viewerAppId)
    {
        // The feature switch wins over everything, including an empty allowlist.
        if (!allowWakeOnLan) return false;

        // A null list makes allowed null rather than throwing.
        var allowed = allowedViewerIds?
            .Select(s => NormalizeDigits(s))
            .Where(s => s.Length > 0)
            .ToList();
        // Entries with no digits are dropped first, so a list holding only such entries counts as
        // empty and lets any caller wake the host.
        if (allowed is null || allowed.Count == 0) return true;

        // Both sides are reduced to digits, so "123 456" matches "123456". A caller with no digits
        // never matches a non-empty list.
        var want = NormalizeDigits(viewerAppId);
        return want.Length > 0 && allowed.Contains(want);
    }

    /// <summary>
    /// Example: "12-34 a5" becomes "12345"; null becomes an empty string.
    /// </summary>
    private static string NormalizeDigits(string? value)
        => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>Parse the allowlist (one App number per line) into a distinct list of trimmed entries.</summary>
    public static System.Collections.Generic.List<string> ParseList(string? text)
        => (text ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().TrimEnd('\r').Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Format a set of App numbers one per line for the settings textbox.</summary>
    public static string FormatList(System.Collections.Generic.IEnumerable<string>? names)
        => string.Join(Environment.NewLine, (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()));
}
