namespace VeldeVia.Shared.Models;

/// <summary>The short name tag drawn beside a shared pointer.</summary>
public static class PointerLabel
{
    public const int MaxLength = 16;

    /// <summary>
    /// The name trimmed, with runs of white space made one space, and cut to
    /// <see cref="MaxLength"/> characters ending in "…" when longer; empty for a blank name.
    /// </summary>
    public static string Shorten(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var label = string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return label.Length <= MaxLength ? label : label[..(MaxLength - 1)].TrimEnd() + "…";
    }
}
