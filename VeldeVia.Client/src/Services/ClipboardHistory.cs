using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VeldeVia.Client.Services;

/// <summary>
/// One clipboard copy, kept for the paste window to offer again.
/// </summary>
public sealed record ClipboardHistoryEntry(string Text, DateTime CopiedUtc);

/// <summary>
/// The ring the paste window reads from. Deliberately free of WPF and of
/// the recorder's Win32 plumbing, so the ordering and duplicate rules can be
/// checked without a clipboard.
/// </summary>
public sealed class ClipboardHistoryRing
{
    /// <summary>How many copies are offered. The window says so too.</summary>
    public const int Capacity = 25;

    /// <summary>
    /// Longest single copy kept, in characters - enough for any command or
    /// link somebody meant to reuse, small enough that 25 of them do not
    /// hold large blobs.
    /// </summary>
    public const int MaxEntryChars = 32 * 1024;

    /// <summary>
    /// Index 0 is the newest. After every Add the count is at most Capacity.
    /// </summary>
    private readonly List<ClipboardHistoryEntry> _entries = new();

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ClipboardHistoryEntry> Entries => _entries;

    public event Action? Changed;

    /// <summary>
    /// Records a copy, newest first. A copy already in the ring moves to
    /// the front instead of appearing twice - copying the same URL three
    /// times should put it on top once, not twice. Returns false when
    /// nothing was recorded (blank, or too large to be a thing to paste).
    /// </summary>
    public bool Add(string text, DateTime nowUtc)
    {
        // Length counts UTF-16 chars: 32768 is kept, 32769 is refused.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxEntryChars)
            return false;

        // Ordinal comparison: texts differing only in case or whitespace are separate entries.
        var existing = _entries.FindIndex(e => string.Equals(e.Text, text, StringComparison.Ordinal));
        // The front entry keeps its original copy time.
        if (existing == 0)
            return true; // already newest; nothing changes and nobody is told
        if (existing > 0)
            _entries.RemoveAt(existing);

        // A moved repeat gets the new time, not its old one.
        _entries.Insert(0, new ClipboardHistoryEntry(text, nowUtc));
        // Add grows the list by at most one, so this drops only the oldest, e.g. the 26th.
        if (_entries.Count > Capacity)
            _entries.RemoveRange(Capacity, _entries.Count - Capacity);

        Changed?.Invoke();
        return true;
    }

    public void Clear()
    {
        if (_entries.Count == 0)
            return;
        _entries.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Takes one entry out of the ring.
    /// <para><b>Why this exists.</b> The history holds what was copied and
    /// nothing of which application it came from, so a copied token or command
    /// stays until it is evicted or the toggle is turned off. Without this a
    /// single accidental copy could only be answered by losing all 25.</para>
    /// <para>Matches by value - text and time of the copy. The ring holds a
    /// text once (a repeat copy moves rather than duplicates), so there is at
    /// most one match.</para></summary>
    public bool Remove(ClipboardHistoryEntry entry)
    {
        // Record equality: text and time must both match, so an entry whose time changed after a
        // repeat copy no longer matches.
        if (!_entries.Remove(entry))
            return false;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Replaces the ring with previously persisted entries, taken in the
    /// order given so a reload keeps its newest-first arrangement. Blank,
    /// over-long and repeated entries are dropped, and no more than
    /// <see cref="Capacity"/> are kept.
    /// </summary>
    public void Restore(IEnumerable<ClipboardHistoryEntry> entries)
    {
        // Changed fires even when nothing valid was restored.
        _entries.Clear();
        foreach (var entry in entries)
        {
            // Checked before filtering; once 25 are accepted, the rest are not looked at.
            if (_entries.Count == Capacity)
                break;
            if (string.IsNullOrWhiteSpace(entry.Text) || entry.Text.Length > MaxEntryChars)
                continue;
            // The first occurrence wins, with its own time.
            if (_entries.Exists(e => string.Equals(e.Text, entry.Text, StringComparison.Ordinal)))
                continue;
            _entries.Add(entry);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// A copy is one line in the paste window however long it is - the
    /// window holds the content, not the row. Whitespace is run together so
    /// a copy that began with blank lines does not show as an empty row.
    /// </summary>
    public static string Preview(string text, int max = 120)
    {
        // With the default max of 120 a long copy gives 119 chars plus the ellipsis, 120 in all.
        // max must be at least 1, or the slice throws.
        var oneLine = Regex.Replace(text.Trim(), @"\s+", " ");
        return oneLine.Length > max ? oneLine[..(max - 1)] + "…" : oneLine;
    }
}

/// <summary>
/// The rule that keeps a password manager's copy out of the list, kept as a
/// pure function so it can be tested without a clipboard - the same provision
/// <see cref="ClipboardHistoryRing"/> makes for its own ordering rules.
/// </summary>
public static class ClipboardHistoryExclusion
{
    /// <summary>
    /// A copy is skipped when it opts out of monitoring, carries the
    /// clipboard-viewer ignore marker, or - as 1Password and Bitwarden do
    /// for secrets - is marked with <c>CanIncludeInClipboardHistory = 0</c>,
    /// the instruction a clipboard-history tool is expected to honour.
    /// This is about WHAT the clipboard marks as safe to keep, not about
    /// WHICH application copied, which <see cref="ClipboardHistoryRecorder"/>
    /// does not record.
    /// </summary>
    public static bool ShouldSkip(bool excludeFromMonitoring, bool viewerIgnore, uint? canIncludeInHistory)
        => excludeFromMonitoring || viewerIgnore || canIncludeInHistory == 0;
}
