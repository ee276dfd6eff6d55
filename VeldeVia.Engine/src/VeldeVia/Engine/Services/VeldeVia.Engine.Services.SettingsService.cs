using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Models;

namespace VeldeVia.Engine.Services;

public class SettingsService
{
    private static string DefaultSettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VeldeVia", "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _settingsPath;
    private readonly ILogger? _logger;
    private readonly bool _protectSecrets;
    private bool _lastLoadWasCorrupt;
    private int? _lastWriteFingerprint;

    private VeldeViaSettings _current = NewDefaults();

    /// <summary>
    /// <paramref name="settingsPath"/>: the settings file. Left null, the file is the
    /// user's settings under ApplicationData and the secrets inside it are protected on
    /// disk. An explicit path gets the file verbatim.
    /// <paramref name="protectSecrets"/> overrides that default either way.
    /// </summary>
    public SettingsService(string? settingsPath = null, ILogger? logger = null, bool? protectSecrets = null)
    {
        _settingsPath = settingsPath ?? DefaultSettingsPath();
        _logger = logger;
        // An explicit path turns protection off unless protectSecrets says otherwise. A test file
        // can then hold plain secrets while the default user file holds protected ones.
        _protectSecrets = protectSecrets ?? settingsPath is null;
    }

    /// <summary>
    /// Converts the secret fields of the freshly loaded model from their disk form to
    /// plain text. When the file content matches the last recorded fingerprint, a
    /// declined unprotect is not logged again.
    /// </summary>
    private void PostLoadHostSecrets(string rawFileContent)
    {
        if (!_protectSecrets) return;

        // When the fingerprint matches, the file is the one this service last wrote or loaded. The
        // logger is dropped so a repeated decline is not logged on every reload. On the first load
        // there is no fingerprint yet, so declines are logged.
        var loggingUserFacingDecline = _lastWriteFingerprint is { } w
            && w == rawFileContent.GetHashCode(StringComparison.Ordinal) ? null : _logger;
        _current.UnattendedPassword = UserSecret.Unprotect(_current.UnattendedPassword, loggingUserFacingDecline, "The unattended password");
        // Null from Unprotect is turned into an empty string, because HostKeySecret is kept
        // non-null here. UnattendedPassword may stay null.
        _current.HostKeySecret = UserSecret.Unprotect(_current.HostKeySecret, loggingUserFacingDecline, "The host key") ?? string.Empty;
    }

    /// <summary>
    /// The disk form of the host's secrets: the unattended password and the host key are
    /// protected before they are written. Works on a COPY - the callers are the write paths
    /// and must not mutate the in-memory object.
    /// </summary>
    private VeldeViaSettings PreWriteHostSecrets(VeldeViaSettings source)
    {
        if (!_protectSecrets) return source;

        // Round-tripping through JSON gives a copy that does not share the in-memory object.
        // Protecting in place would leave _current holding the disk form of the secrets after a
        // save.
        var json = JsonSerializer.Serialize(source, JsonOptions);
        var copy = JsonSerializer.Deserialize<VeldeViaSettings>(json, JsonOptions);
        if (copy is null)
        {
            _logger?.LogWarning("Could not copy the settings to encrypt them for storage; writing them as they are. The secrets in {Path} will be in plain text.", _settingsPath);
            // Returning the source keeps the save going with plain secrets rather than failing it.
            return source;
        }

        copy.UnattendedPassword = UserSecret.Protect(copy.UnattendedPassword, _logger, "the unattended password");
        copy.HostKeySecret = UserSecret.Protect(copy.HostKeySecret, _logger, "the host key") ?? string.Empty;
        return copy;
    }

    public VeldeViaSettings Current => _current;
    public string SettingsPath => _settingsPath;

    /// <summary>
    /// True when the most recent <see cref="Load"/> could not parse the settings file
    /// and reset it to defaults (it was quarantined to <c>settings.corrupt-*.json</c>
    /// rather than overwritten). The user's preferences are lost. A UI shell
    /// should say so when the user next opens Settings. Reset by every <see cref="Load"/>.
    /// </summary>
    public bool LastLoadWasCorrupt
    {
        get => _lastLoadWasCorrupt;
        private set => _lastLoadWasCorrupt = value;
    }

    /// <summary>
    /// Raised with the exception message (never a path or the settings content) when
    /// <see cref="Save"/> fails. The model still holds the changes but nothing has reached
    /// disk; <see cref="Save"/> already logs the detail and returns false. A UI shell
    /// should show this.
    /// </summary>
    public event Action<string>? SaveFailed;


    /// <summary>
    /// Every migration flag starts true, so a first run or a reset to defaults never applies a
    /// legacy migration. A loaded file is only migrated where its flag is false or absent.
    /// </summary>
    private static VeldeViaSettings NewDefaults() => new()
    {
        // Fresh installs have nothing legacy to migrate.
        MaxFrameRateDefaultRaisedMigrated = true,
        MaxFrameRateDefaultLoweredTo24Migrated = true,
        MaxFrameRateDefaultRaisedTo30At3526Migrated = true,
        DesktopDuplicationDefaultOnMigrated = true,
        RemoteControlDefaultsOnMigrated = true,
        ConnectionApprovalDefaultOnMigrated = true,
        ClipboardHistoryDefaultOnMigrated = true,
    };

    public void Load()
    {
        // This is cleared first so that every return path, including first run and read errors,
        // reports only this load.
        LastLoadWasCorrupt = false;

        try
        {
            if (!File.Exists(_settingsPath))
            {
                _logger?.LogInformation("No settings file at {Path} — starting from defaults (first run)", _settingsPath);
                _current = NewDefaults();
                return;
            }

            var json = File.ReadAllText(_settingsPath);
            var loaded = JsonSerializer.Deserialize<VeldeViaSettings>(json, JsonOptions);
            if (loaded is not null)
            {
                _current = loaded;
                // This runs before the migrations, because each migration Save passes through
                // PreWriteHostSecrets. That needs plain text in _current, or already-protected
                // values would be protected again.
                PostLoadHostSecrets(json);

                // One-time migrations of legacy defaults. Each runs once, is marked done and saved.
                if (!_current.MaxFrameRateDefaultRaisedMigrated)
                {
                    // Only the legacy values 16 and 24 are raised. A value the user chose stays as
                    // it is, but the flag is still set so the check never runs again.
                    if (_current.MaxFrameRate == 16 || _current.MaxFrameRate == 24)
                    {
                        var was = _current.MaxFrameRate;
                        _current.MaxFrameRate = 30;
                        _logger?.LogInformation("Settings migration: max frame rate raised {Was} -> 30 fps (a legacy default; the agent now captures via Desktop Duplication and the pipeline has headroom well above the old cap). Change it in Settings if you prefer a different ceiling.", was);
                    }
                    _current.MaxFrameRateDefaultRaisedMigrated = true;
                    // Each migration saves on its own, so a failure later in the chain still
                    // leaves the earlier flags on disk. Several migrations can cost several writes
                    // in one load.
                    Save();
                }

                // The three frame-rate migrations run in order. A file carrying none of the flags
                // goes 16 to 30, then 30 to 24, then 24 to 30, and ends at 30.
                if (!_current.MaxFrameRateDefaultLoweredTo24Migrated)
                {
                    if (_current.MaxFrameRate == 30)
                    {
                        _current.MaxFrameRate = 24;
                        _logger?.LogInformation("Settings migration: max frame rate lowered 30 -> 24 fps (30 was the old default and is not producible - screen capture supplies ~16-22 frames/s - and asking for frames that never arrive is paid for in picture sharpness, not just smoothness). Set it back in Settings if you deliberately want 30.");
                    }
                    _current.MaxFrameRateDefaultLoweredTo24Migrated = true;
                    Save();
                }

                if (!_current.MaxFrameRateDefaultRaisedTo30At3526Migrated)
                {
                    if (_current.MaxFrameRate == 24)
                    {
                        _current.MaxFrameRate = 30;
                        _logger?.LogInformation("Settings migration: max frame rate raised 24 -> 30 fps (24 was the default; the encoder is now told the delivered rate, so the higher ceiling costs no sharpness on a host that cannot reach it). Edit MaxFrameRate in {Path} to set a different ceiling.", _settingsPath);
                    }
                    _current.MaxFrameRateDefaultRaisedTo30At3526Migrated = true;
                    Save();
                }

                if (!_current.DesktopDuplicationDefaultOnMigrated)
                {
                    if (!_current.UseDesktopDuplication)
                    {
                        _current.UseDesktopDuplication = true;
                        _logger?.LogInformation("Settings migration: Desktop Duplication capture turned ON (it was off by default in every build before 3.2.12; the GDI blit supplies only ~16 frames/s, which cannot reach the 24 fps ask and costs picture sharpness). Set UseDesktopDuplication to false in the settings file to pin capture back to GDI.");
                    }
                    _current.DesktopDuplicationDefaultOnMigrated = true;
                    Save();
                }

                // Remote control of the app's own windows: both flags are raised together.
                if (!_current.RemoteControlDefaultsOnMigrated)
                {
                    var raisedApp = !_current.AllowRemoteAppControl;
                    var raisedPanel = !_current.AllowRemoteViewerPanelControl;
                    // Both flags are set together, even when only one was off. The log notes which
                    // one was raised.
                    if (raisedApp || raisedPanel)
                    {
                        _current.AllowRemoteAppControl = true;
                        _current.AllowRemoteViewerPanelControl = true;
                        _logger?.LogInformation("Settings migration: remote control of this app's own windows turned ON (app={App}, viewers panel={Panel}); both were off by default in every build before 3.2.35. A viewer can now operate the VeldeVia window and the viewers dock. The session keyboard/mouse toggles and the disconnect controls are NOT affected - those are protected unconditionally and cannot be reached by remote input whatever these settings say. Turn either off in Settings to restore the old boundary.",
                            raisedApp ? "raised" : "already on", raisedPanel ? "raised" : "already on");
                    }
                    _current.RemoteControlDefaultsOnMigrated = true;
                    Save();
                }

                // Only marks the settings; the stored approval value is left as it is.
                if (!_current.ConnectionApprovalDefaultOnMigrated)
                {
                    _current.ConnectionApprovalDefaultOnMigrated = true;
                    Save();
                }

                // Migration of the clipboard HISTORY default.
                if (!_current.ClipboardHistoryDefaultOnMigrated)
                {
                    if (!_current.ClipboardHistoryEnabled)
                    {
                        _current.ClipboardHistoryEnabled = true;
                        _logger?.LogInformation("Settings migration: clipboard history turned ON (default since 3.5.30). Text copied on this computer is kept, encrypted for this Windows account, for the Ctrl + right-click paste menu; copies marked private by password managers are never kept. Turn it off in Settings; that choice is then permanent.");
                    }
                    _current.ClipboardHistoryDefaultOnMigrated = true;
                    Save();
                }

                // The fingerprint comes from the text read before the migrations, not from what
                // the migration saves wrote. string.GetHashCode is randomised per process, so it
                // only compares within one run.
                var fingerprint = json.GetHashCode(StringComparison.Ordinal);
                var firstLoad = _lastWriteFingerprint is null;
                // A reload counts as changed on disk only when the text differs from the last
                // load. Save does not update the fingerprint, so a reload after this service's own
                // save also shows as a change.
                var externallyChanged = !firstLoad && _lastWriteFingerprint != fingerprint;
                _lastWriteFingerprint = fingerprint;
                if (firstLoad)
                {
                    _logger?.LogInformation("Settings loaded from {Path}", _settingsPath);
                }
                else if (externallyChanged)
                {
                    _logger?.LogInformation("Settings changed on disk and were reloaded from {Path}", _settingsPath);
                }

                // A configured frame ceiling outside the supported range is clamped; the file is left as it is.
                var configuredFrameRate = _current.MaxFrameRate;
                var effectiveFrameRate = global::Signaling.ScreenCaptureService.ClampFps(configuredFrameRate);
                // The clamp warning is logged only on the first load or after a change on disk, so
                // repeated reloads of the same out-of-range file stay quiet. _current keeps the
                // configured value; only the log shows the clamped one.
                if ((firstLoad || externallyChanged) && effectiveFrameRate != configuredFrameRate)
                {
                    _logger?.LogWarning(
                        "Settings file asks for a maximum frame rate of {Configured} fps, which is outside the supported range {Min}-{Max}; using {Usable} fps instead. The file is left as it is - edit MaxFrameRate in {Path} to change it. There is no longer a control for this in Settings, and 24 is the default.",
                        configuredFrameRate, 8, global::IceCandidates.FrameRate.FpsTiers[0], effectiveFrameRate, _settingsPath);
                }
            }
            else
            {
                // Deserialised to null (empty file or a JSON null literal).
                QuarantineCorruptFile("the file deserialized to null");
                // Empty content can reach here without a JsonException, so it is quarantined the
                // same way as a parse error.
                _current = NewDefaults();
            }
        }
        catch (JsonException ex)
        {
            QuarantineCorruptFile(ex.Message);
            _current = NewDefaults();
        }
        catch (Exception ex)
        {
            // Read failures such as access denied or a locked file are not quarantined. The file
            // may be valid, so it stays in place and only this session uses defaults.
            _logger?.LogError(ex, "Could not read settings from {Path} — using defaults for this session, file left untouched", _settingsPath);
            _current = NewDefaults();
        }
    }

    /// <summary>
    /// Writes the current settings to disk. Never throws: returns true on success,
    /// false when the file could not be written (full disk, access denied, ...) - that
    /// is logged, and the message is offered to <see cref="SaveFailed"/> for a
    /// UI shell to show. Write-then-rename, with the rename retried. Should a save throw,
    /// the temp file is deleted rather than orphaned.
    /// </summary>
    public bool Save()
    {
        string? tempPath = null;
        try
        {
            // The null-forgiving operator assumes _settingsPath has a directory part. A bare root
            // path would throw here and be reported as a failed save.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            var json = JsonSerializer.Serialize(PreWriteHostSecrets(_current), JsonOptions);
            // There is one fixed temp name per settings path. Two saves at the same time would
            // share it.
            tempPath = _settingsPath + ".tmp";
            WriteAtomic(json, tempPath);
            // Once the rename succeeds, the temp file no longer exists under that name. Clearing
            // it stops the finally block from deleting anything.
            tempPath = null;
            _logger?.LogDebug("Settings saved to {Path}", _settingsPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save settings to {Path}", _settingsPath);
            // Subscribers get only ex.Message. An exception thrown by a subscriber would escape
            // Save, despite the never-throws contract above.
            SaveFailed?.Invoke(ex.Message);
            return false;
        }
        finally
        {
            if (tempPath is not null)
            {
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                    // Best effort; nothing reads *.tmp.
                }
            }
        }
    }

    /// <summary>
    /// Write-then-rename with bounded retries for <see cref="IOException"/> — an
    /// external holder (antivirus or indexer) making the rename fail transiently.
    /// Backoff 15/30/45/60 ms; attempt 5 lets the exception propagate into
    /// <see cref="Save"/>'s handler.
    /// </summary>
    private void WriteAtomic(string json, string tempPath)
    {
        const int maxAttempts = 5;
        const int backoffStepMs = 15;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The temp file is rewritten on every attempt, so a retry never renames a partly
                // written file.
                File.WriteAllText(tempPath, json);
                if (File.Exists(_settingsPath))
                    File.Replace(tempPath, _settingsPath, destinationBackupFileName: null);
                else
                    File.Move(tempPath, _settingsPath);
                if (attempt > 1)
                    _logger?.LogWarning("Settings save to {Path} needed {Attempt} attempts - the file was held by another process (antivirus or a search indexer is the usual cause). The settings ARE saved; if this appears on every save, that scanner is the thing to look at.", _settingsPath, attempt);
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                // The sleep grows linearly: 15, 30, 45, then 60 ms, so at most 150 ms is spent
                // waiting before the last attempt.
                Thread.Sleep(backoffStepMs * attempt);
            }
        }
    }

    /// <summary>
    /// Moves an unreadable settings file aside to <c>settings.corrupt-{timestamp}.json</c>
    /// and sets <see cref="LastLoadWasCorrupt"/>, rather than overwriting it on the next
    /// save - the file may be the user's recoverable record and may help diagnose the cause.
    /// </summary>
    private void QuarantineCorruptFile(string reason)
    {
        LastLoadWasCorrupt = true;

        // The stamp is UTC so that a local clock rewind cannot repeat it.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssZ");
        var quarantinePath = Path.Combine(
            Path.GetDirectoryName(_settingsPath)!,
            $"settings.corrupt-{stamp}.json");
        try
        {
            // This assumes the settings file still exists. If the move fails, the corrupt file
            // stays where it is and the next Save overwrites it.
            File.Move(_settingsPath, quarantinePath);
            _logger?.LogWarning("Settings file at {Path} could not be parsed ({Reason}) — it has been moved to {Quarantined} and defaults are in effect. This is what a settings reset looks like; the usual cause is the process being killed during a save.",
                _settingsPath, reason, quarantinePath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Settings file at {Path} could not be parsed ({Reason}) and could not be moved aside; defaults are in effect", _settingsPath, reason);
        }
    }
}
