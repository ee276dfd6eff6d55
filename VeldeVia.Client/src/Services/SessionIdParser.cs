using System.Text.RegularExpressions;

namespace VeldeVia.Client.Services;

public static class SessionIdParser
{
    /// <summary>
    /// The \b anchors reject digit runs longer than ten, so an 11-digit string does not match.
    /// </summary>
    private static readonly Regex TenDigitId = new(@"\b(\d{10})\b", RegexOptions.Compiled);

    /// <summary>
    /// Extracts a 10-digit session ID from visitor input.
    /// Returns the normalized ID, or the original text if no match found.
    /// </summary>
    public static string Normalize(string rawText)
    {
        var match = TenDigitId.Match(rawText);
        // With no ten-digit run, the input comes back unchanged; nothing is trimmed or validated.
        return match.Success ? match.Groups[1].Value : rawText;
    }

    /// <summary>
    /// Detects a 6-digit session code in the visitor input (e.g. "123456" or "123 456").
    /// Returns the bare 6 digits on match, or false when the input is a 10-digit
    /// ID (which the UI handles separately).
    /// </summary>
    public static bool TryExtractSessionCode(string rawText, out string code)
    {
        code = string.Empty;

        // 10-digit IDs are handled by the other branch — bail early.
        if (TenDigitId.IsMatch(rawText))
            return false;

        // Strip spaces / dashes and require exactly six remaining digits.
        var digitsOnly = new string(rawText.Where(char.IsDigit).ToArray());
        // Inputs with fewer or more than six digits in total, such as seven, are rejected.
        if (digitsOnly.Length != 6)
            return false;

        code = digitsOnly;
        return true;
    }
}
