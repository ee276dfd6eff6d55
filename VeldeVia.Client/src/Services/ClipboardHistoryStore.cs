using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.Services;

/// <summary>
/// Keeps the admin's copy history across relaunches.
/// </summary>
/// <remarks>
/// <para>
/// The history travels with the history button: off means off and nothing on disk, on
/// means a previous session's copies survive the next launch.
/// </para>
/// <para>
/// Changes that arrive within a second and a half of each other are written once, at the
/// end. The file is encrypted by <see cref="UserSecret"/> (its snippets may hold a password
/// or a token like any other copy). The target is replaced with a rename, and a failure to
/// write never costs a clipboard copy that is still held in memory.
/// </para>
/// </remarks>
public sealed class ClipboardHistoryStore : IDisposable
{
    /// <summary>
    /// The file inside the settings directory.
    /// </summary>
    public const string FileName = "clipboard-history.dat";

    /// <summary>
    /// The document's format version.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// The longest a copy waits to be written.
    /// </summary>
    public static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The format the document is written in: the copies under a version, camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ClipboardHistoryRing _ring;
    private readonly string _path;
    private readonly ILogger _logger;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _dirty;

    /// <summary>
    /// Binds the history to <paramref name="path"/>.
    /// </summary>
    /// <param name="ring">The ring whose changes are written.</param>
    /// <param name="path">The history file's path.</param>
    /// <param name="logger">The client's logger.</param>
    public ClipboardHistoryStore(
        ClipboardHistoryRing ring,
        string path,
        ILogger logger)
    {
        _ring = ring;
        _path = path;
        _logger = logger;
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = SaveDelay
        };
        _timer.Tick += (_, _) => Flush();
    }

    /// <summary>
    /// Renders a set of copies as the document that is saved.
    /// </summary>
    /// <param name="entries">The copies, newest first.</param>
    /// <returns>The JSON text.</returns>
    public static string Serialize(IReadOnlyList<ClipboardHistoryEntry> entries)
    {
        // The entries are copied into a new list, so the document holds the ring's contents as
        // they were at this call, whatever happens to the ring later.
        return JsonSerializer.Serialize(
            new Saved(FormatVersion, [.. entries]),
            Json);
    }

    /// <summary>
    /// Reads a document back into its copies.
    /// </summary>
    /// <param name="json">The JSON text.</param>
    /// <returns>
    /// The copies, newest first; an empty set for nothing readable.
    /// </returns>
    public static IReadOnlyList<ClipboardHistoryEntry> Deserialize(string json)
    {
        // An empty or blank file reads as no history rather than as a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json, Json);
            // Entries with no text are dropped, so a null Entries array, a null element or a
            // textless copy never reaches the ring.
            return saved?.Entries?.Where(e => e?.Text != null).ToList() ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an empty history; the caller's restore then starts
            // from nothing instead of failing the launch.
            return [];
        }
    }

    /// <summary>
    /// Restores the saved copies into the ring and keeps saving what it learns.
    /// </summary>
    /// <param name="historyEnabled">
    /// Whether the history button is on. Off, any previous file is forgotten and nothing
    /// is read back - the ring starts empty, as the button promises.
    /// </param>
    public void Load(bool historyEnabled)
    {
        if (!historyEnabled)
        {
            // With the button off, the file is removed even if it is readable, so a copy saved
            // under an earlier "on" never outlives the switch.
            Delete();
        }
        else if (File.Exists(_path))
        {
            try
            {
                var protectedText = File.ReadAllText(_path);

                // A file this account's key cannot open is discarded: the history comes
                // from this session's copies instead.
                var json = UserSecret.IsProtected(protectedText)
                    ? UserSecret.Unprotect(protectedText, _logger, "Clipboard history")
                    : null;
                if (json is null)
                {
                    _logger.LogInformation(
                        "Clipboard history: the saved file is not readable by this " +
                        "Windows account; discarded");
                    Delete();
                }
                else
                {
                    // Only reached with decrypted text; anything the parser rejects still restores
                    // an empty set.
                    var saved = Deserialize(json);
                    _ring.Restore(saved);
                    _logger.LogInformation(
                        "Clipboard history: {Count} saved copies restored",
                        _ring.Entries.Count);
                }
            }
            catch (Exception exc)
            {
                // A read or decrypt error leaves the file in place and the ring empty; the next
                // flush with entries replaces it.
                _logger.LogInformation(
                    exc,
                    "Clipboard history: the saved file could not be read; starting empty");
            }
        }

        // Subscribed only after the restore, so restoring saved copies does not mark the history
        // dirty and trigger an immediate rewrite.
        _ring.Changed += OnChanged;
    }

    private void OnChanged()
    {
        _dirty = true;

        // Restart the window: a copy storm becomes one write.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>
    /// Puts the history in its file now, if it has anything to put.
    /// </summary>
    /// <remarks>
    /// The copies travel encrypted (<see cref="UserSecret"/>) before the single write; the
    /// target is replaced with a rename, so a reader sees either the previous document or
    /// the new one. An empty ring deletes the file.
    /// </remarks>
    public void Flush()
    {
        // Stopped first so a flush called directly (Dispose, or a change arriving just after) does
        // not leave a pending tick that writes again.
        _timer.Stop();
        if (!_dirty)
        {
            return;
        }

        // Cleared before the write, so a failed write is not retried until the ring changes again.
        _dirty = false;

        // An empty ring leaves no file behind rather than an encrypted empty list.
        if (_ring.Entries.Count == 0)
        {
            Delete();
            return;
        }

        var protectedText = UserSecret.Protect(
            Serialize(_ring.Entries),
            _logger,
            "clipboard history");

        // Encryption unavailable: nothing is written - a plaintext copy of a copied
        // password would be strictly worse than no history file.
        if (!UserSecret.IsProtected(protectedText))
        {
            _logger.LogWarning(
                "Clipboard history: encryption failed, so it is not saved " +
                "(it stays in memory until exit)");
            // Any older encrypted file is removed too, so disk never holds a history older than
            // what is in memory.
            Delete();
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the target, in the same directory, so the move below is a rename over
            // the old file.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, protectedText);
            // overwrite: true replaces an existing history in one step; without it the move would
            // throw once the file exists.
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exc)
        {
            // A save failure only logs; the ring keeps its copies and the temporary file may
            // remain.
            _logger.LogInformation(exc, "Clipboard history: could not be saved");
        }
    }

    private void Delete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception exc)
        {
            _logger.LogInformation(
                exc, "Clipboard history: the saved file could not be removed");
        }
    }

    /// <summary>
    /// Writes what is left, if anything is.
    /// </summary>
    /// <remarks>
    /// Whatever entered the ring after the last flush is not dropped because the delay
    /// was still running.
    /// </remarks>
    public void Dispose()
    {
        // Unsubscribed before the final flush so no change can restart the timer after disposal.
        _ring.Changed -= OnChanged;
        Flush();
    }

    /// <summary>
    /// The document's root.
    /// </summary>
    /// <param name="V">The format version.</param>
    /// <param name="Entries">The copies, newest first.</param>
    private sealed record Saved(int V, List<ClipboardHistoryEntry> Entries);
}
