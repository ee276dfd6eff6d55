using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;

namespace VeldeVia.Client.Services;

/// <summary>
/// Reads and writes the machine-wide settings that Windows Unattended Access is
/// built on — <c>AllowUnattendedAccess</c> and <c>AllowInputWhenSignedOut</c> in
/// the settings file under ProgramData.
///
/// Those two decide what happens when nobody is signed in to the PC, so they
/// have to be editable once someone is: a machine that has crashed to the
/// lock screen cannot be fixed by being remote-controlled. They live in
/// ProgramData because the service reads the file as LocalSystem and must not
/// be able to write it — so writing them needs Administrator, and the only way
/// to do that from a signed-in, non-elevated session is UAC. The message says
/// so, because a prompt that appears for no stated reason looks like malware.
///
/// They are deliberately NOT per-user: the service can only read one copy of
/// the file, and this is the copy it is reading right now.
/// </summary>
public sealed class MachineSettingsService
{
    private readonly ILogger<MachineSettingsService> _logger;
    private readonly ServiceControlClient _control;

    public MachineSettingsService(ILogger<MachineSettingsService> logger, ServiceControlClient control)
    { _logger = logger; _control = control; }

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VeldeVia", "settings.json");

    /// <summary>The machine-wide Wake-on-LAN switch and allowed viewer list, as the service reads them.</summary>
    public (bool AllowWakeOnLan, string AllowedViewerIds) ReadMachineWakeOnLan()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return (false, string.Empty);
            var root = JsonNode.Parse(File.ReadAllText(SettingsPath))?.AsObject();
            if (root is null) return (false, string.Empty);
            // GetValue<bool> throws if the value is not a bool. The catch below turns that into
            // "off, any viewer".
            var allow = root.TryGetPropertyValue("AllowWakeOnLan", out var a) && a is not null && a.GetValue<bool>();
            var ids = new System.Collections.Generic.List<string>();
            if (root.TryGetPropertyValue("WakeOnLanAllowedViewerIds", out var b) && b is JsonArray arr)
                foreach (var node in arr)
                {
                    var v = node?.GetValue<string>();
                    // Blank entries are dropped, so a list holding only blanks formats the same as
                    // an empty one.
                    if (!string.IsNullOrWhiteSpace(v)) ids.Add(v!);
                }
            return (allow, VeldeVia.Engine.Services.WakeOnLanPolicy.FormatList(ids));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the machine Wake-on-LAN settings for comparison");
            return (false, string.Empty);
        }
    }

    /// <summary>The settings that live in the shared file the service also reads.</summary>
    public static readonly IReadOnlyList<(string Name, string Label, bool Default)> HostSettings =
    [
        (nameof(VeldeViaSettings.ShowSharedPointers),              "Show everyone's pointer", false),
        (nameof(VeldeViaSettings.AllowViewerRecording),            "Let viewers record or take screenshots", true),
        (nameof(VeldeViaSettings.AllowRemoteKeyboardInput),        "Let viewers use the keyboard", true),
        (nameof(VeldeViaSettings.AllowRemoteMouseInput),           "Let viewers use the mouse", true),
        (nameof(VeldeViaSettings.AllowRemoteAppControl),           "Let viewers use the VeldeVia app", true),
        (nameof(VeldeViaSettings.AllowRemoteViewerPanelControl),   "Let viewers use the viewers panel", true),
        (nameof(VeldeViaSettings.AllowViewerMonitorSwitch),        "Let viewers switch monitors", true),
    ];

    /// <summary>
    /// Which of the shared machine settings this session's own file holds differently from the copy the service is actually using.
    /// An empty result means there is nothing to warn about.
    /// </summary>
    public IReadOnlyList<MachineDivergence> FindDivergences(VeldeViaSettings user)
    {
        var found = new List<MachineDivergence>();
        // When the service is not installed, or it has no file, there is no copy to diverge from,
        // so the list comes back empty and no warning is shown.
        if (user is null || !IsServiceInstalled || !File.Exists(SettingsPath)) return found;

        (var machineAllow, var machineIds) = ReadMachineWakeOnLan();
        if (machineAllow != user.AllowWakeOnLan)
            found.Add(new MachineDivergence("Allow others to wake this computer",
                machineAllow ? "on for the service" : "off for the service"));
        // Both sides are normalised through the same list formatter and compared without regard to
        // case, so order, spacing or case differences do not count as divergence. An empty machine
        // list means any viewer may wake the computer.
        if (!string.Equals(NormalizeViewerIds(machineIds), NormalizeViewerIds(user.WakeOnLanAllowedViewerIds), StringComparison.OrdinalIgnoreCase))
            found.Add(new MachineDivergence("Viewers allowed to wake this computer",
                machineIds.Length == 0 ? "any viewer, for the service" : machineIds));

        foreach (var (property, label, fallback) in HostSettings)
        {
            if (property == nameof(VeldeViaSettings.ShowSharedPointers)) continue;   // a per-user need — there is no service copy of it
            // This reads the user's value by property name, so every entry in HostSettings must
            // name a bool property of VeldeViaSettings. If a name does not match,
            // GetProperty returns null and the dereference throws.
            var mine = (bool)(typeof(VeldeViaSettings).GetProperty(property)!.GetValue(user) ?? false);
            var machine = Read(property, fallback);
            if (machine != mine)
                found.Add(new MachineDivergence(label, machine ? "on for the service" : "off for the service"));
        }

        var machineMonitor = ReadString("PreferredCaptureMonitor", string.Empty);
        // A null monitor on the user's side counts as empty, which means the primary display, so
        // the two match when neither side names a display.
        if (!string.Equals(machineMonitor, user.PreferredCaptureMonitor ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            found.Add(new MachineDivergence("Display to share",
                machineMonitor.Length == 0 ? "the primary display" : machineMonitor));

        return found;
    }

    /// <summary>One machine setting whose value in the service's copy differs from this session's own.</summary>
    public readonly record struct MachineDivergence(string Setting, string ServiceValue);

    /// <summary>A machine setting given as a string — a display name — rather than a flag.</summary>
    public string ReadString(string name, string fallback)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return fallback;
            if (JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject root
                && root[name] is JsonValue v && v.TryGetValue<string>(out var s))
                return s ?? fallback;
            return fallback;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read machine setting {Name} from {Path}", name, SettingsPath);
            return fallback;
        }
    }

    public Task<ControlStatus> GetServiceStatusAsync(CancellationToken ct = default) => _control.GetStatusAsync(ct);

    /// <summary>Whether the <c>VeldeVia.Service</c> Windows service is installed on this machine.</summary>
    public bool IsServiceInstalled => ServiceExePath is not null;

    /// <summary>Whether the machine-wide settings file holds an unattended password the service can use once nobody is signed in.</summary>
    public bool IsUnattendedPasswordSet
    {
        get
        {
            try
            {
                var info = new FileInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VeldeVia", "unattended.secret"));
                // Only the presence of a non-empty file is checked here. Its contents are never
                // read or validated.
                return info.Exists && info.Length > 0;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not check whether a machine unattended password is set");
                return false;
            }
        }
    }

    public bool WillServiceHostAfterSignOut
    {
        get
        {
            try
            {
                if (!IsServiceInstalled) return false;
                // When the key is missing, the default from a new settings object is used, so this
                // check tracks whatever VeldeViaSettings treats as its default.
                if (!Read("AllowUnattendedAccess", new VeldeViaSettings().AllowUnattendedAccess)) return false;
                return IsUnattendedPasswordSet;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not determine whether the service will host after sign-out");
                return false;
            }
        }
    }

    /// <summary>
    /// Reading needs no elevation — only writing does. Returns the fallback when
    /// the file or the value is missing or cannot be read.
    /// </summary>
    public bool Read(string name, bool fallback)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return fallback;
            if (JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject root
                && root[name] is JsonValue v && v.TryGetValue<bool>(out var b))
                return b;
            return fallback;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read machine setting {Name} from {Path}", name, SettingsPath);
            return fallback;
        }
    }

    /// <summary>Apply the two machine settings, preferring the service's own control port.</summary>
    public async Task<MachineWriteResult> TryApplyAsync(
        bool unattended, bool inputWhenSignedOut,
        bool changeUnattended, bool changeInput, bool changePassword,
        string? password,
        bool allowWakeOnLan = false, string? settingsFile = null)
    {
        // The unattended password, the master switch, and Wake-on-LAN's own settings go
        // through the elevated helper, all in one invocation.
        if (changeUnattended || changePassword || settingsFile is not null)
        {
            // Both unattended flags are always sent together, even when only one of them changed,
            // so the helper writes a complete and consistent pair in one run.
            var assignments = new List<(string, bool)>
            {
                ("AllowUnattendedAccess", unattended),
                ("AllowInputWhenSignedOut", inputWhenSignedOut),
            };
            if (settingsFile is not null)
                assignments.Add(("AllowWakeOnLan", allowWakeOnLan));
            return TryWrite(changePassword, password, settingsFile, assignments.ToArray());
        }

        // Nothing changed, so the method reports success without contacting the service or raising
        // a prompt.
        if (!changeInput) return MachineWriteResult.Applied;

        // Input-only changes try the control pipe first, so the common case needs no UAC prompt.
        var (ok, error) = await _control.SetSettingAsync("AllowInputWhenSignedOut", inputWhenSignedOut);
        if (ok) return MachineWriteResult.Applied;

        // The pipe refused it — most often a service binary that predates the control port.
        // Fall back to elevation: the box already warns that the
        // prompt appears, and the alternative is a control that cannot take effect until
        // someone reinstalls by hand.
        _logger.LogInformation("Control pipe declined the change ({Error}); falling back to elevation.", error);
        return TryWrite(false, null, null, ("AllowInputWhenSignedOut", inputWhenSignedOut));
    }

    /// <summary>
    /// Turn the helper's exit code into the reason shown to the user.
    /// A declined prompt, a service that is not installed, and a write that was
    /// refused rightly read as different problems — lumping them together is how a
    /// UAC prompt ends up looking like malware.
    /// </summary>
    public static MachineWriteOutcome ClassifyExitCode(int exitCode) => exitCode switch
    {
        0 => MachineWriteOutcome.Applied,
        1 => MachineWriteOutcome.WriteFailed,
        2 => MachineWriteOutcome.Rejected,
        3 => MachineWriteOutcome.PasswordUnreadable,
        _ => MachineWriteOutcome.Failed,
    };

    public static string DescribeFailure(MachineWriteResult result, bool passwordInvolved) => result.Outcome switch
    {
        MachineWriteOutcome.Cancelled =>
            "Unattended access applies to the whole computer and needs administrator approval, so "
            + (passwordInvolved ? "those settings — including the unattended password this computer uses while nobody is signed in — were not changed. " : "those settings were not changed. "),
        MachineWriteOutcome.ServiceNotInstalled =>
            "The VeldeVia Windows service is not installed, so "
            + (passwordInvolved ? "those settings — including the unattended password this computer uses while nobody is signed in — were not changed. " : "those settings were not changed. "),
        // A refusal by the service, rather than a request that cannot be made.
        MachineWriteOutcome.Rejected or MachineWriteOutcome.PasswordUnreadable when passwordInvolved =>
            "The password could not be applied:" + (!string.IsNullOrWhiteSpace(result.Reason) ? " " + result.Reason.Trim() : " the service refused it.")
            + " The machine settings were not changed. ",
        MachineWriteOutcome.WriteFailed =>
            "Windows refused to write this computer's settings, so "
            + (passwordInvolved ? "those settings — including the unattended password this computer uses while nobody is signed in — were not changed. " : "those settings were not changed. ")
            + (!string.IsNullOrWhiteSpace(result.Reason) ? $"({result.Reason.Trim()}) " : string.Empty),
        _ =>
            "The service could not apply the change, so "
            + (passwordInvolved ? "those settings — including the unattended password this computer uses while nobody is signed in — were not changed. " : "those settings were not changed. ")
            + (!string.IsNullOrWhiteSpace(result.Reason) ? $"({result.Reason.Trim()}) " : string.Empty),
    };

    /// <summary>
    /// Apply the given settings through the service's own control port — no UAC
    /// prompt. Any the service declines are written the elevated way. Returns
    /// whether everything was applied.
    /// </summary>
    public async Task<bool> TryApplyHostSettingsAsync(IReadOnlyList<(string Name, bool Value)> settings)
    {
        var declined = new List<(string, bool)>();
        foreach (var (name, value) in settings)
        {
            var (ok, error) = await _control.SetSettingAsync(name, value);
            if (!ok)
            {
                _logger.LogInformation("Control pipe declined {Name} ({Error}); falling back to elevation.", name, error);
                declined.Add((name, value));
            }
        }

        // Everything the pipe accepted needs no prompt. Only the declined settings go to the
        // helper, and they all go in one run.
        if (declined.Count == 0) return true;

        // A service build that predates the control port declines every setting,
        // so whatever it declined is written the elevated way.
        return TryWrite(false, null, null, declined.ToArray()).Ok;
    }

    internal static string NormalizeViewerIds(object? ids)
        => WakeOnLanPolicy.FormatList(ids is IEnumerable<string> list ? list : WakeOnLanPolicy.ParseList(ids as string));

    /// <summary>
    /// Write the given settings into the file the service actually reads.
    ///
    /// Reports Cancelled if the user declines the prompt, and ServiceNotInstalled
    /// if the service is not in a folder this app can locate. Never throws.
    ///
    /// Multiple assignments go through the service in a single invocation, so a
    /// failure (or a declined prompt) can never leave one machine setting changed
    /// while another in the same save was not — everything applies, or nothing
    /// does.
    /// </summary>
    public MachineWriteResult TryWrite(
        bool passwordChanged, string? unattendedPassword,
        string? wakeOnLanSource,
        params (string Name, bool Value)[] assignments)
    {
        var serviceExe = ServiceExePath;
        if (serviceExe is null)
        {
            _logger.LogWarning("Cannot change machine settings: the VeldeVia service is not installed.");
            return new MachineWriteResult(MachineWriteOutcome.ServiceNotInstalled);
        }

        // Each elevated run gets its own result file. The exit code alone is not
        // enough — a service binary that predates the helper mode may do something
        // else entirely, and "the service could not be updated" is a poor answer
        // to give someone about a prompt they just watched appear.
        var runId = Guid.NewGuid();
        string? passwordFile = null;

        try
        {
            // bool.ToString gives "True" or "False", so it is lowercased to produce name=true or
            // name=false. Names are not quoted, so they must not contain spaces.
            var settings = string.Join(' ', assignments.Select(a => $"{a.Name}={a.Value.ToString().ToLowerInvariant()}"));
            var arguments = $"--set-machine-setting {settings} --run-id={runId:N}";

            if (passwordChanged)
            {
                // The secret never goes on the command line: that is visible, to any
                // other process running as the same user, through WMI or Task
                // Manager, for the life of the elevated process. It goes in a file
                // only this user, Administrators and SYSTEM can read, which the
                // helper removes as soon as it has it.
                passwordFile = WriteOneShotPasswordFile(unattendedPassword);
                // The path sits under LocalApplicationData, which can contain spaces, so it is
                // wrapped in quotes.
                arguments += $" --unattended-password-file=\"{passwordFile}\"";
            }

            // An empty source adds no --wol-allow-from argument. AllowWakeOnLan is still assigned
            // whenever the source is not null, even when it is empty.
            if (!string.IsNullOrEmpty(wakeOnLanSource))
                arguments += $" --wol-allow-from={QuoteArgument(wakeOnLanSource)}";

            var psi = new ProcessStartInfo(serviceExe, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var process = Process.Start(psi);
            // Process.Start can return null with ShellExecute. That case is reported as Failed
            // rather than being treated as success.
            if (process is null) return new MachineWriteResult(MachineWriteOutcome.Failed);
            // The wait is capped at 15 seconds. If the helper is still running after that, the
            // exit code is taken as -1, which ClassifyExitCode maps to Failed. The helper keeps
            // running and may still apply the change later.
            process.WaitForExit(15000);

            var exited = process.HasExited ? process.ExitCode : -1;
            var outcome = ClassifyExitCode(exited);
            // The result file is read whatever the exit code, so a helper that failed can still
            // give the user its own reason.
            var reason = ReadHelperResult(runId);

            if (outcome != MachineWriteOutcome.Applied)
                _logger.LogWarning("Machine settings write exited with {Code}: {Reason}",
                    exited, reason ?? "(the helper recorded no reason)");
            else if (passwordChanged)
                // The value itself is written nowhere near the log.
                _logger.LogInformation("Machine settings applied, including the unattended password ({Change})",
                    string.IsNullOrEmpty(unattendedPassword) ? "removed" : "set");
            return new MachineWriteResult(outcome, reason);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            _logger.LogInformation("Machine settings change cancelled at the elevation prompt");
            return new MachineWriteResult(MachineWriteOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply machine settings");
            return new MachineWriteResult(MachineWriteOutcome.Failed, ex.Message);
        }
        finally
        {
            // The service deletes it once it has it — this only matters when the
            // helper never ran, which is the case it has to cover.
            if (passwordFile is not null)
            {
                // This still runs if the helper already deleted the file. Deleting a path that
                // does not exist does not throw, so only real failures are logged.
                try { File.Delete(passwordFile); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not delete the one-shot password file"); }
            }
        }
    }

    /// <summary>Quote a value as a single command-line argument, so it cannot add arguments of its own.</summary>
    private static string QuoteArgument(string value)
    {
        // The value is always wrapped in quotes, even when it is empty or has no spaces, so it
        // stays a single argument.
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            // A quote needs every backslash before it doubled plus one more to escape it, so two
            // backslashes followed by a quote become five backslashes and an escaped quote.
            // Backslashes before any other character stay literal and are copied as they are.
            sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(ch);
        }
        // Backslashes that end the value are doubled so the closing quote stays a real delimiter.
        // For example, a value ending in one backslash ends in two backslashes followed by the
        // quote.
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Write the one-shot file the helper hands to the service, readable only by
    /// this user, Administrators and SYSTEM.
    /// </summary>
    private static string WriteOneShotPasswordFile(string? password)
    {
        var clientDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VeldeVia", "elevation");
        Directory.CreateDirectory(clientDataRoot);

        var path = Path.Combine(clientDataRoot, $"ss-unattended-{Guid.NewGuid():N}.json");

        var security = new System.Security.AccessControl.FileSecurity();
        // This turns off inheritance from the folder, so only the three rules added below grant
        // any access to the file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        var recipients = new[]
        {
            me,
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
        };
        foreach (var sid in recipients)
        {
            // This guards against a null SID from the current identity, so the file gets the other
            // two rules rather than a rule with no principal.
            if (sid is null) continue;
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
        }

        var payload = new JsonObject
        {
            ["UnattendedPassword"] = string.IsNullOrEmpty(password) ? null : JsonValue.Create(password),
        };
        var body = System.Text.Encoding.UTF8.GetBytes(
            payload.ToJsonString());

        // CreateNew throws if the name already exists, so an existing file is never reused. The
        // protected ACL is applied when the file is created, so there is no moment when the file
        // holds the secret under inherited permissions.
        using (var stream = new FileInfo(path).Create(FileMode.CreateNew,
                   System.Security.AccessControl.FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
        {
            stream.Write(body, 0, body.Length);
        }

        // This clears the UTF-8 copy of the secret once it is written. The managed string and the
        // JsonObject are not cleared by this line.
        Array.Clear(body);
        return path;
    }

    /// <summary>
    /// Read the result the helper wrote, if any. First line is the outcome, the
    /// rest is the reason shown to the user.
    /// </summary>
    private string? ReadHelperResult(Guid runId)
    {
        try
        {
            var resultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VeldeVia", "logs",
                $"machine-settings-{runId:N}.result");

            if (!File.Exists(resultPath)) return null;

            var lines = File.ReadAllLines(resultPath);
            // The first line, the outcome, is skipped. Only the non-blank lines after it are
            // joined into the reason, so a file with just an outcome line gives null.
            var reason = string.Join(" ", lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0));
            return reason.Length == 0 ? null : reason;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the machine settings helper's result");
            return null;
        }
    }

    /// <summary>
    /// The service executable, constrained to the same physical folder as this UI executable — the
    /// only install shape that has the service at all. Owned here, not in the UI, because settings
    /// code must never reach a type that lives in the executable (CONTRIBUTING.md).
    /// </summary>
    private static string? ServiceExePath
    {
        get
        {
            // A per-user install never has the machine service beside it, so it is not probed at all.
            if (InstallLayout.IsPerUser) return null;

            var baseDirectory = AppContext.BaseDirectory;

            var candidates = new[]
            {
                Path.Combine(baseDirectory, "Service", "VeldeVia.Service.exe"),
                Path.Combine(baseDirectory, "VeldeVia.Service.exe"),
            };

            foreach (var c in candidates)
                if (File.Exists(c)) return Path.GetFullPath(c);

            return null;
        }
    }

    /// <summary>Outcome of an elevated machine-settings write — drives what the user is told.</summary>
    public enum MachineWriteOutcome
    {
        Applied,
        Cancelled,
        ServiceNotInstalled,
        /// <summary>The service considered the request and refused it.</summary>
        Rejected,
        /// <summary>The service could not read the password file it was handed.</summary>
        PasswordUnreadable,
        WriteFailed,
        Failed,
    }

    /// <param name="Reason">User-facing detail, already safe to show. Null when applied.</param>
    public readonly record struct MachineWriteResult(MachineWriteOutcome Outcome, string? Reason = null)
    {
        public bool Ok => Outcome == MachineWriteOutcome.Applied;
        public static MachineWriteResult Applied => new(MachineWriteOutcome.Applied);
    }
}
