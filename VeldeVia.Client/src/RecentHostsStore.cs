using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VeldeVia.Client;

/// <summary>
/// Remembers the host IDs this client has connected to in recent-hosts.json,
/// newest first, deduplicated and capped.
/// <para>
/// Each entry is a <see cref="Models.RecentHostEntry"/>: the ID, an optional friendly name,
/// an optional MAC address and the optional remembered shared password. Legacy installs stored
/// a bare JSON array of ID strings. That shape still loads (each ID becomes a nameless entry)
/// and is rewritten as the new object shape straight away.
/// </para>
/// </summary>
public static class RecentHostsStore
{
    private static readonly string StoreDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "VeldeVia");
    private static readonly string StorePath = Path.Combine(StoreDir, "recent-hosts.json");
    private const int MaxEntries = 20;

    // A remembered host's MAC address is stored with its entry, in the normalised
    // form that WakeOnLan.NormalizeMac produces, so it can be used later to wake the host.

    /// <summary>Outcome of <see cref="SetMacAddress"/>. The caller never sees an exception.</summary>
    public enum MacSaveResult { Saved, Unchanged, NoSuchHost, Failed }

    /// <summary>
    /// Load persisted entries. Tolerant of a missing or corrupt file (a torn write
    /// from a crash must never block the client), and of the legacy bare-string
    /// shape. Stored IDs are normalised with SessionIdParser.Normalize so that they
    /// match the IDs the rest of the client works with.
    /// </summary>
    public static List<Models.RecentHostEntry> Load() => TryLoad() ?? [];

    /// <summary>
    /// <see cref="Load"/>, but null when the file could not be read, so a caller does not write an
    /// empty list back over the stored entries.
    /// </summary>
    private static List<Models.RecentHostEntry>? TryLoad()
    {
        try
        {
            if (!File.Exists(StorePath))
                return [];
            string json = File.ReadAllText(StorePath);

            // New shape first. A shape mismatch throws JsonException, in which case
            // the legacy shape is tried next.
            try
            {
                var objs = JsonSerializer.Deserialize<List<Models.RecentHostEntry>>(json);
                // An empty array of the new shape also lands here with Count 0 and falls through
                // to the legacy attempt, which finds nothing either, so the result is an empty
                // list. A bare string array throws JsonException on the line above instead.
                if (objs is { Count: > 0 })
                {
                    // Decrypt stored passwords so the rest of the app sees plaintext and the merge
                    // below round-trips. They are encrypted again when the list is saved.
                    foreach (var o in objs)
                        o.SavedPassword = Engine.Services.UserSecret.Unprotect(o.SavedPassword, null, "A remembered host password");

                    bool changed = false;
                    foreach (var o in objs)
                    {
                        // Legacy or hand-edited IDs may not be in normalised form. Any entry whose
                        // ID changes here is marked so the corrected list gets written back.
                        string clean = SanitizeId(o.Id);
                        if (clean != o.Id)
                        {
                            // The ID as it was stored becomes the entry's friendly name.
                            o.FriendlyName = o.Id;
                            // The stored spelling replaces any friendly name the entry already
                            // had. For example, " 123 456 " would keep that text as its name and
                            // get the normalised ID.
                            o.Id = clean;
                            changed = true;
                        }
                    }

                    int before = objs.Count;
                    // Deduplicate also drops blank IDs, so the count can fall even when no ID was
                    // rewritten.
                    objs = Deduplicate(objs);
                    // The file is written only when something actually changed, so a plain Load
                    // does not rewrite the file every time.
                    if (changed || objs.Count != before)
                    {
                        try { Persist(objs); }
                        catch (Exception) { /* non-fatal */ }
                    }

                    return objs;
                }
            }
            catch (JsonException) { /* not the new shape — try the legacy one */ }

            // Legacy shape: a bare array of ID strings.
            try
            {
                var legacy = JsonSerializer.Deserialize<List<string>>(json);
                if (legacy is { Count: > 0 })
                {
                    static Models.RecentHostEntry Wrap(string id) =>
                        new Models.RecentHostEntry { Id = SanitizeId(id) };
                    // Blank strings are dropped before wrapping, so an upgraded list never holds
                    // an empty ID from a blank legacy item.
                    var upgraded = legacy.Where(id => !string.IsNullOrWhiteSpace(id))
                                         .Select(Wrap).ToList();
                    // Upgrade the on-disk shape immediately so a client that never
                    // saves again still migrates.
                    try { Persist(upgraded); }
                    catch (Exception) { /* non-fatal */ }
                    return upgraded;
                }
            }
            catch (JsonException) { /* genuinely unrecognised — treat as empty */ }

            // This covers JSON that parses as neither shape, and a file holding the literal null.
            return [];
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Add (or refresh) an ID to the head of the list, with an optional friendly name.
    /// A non-null <paramref name="friendlyName"/> updates an existing entry's name too;
    /// pass <c>null</c> (the default) to merely record a connection without clobbering a
    /// previously-saved name. Re-adding an existing entry preserves the name it already had.
    /// </summary>
    public static void Add(string hostId, string? friendlyName = null)
    {
        try
        {
            hostId = SanitizeId(hostId);
            if (string.IsNullOrWhiteSpace(hostId)) return;

            // Load returns plaintext passwords. Persist encrypts them again, so carrying them over
            // below keeps them intact.
            var list = TryLoad();
            if (list is null) return;
            var existing = list.FirstOrDefault(e => e.Id == hostId);

            // Refreshing an entry builds a new object. Without carrying these values over, every
            // reconnect would wipe the remembered password and MAC.
            string? carriedPassword = null; // preserve a remembered password across a refresh
            string? carriedMac = null;      // and a remembered MAC
            if (existing is not null)
            {
                list.Remove(existing);
                // This applies only when the caller passed null. An explicit name, even a blank
                // one, replaces the old name.
                friendlyName ??= existing.FriendlyName; // recording a connection never erases the name
                carriedPassword = existing.SavedPassword;
                carriedMac = existing.MacAddress;
            }

            // The refreshed host goes to the head of the list, keeping it newest first.
            list.Insert(0, new Models.RecentHostEntry { Id = hostId, FriendlyName = friendlyName, SavedPassword = carriedPassword, MacAddress = carriedMac });
            // Trimming the tail drops the oldest hosts. With 20 stored and a new ID added, the
            // 21st, oldest, entry is lost.
            if (list.Count > MaxEntries)
                list = list.Take(MaxEntries).ToList();
            Persist(list);
        }
        catch (Exception) { /* non-fatal */ }
    }

    /// <summary>
    /// Set (or clear, when <paramref name="friendlyName"/> is null/blank) the friendly name of
    /// an existing recent entry, persisting immediately. No-op for an unknown ID. It never
    /// changes the entry's position or the host ID.
    /// </summary>
    public static void SetFriendlyName(string hostId, string? friendlyName)
    {
        try
        {
            hostId = SanitizeId(hostId);
            var list = Load();
            var entry = list.FirstOrDefault(e => e.Id == hostId);
            if (entry is null) return;
            // A blank name is stored as null rather than an empty string, so GetFriendlyName
            // reports it as no name.
            entry.FriendlyName = string.IsNullOrWhiteSpace(friendlyName) ? null : friendlyName.Trim();
            Persist(list);
        }
        catch (Exception) { /* non-fatal */ }
    }

    /// <summary>The friendly name for an ID, or null when the ID is unknown or has no name.</summary>
    public static string? GetFriendlyName(string hostId)
    {
        try
        {
            hostId = SanitizeId(hostId);
            var entry = Load().FirstOrDefault(e => e.Id == hostId);
            string? n = entry?.FriendlyName;
            return string.IsNullOrWhiteSpace(n) ? null : n.Trim();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Replace the entire stored list and persist it immediately. Non-fatal on any IO error.
    /// </summary>
    public static void SaveList(List<Models.RecentHostEntry> list)
    {
        try { Persist(list); }
        catch (Exception) { /* non-fatal */ }
    }

    /// <summary>
    /// Store (or clear, when <paramref name="password"/> is null/blank) the shared password
    /// remembered for a recent host, persisting immediately. No-op for an unknown ID.
    /// </summary>
    public static void SetSavedPassword(string hostId, string? password)
    {
        try
        {
            hostId = SanitizeId(hostId);
            var list = Load();
            var entry = list.FirstOrDefault(e => e.Id == hostId);
            if (entry is null) return;
            entry.SavedPassword = string.IsNullOrWhiteSpace(password) ? null : password.Trim();
            Persist(list);
        }
        catch (Exception) { /* non-fatal */ }
    }

    /// <summary>
    /// Store (or clear) the MAC address for a recent host, persisting immediately.
    /// Unlike the other setters this one can create the entry when the MAC is valid,
    /// so a host with no connection history still gets its MAC remembered. For an
    /// existing entry a MAC that does not normalise clears the stored one; an
    /// identical MAC writes nothing and reports <see cref="MacSaveResult.Unchanged"/>.
    /// </summary>
    public static MacSaveResult SetMacAddress(string hostId, string? mac)
    {
        try
        {
            hostId = SanitizeId(hostId);
            // A blank ID can never match an entry, so it reports NoSuchHost without loading the
            // file.
            if (string.IsNullOrWhiteSpace(hostId)) return MacSaveResult.NoSuchHost;

            var list = TryLoad();
            if (list is null) return MacSaveResult.Failed;
            var entry = list.FirstOrDefault(e => e.Id == hostId);
            // This is null when the MAC is missing or does not normalise. A null here clears an
            // existing entry's MAC below.
            string? norm = Services.WakeOnLan.NormalizeMac(mac);

            if (entry is null)
            {
                // No recent entry yet — create one so the MAC persists.
                if (norm is null) return MacSaveResult.NoSuchHost;
                // A host created this way counts as most recent and may push the oldest entry past
                // the cap.
                list.Insert(0, new Models.RecentHostEntry { Id = hostId, MacAddress = norm });
                if (list.Count > MaxEntries)
                    list = list.Take(MaxEntries).ToList();
                Persist(list);
                return MacSaveResult.Saved;
            }

            // This also covers both values being null, so clearing an already empty MAC writes
            // nothing.
            if (entry.MacAddress == norm) return MacSaveResult.Unchanged; // nothing changed — write nothing

            entry.MacAddress = norm;
            Persist(list);
            return MacSaveResult.Saved;
        }
        catch (Exception) { return MacSaveResult.Failed; }
    }

    /// <summary>
    /// Normalise a host ID for storage: trim it and run it through
    /// SessionIdParser.Normalize. A null or blank ID comes back as is (null becomes empty).
    /// </summary>
    private static string SanitizeId(string? raw)
    {
        // The null check keeps Trim and Normalize from ever seeing null, and callers can compare
        // the result without null checks.
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;
        return Services.SessionIdParser.Normalize(raw.Trim());
    }

    private static List<Models.RecentHostEntry> Deduplicate(List<Models.RecentHostEntry> list)
    {
        // An ordinal comparison is enough because IDs are already normalised by SanitizeId before
        // they get here.
        var seen = new Dictionary<string, Models.RecentHostEntry>(StringComparer.Ordinal);
        var result = new List<Models.RecentHostEntry>();
        foreach (var e in list)
        {
            // Blank IDs are discarded rather than kept as entries that no lookup could match.
            if (string.IsNullOrWhiteSpace(e.Id)) continue;
            if (!seen.TryGetValue(e.Id, out var existing))
            {
                // Because the list is newest first, the first occurrence of an ID is its most
                // recent position.
                seen[e.Id] = e;
                result.Add(e);
            }
            else
            {
                // Duplicate ID: keep the first (most recent) entry but preserve any
                // friendly name, saved password and MAC a later duplicate was the only one to carry.
                existing.FriendlyName ??= e.FriendlyName;
                // The ??= assignments fill only gaps, so a value on the newer entry is never
                // overwritten by an older duplicate.
                existing.SavedPassword ??= e.SavedPassword;
                existing.MacAddress ??= e.MacAddress;
            }
        }
        return result;
    }

    /// <summary>Copy of the list with SavedPassword encrypted for the current Windows user — the only
    /// shape that touches disk. The in-memory caller never sees ciphertext.</summary>
    internal static List<Models.RecentHostEntry> ProtectForDisk(List<Models.RecentHostEntry> list) =>
        list.Select(e => new Models.RecentHostEntry
        {
            Id = e.Id,
            FriendlyName = e.FriendlyName,
            MacAddress = e.MacAddress,
            SavedPassword = Engine.Services.UserSecret.Protect(e.SavedPassword, null, "a remembered host password"),
        }).ToList();

    private static void Persist(List<Models.RecentHostEntry> list)
    {
        // This directory is created on first save, and the call does nothing when it already
        // exists.
        Directory.CreateDirectory(StoreDir);
        // The whole file is rewritten each time. ProtectForDisk works on copies, so the caller's
        // list keeps plaintext passwords after saving.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(ProtectForDisk(list)));
    }
}
