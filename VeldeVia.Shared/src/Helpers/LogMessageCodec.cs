using System;
using System.Collections.Generic;
using System.Text;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// Non-lossy log compaction: warm message templates are replaced by a short code whose definition
/// ("log-code T00042 = Sent keyframe seq {Seq} bytes={Bytes}") is returned as a legend line on the code's
/// first emit. The caller's <b>already-formatted</b> message is matched against cached literal runs
/// (no regex per entry), and a reader gets the exact same text back by re-substituting the values into
/// the legend's template. Every value is preserved verbatim; entries whose shape doesn't fit (template
/// seen fewer than <see cref="CodeAfter"/> times, malformed template, mismatching message) are written
/// as normal text — decode degrades, it never loses.
/// </summary>
public sealed class LogMessageCodec
{
    /// <summary>Code a template only after it has been *seen* this many times, so a one-shot string
    /// (version banner, run ids, paths) is never coded.</summary>
    public const int CodeAfter = 4;
    /// <summary>Hard cap on distinct templates tracked; past it new templates simply stay literal —
    /// bounded memory even on a pathological emitter.</summary>
    public const int MaxTemplates = 512;
    /// <summary>Coded-line field separator (TAB). Values containing it are never coded, so no escaping
    /// is needed.</summary>
    public const char ValueSeparator = '\t';

    private readonly Dictionary<string, Template> _templates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _byCode = new(StringComparer.Ordinal);

    /// <summary>Start a fresh stream (a new file whose legend a reader can rely on): all codes and
    /// template hit counts are discarded, so each template must warm up again and re-emits its
    /// legend.</summary>
    public void Reset()
    {
        // Both maps are cleared together so that no code stays claimed by a template whose count
        // has been discarded.
        _templates.Clear();
        _byCode.Clear();
    }

    /// <summary>Stable 5-hex-digit code for a template (FNV-1a + fold; independent of insertion order so
    /// a regenerated legend is byte-identical, collisions are handled by the caller).</summary>
    public static string CodeFor(string template)
    {
        uint h = 2166136261;
        foreach (var ch in template)
        {
            // Both bytes of each UTF-16 char are hashed, low byte first, so characters above 0xFF
            // still affect the code.
            h = (h ^ (byte)(ch & 0xff)) * 16777619;
            h = (h ^ (byte)(ch >> 8)) * 16777619;
        }
        // The high 12 bits are XORed into the low 20 and the rest is masked off. The result is at
        // most 0xFFFFF, which always prints as exactly 5 hex digits after "T".
        var folded = (h ^ (h >> 20)) & 0xFFFFF;
        return "T" + folded.ToString("X5");
    }

    /// <summary>
    /// Encode one formatted line against its template. Returns false when the line must be written as
    /// ordinary text (template not yet warm, template/formatted mismatch, or code collision).
    /// When <paramref name="legend"/> is non-null it MUST be written as its own line before the coded
    /// line (it is non-null exactly once per code, on first emit — and again after a Reset).
    /// </summary>
    public bool TryEncode(string template, string formatted, out string coded, out string? legend)
    {
        coded = string.Empty;
        legend = null;
        if (string.IsNullOrEmpty(template))
        {
            return false;
        }

        if (!_templates.TryGetValue(template, out var t))
        {
            // Past the cap a template is never stored, so its count never grows and it stays
            // literal until Reset.
            if (_templates.Count >= MaxTemplates)
            {
                return false;
            }

            t = new Template();
            _templates[template] = t;
        }

        // A template is counted even when the line later fails to split, so the warm-up tracks how
        // often the template is seen, not how often it is coded.
        t.Count++;
        if (t.Count < CodeAfter)
        {
            return false;
        }

        // A code is assigned once per template. A malformed or colliding template leaves Code null
        // and is checked again on its next use.
        if (t.Code is null)
        {
            var literals = SplitLiterals(template);
            if (literals is null)
            {
                return false;
            }

            var code = CodeFor(template);
            // The first template to claim a code keeps it until Reset, so a given code always
            // decodes with one template.
            if (_byCode.TryGetValue(code, out var owner) &&
                !string.Equals(owner, template, StringComparison.Ordinal))
            {
                return false; // FNV-1a 20-bit collision: this template stays literal.
            }

            t.Literals = literals;
            t.Code = code;
            _byCode[code] = template;
            // The legend is set before the formatted line is split. If that split fails, the
            // legend is still returned together with false.
            legend = "log-code " + t.Code + " = " + template;
        }

        if (!TrySplit(formatted, t.Literals!, out var values))
        {
            return false;
        }

        // For the example template, "Sent keyframe seq 7 bytes=1200" is encoded as the code, TAB,
        // "7", TAB, "1200".
        var sb = new StringBuilder(t.Code!);
        foreach (var v in values)
        {
            sb.Append(ValueSeparator);
            sb.Append(v);
        }

        coded = sb.ToString();
        return true;
    }

    /// <summary>Split a message-template into its literal runs (the {Name} holes become boundaries).
    /// Null for a template with brace escapes, stray braces or adjacent holes — such a template is never
    /// codeable and stays verbatim.</summary>
    internal static string[]? SplitLiterals(string template)
    {
        var literals = new List<string>();
        var cur = new StringBuilder();
        for (var i = 0; i < template.Length; i++)
        {
            var ch = template[i];
            if (ch == '}')
            {
                return null; // unescaped close brace without its open: malformed
            }

            if (ch != '{')
            {
                cur.Append(ch);
                continue;
            }

            if (i + 1 < template.Length && template[i + 1] == '{')
            {
                return null; // brace escape: keep the line verbatim
            }

            // The hole name is never checked. Anything between the braces, up to the first '}', is
            // skipped as a placeholder.
            var close = template.IndexOf('}', i + 1);
            if (close < 0)
            {
                return null;
            }

            // A hole with no literal between it and the previous one has no boundary to split the
            // two values on.
            if (literals.Count > 0 && cur.Length == 0)
            {
                return null; // two holes adjacent: Decode would be ambiguous — template stays literal
            }

            // The literal before the first hole may be empty. Example: "Sent keyframe seq {Seq}
            // bytes={Bytes}" gives ["Sent keyframe seq ", " bytes=", ""].
            literals.Add(cur.ToString());
            cur.Clear();
            i = close; // loop's i++ lands just past the hole
        }

        literals.Add(cur.ToString());
        return literals.ToArray();
    }

    /// <summary>Recover the values of a message formatted from <paramref name="literals"/>'s template,
    /// or fail (never guess): every literal run in order, values contain no TAB/newline, and
    /// re-concatenation reproduces <paramref name="formatted"/> exactly. Callers fall back to the
    /// verbatim line on false.</summary>
    internal static bool TrySplit(string formatted, string[] literals, out List<string> values)
    {
        values = new List<string>(Math.Max(0, literals.Length - 1));
        // A single literal means the template has no holes. No values are recovered and the coded
        // line is just the code.
        if (literals.Length == 1)
        {
            // No holes: the message IS the template.
            return string.Equals(formatted, literals[0], StringComparison.Ordinal);
        }

        if (!formatted.StartsWith(literals[0], StringComparison.Ordinal))
        {
            return false;
        }

        var at = literals[0].Length;
        for (var i = 1; i < literals.Length - 1; i++)
        {
            // Each middle literal is matched at its first occurrence after the previous value, so
            // a value runs up to the nearest following copy of the next literal.
            var next = formatted.IndexOf(literals[i], at, StringComparison.Ordinal);
            if (next < 0)
            {
                return false;
            }

            values.Add(formatted[at..next]);
            at = next + literals[i].Length;
        }

        var suffix = literals[^1];
        var end = formatted.Length - suffix.Length;
        // Checking end < at stops the suffix from overlapping text already consumed by the prefix
        // or a middle literal, which would otherwise give a negative-length last value.
        if (end < at || !formatted.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        values.Add(formatted[at..end]);

        foreach (var v in values)
        {
            // A TAB in a value would shift the fields on decode, and a newline would break the
            // line-per-entry layout. Either one keeps the entry literal.
            if (v.IndexOf(ValueSeparator) >= 0 || v.IndexOf('\n') >= 0)
            {
                return false;
            }
        }

        // Full reconstruction: rebuild the message from its literal runs + the values and require the
        // exact same rendering back.
        var sb = new StringBuilder(formatted.Length);
        // Literals always outnumber values by one, so each value goes after its literal and the
        // final suffix gets nothing after it.
        for (var i = 0; i < literals.Length; i++)
        {
            sb.Append(literals[i]);
            if (i < values.Count)
            {
                sb.Append(values[i]);
            }
        }

        return string.Equals(sb.ToString(), formatted, StringComparison.Ordinal);
    }

    /// <summary>Decode one coded line back to the exact formatted message, given its template (tools,
    /// tests). Returns the line unchanged when its field count doesn't fit the template.</summary>
    public static string Decode(string coded, string template)
    {
        var literals = SplitLiterals(template);
        if (literals is null)
        {
            return coded;
        }

        var fields = coded.Split(ValueSeparator);
        // fields[0] is the code itself, so the remaining fields must match the number of holes
        // exactly.
        if (fields.Length - 1 != literals.Length - 1)
        {
            return coded;
        }

        var sb = new StringBuilder();
        for (var i = 0; i < literals.Length; i++)
        {
            sb.Append(literals[i]);
            if (i + 1 < fields.Length)
            {
                // The code field is skipped. Value i+1 follows literal i, and nothing follows the
                // last literal.
                sb.Append(fields[i + 1]);
            }
        }

        return sb.ToString();
    }

    private sealed class Template
    {
        public int Count;
        public string? Code;
        public string[]? Literals;
    }
}
