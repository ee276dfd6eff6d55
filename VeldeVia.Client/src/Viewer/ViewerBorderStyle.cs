using System.Globalization;
using System.Windows.Media;

namespace VeldeVia.Client.Viewer;

/// <summary>
/// Pure presentation helpers for the viewer's optional stream border: colour
/// parsing, thickness clamping and fullscreen suppression.
/// </summary>
internal static class ViewerBorderStyle
{
    public const string DefaultColor = "#4FC3F7";
    public const int MinThickness = 1;
    public const int MaxThickness = 3;

    /// <summary>Convenient colour presets. Free hex entry remains supported.</summary>
    public static readonly (string Name, string Hex)[] Presets =
    {
        ("Cyan", "#4FC3F7"), ("Red", "#EF4444"), ("Green", "#22C55E"),
        ("Amber", "#F59E0B"), ("Purple", "#A855F7"), ("Pink", "#EC4899"),
        ("White", "#FFFFFF"), ("Grey", "#6B7280"),
    };

    public static Color ParseColor(string? value)
    {
        if (TryParseColor(value, out Color color)) return color;
        // DefaultColor is six valid hex digits, so this fallback always succeeds.
        TryParseColor(DefaultColor, out color);
        return color;
    }

    public static bool TryParseColor(string? value, out Color color)
    {
        color = default;
        // Surrounding whitespace and any number of leading '#' are dropped.
        string text = (value ?? string.Empty).Trim().TrimStart('#');
        // Exactly six hex digits are required; three-digit shorthand and alpha forms fail.
        if (text.Length != 6 || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
        {
            return false;
        }

        // The byte casts keep the low 8 bits: 0x4FC3F7 gives R=0x4F, G=0xC3, B=0xF7.
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static int ClampThickness(int pixels) => Math.Clamp(pixels, MinThickness, MaxThickness);

    /// <summary>WPF Borders use DIPs, not physical pixels; convert explicitly.</summary>
    public static double ToDips(int pixels, double dpiScale)
    {
        // A non-positive scale counts as 1.0, avoiding division by zero.
        double scale = dpiScale > 0 ? dpiScale : 1.0;
        // Clamped before converting: 3 px at 1.5 gives 2 DIPs, and 10 px first becomes 3.
        return ClampThickness(pixels) / scale;
    }

    /// <summary>True when the outline should be visible for the current window mode.
    /// Fullscreen suppresses it without changing the saved preference.</summary>
    public static bool IsShown(bool enabled, bool fullscreen) => enabled && !fullscreen;
}
