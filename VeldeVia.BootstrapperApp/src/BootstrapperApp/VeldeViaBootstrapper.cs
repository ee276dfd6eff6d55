using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using VeldeVia.Shared.Helpers;
using WixToolset.BootstrapperApplicationApi;

namespace VeldeVia.BootstrapperApp;

/// <summary>
/// The setup program the install engine runs: decides what the one setup does for whoever runs it,
/// drives <see cref="MainWindow"/>, and plans and applies the VeldeVia package.
/// </summary>
public sealed class VeldeViaBootstrapper : BootstrapperApplication
{
    /// <summary>MSI's "fatal error during installation", for a full setup that could not be started.</summary>
    private const int ErrorInstallFailure = 1603;

    private IEngine _engine = null!;
    private IBootstrapperCommand _command = null!;
    private IReadOnlyDictionary<string, string> _options = new Dictionary<string, string>();
    private MainWindow? _window;
    private IntPtr _hwnd;
    private LaunchAction _action;
    private bool _silent;
    private bool _perUser;
    private bool _forMeInstalled;
    private bool _sendLog;
    private bool _launch;
    private bool _removeData;
    private string _installFolder = string.Empty;
    /// <summary>Closing before anything ran is the person declining.</summary>
    private int _exitCode = OneSetup.ErrorInstallUserExit;
    private int _closed;

    private static string MachineFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallChoices.InstallFolderName);

    protected override void OnCreate(CreateEventArgs args)
    {
        _engine = args.Engine;
        _command = args.Command;
        _options = args.Command.ParseCommandLine().Variables;
        _silent = _command.Display is Display.None or Display.Passive;
        DetectPackageComplete += (_, e) => _forMeInstalled |=
            e.PackageId == InstallProgressModel.MainPackageId && e.State == PackageState.Present;
        DetectComplete += (_, e) => OnDetected(e.Status);
        PlanMsiPackage += (_, e) =>
        {
            if (InstallChoices.ForceFileOverwrite(e.PackageId, _action == LaunchAction.Uninstall))
            {
                e.FileVersioning = BOOTSTRAPPER_MSI_FILE_VERSIONING.All;
            }
        };
        PlanComplete += (_, e) =>
        {
            if (e.Status < 0)
            {
                Finish(e.Status);
                return;
            }

            _engine.Apply(_hwnd);
        };
        CacheBegin += (_, _) => Progress((m, t) => m.CacheStarted(t));
        ExecutePackageBegin += (_, e) =>
        {
            Detail($"{_action}: {e.PackageId} started.");
            Progress((m, t) => m.PackageStarted(e.PackageId, t));
        };
        ExecuteProgress += (_, e) => Progress((m, t) => m.PackageProgress(e.PackageId, e.ProgressPercentage, t));
        ExecutePackageComplete += (_, e) =>
        {
            Detail($"{_action}: {e.PackageId} finished (0x{e.Status:X8}).");
            Progress((m, t) => m.PackageCompleted(e.PackageId, t));
        };
        ExecuteComplete += (_, _) => Progress((m, t) => m.Finishing(t));
        ApplyComplete += (_, e) => Finish(e.Status);
    }

    /// <summary>Main's thread is MTA, so the window gets its own STA thread and dispatcher.</summary>
    protected override void Run()
    {
        if (_command.Display != Display.None)
        {
            using var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                try
                {
                    _window = new MainWindow(this);
                    _window.Show();
                    _hwnd = new WindowInteropHelper(_window).Handle;
                }
                finally
                {
                    shown.Set();
                }

                Dispatcher.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.Wait();
        }

        _engine.Detect();
    }

    /// <summary>Ends the window and the run with the exit code reached so far.</summary>
    public void CloseUi()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }

        _window?.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        _engine.Quit(_exitCode);
    }

    public async void UpdateMachineInstall()
    {
        var code = await RunFullSetupAsync(false, null, null);
        if (OneSetup.Succeeded(code))
        {
            _exitCode = code;
            Ui(w => w.ShowResult(true, "VeldeVia is updated for everyone on this computer."));
            return;
        }

        Ui(w => w.ShowMachineUpdateProblem(Refused(code)
            ? "The update needs administrator permission, which was not given."
            : $"The update did not finish (exit code {code})."));
    }

    public async void InstallForEveryone(bool sendLog, bool desktopShortcut) =>
        EveryoneDone(await RunFullSetupAsync(false, desktopShortcut, sendLog));

    public void ConfirmUninstall(bool removeData)
    {
        _removeData = removeData;
        Plan(LaunchAction.Uninstall);
    }

    public void PlanAndInstall(bool sendLog, bool launch, bool desktopShortcut, string installPath)
    {
        _sendLog = sendLog;
        _launch = launch;
        _installFolder = string.IsNullOrWhiteSpace(installPath) ? InstallFolder() : installPath.Trim();
        _engine.SetVariableString("InstallFolder", _installFolder, false);
        _engine.SetVariableString("DesktopShortcut", desktopShortcut ? "1" : "0", false);
        Plan(LaunchAction.Install);
    }

    public void OpenMachineInstall()
    {
        Start(Path.Combine(MachineFolder, ProductBinaries.ClientExe));
        Quit(0);
    }

    private void OnDetected(int status)
    {
        if (status < 0)
        {
            Finish(status);
            return;
        }

        _perUser = InstallChoices.IsPerUserBundle(_engine.GetVariableString("PerUserInstall"));
        if (_command.Action == LaunchAction.Uninstall && !_silent)
        {
            Ui(w => w.OnUninstallConfirm(_perUser));
            return;
        }

        if (_command.Action != LaunchAction.Install)
        {
            var (title, stage) = _command.Action switch
            {
                LaunchAction.Uninstall => ("Uninstall VeldeVia", "Removing VeldeVia..."),
                LaunchAction.Repair => ("Repair VeldeVia", "Repairing VeldeVia..."),
                _ => ("Change VeldeVia", "Updating VeldeVia..."),
            };
            Ui(w => w.OnMaintenance(title, stage));
            Plan(_command.Action);
            return;
        }

        var installed = MachineInstallUpdate.InstalledVersion(MachineFolder);
        var setup = MachineInstallUpdate.ParseVersion(_engine.GetVariableString("WixBundleVersion"));
        var machine = MachineInstallUpdate.State(
            File.Exists(Path.Combine(MachineFolder, ProductBinaries.ClientExe)), installed, setup);
        var allUsers = Option("AllUsers") == "1";
        var route = OneSetup.Decide(_silent, Option("AutoInstall") == "1", _engine.GetVariableNumeric("Privileged") == 1,
            WindowsIdentity.GetCurrent().IsSystem, allUsers, _forMeInstalled, machine);
        _engine.Log(LogLevel.Standard, $"Setup route: {route} (all-users copy: {machine}).");

        var folder = InstallFolder();
        var shortcutExists = InstallChoices.DesktopShortcutFileNames.Any(name => File.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name)));
        // A fresh install makes the shortcut unless told otherwise; an update keeps what is there.
        var shortcut = InstallChoices.ResolveDesktopShortcut(Option("DesktopShortcut"), shortcutExists || !_forMeInstalled);
        var sendLog = Option("SendInstallLog") == "1";
        switch (route)
        {
            case OneSetup.Route.InstallForMe:
                Ui(w => w.OnAutoInstalling());
                // The automatic route shows "Start VeldeVia when setup finishes" ticked, and the client
                // that asked for it said it starts again by itself.
                PlanAndInstall(sendLog, !_silent, shortcut, folder);
                break;
            case OneSetup.Route.ChooseScope:
                Ui(w =>
                {
                    w.InstallPath = folder;
                    w.DesktopShortcutChecked = shortcut;
                    w.SendLogChecked = sendLog;
                    w.OnReadyToInstall(true, _forMeInstalled, allUsers);
                });
                break;
            case OneSetup.Route.RunFullSetup:
                Ui(w => w.OnAllUsersStarted());
                _ = RunFullSetupAsync(false, null, null).ContinueWith(t => EveryoneDone(t.Result), TaskScheduler.Default);
                break;
            case OneSetup.Route.RunFullSetupQuiet:
                _ = RunFullSetupAsync(true, null, null).ContinueWith(t => Quit(t.Result), TaskScheduler.Default);
                break;
            case OneSetup.Route.OfferMachineUpdate:
                Ui(w => w.OnMachineInstallOutdated(installed?.ToString() ?? "?", setup?.ToString() ?? "?"));
                break;
            case OneSetup.Route.OpenMachine:
                OpenMachineInstall();
                break;
            case OneSetup.Route.RefuseNotElevated:
                _engine.Log(LogLevel.Error, "Installing for everyone needs an elevated session.");
                Quit(OneSetup.ErrorElevationRequired);
                break;
            default:
                Quit(0);
                break;
        }
    }

    private void Plan(LaunchAction action)
    {
        _action = action;
        _engine.Plan(action);
    }

    /// <summary>The package's apply ended: clean up, launch, send the log, and report or quit.</summary>
    private void Finish(int status)
    {
        var success = OneSetup.Succeeded(status);
        _exitCode = status;
        _engine.Log(success ? LogLevel.Standard : LogLevel.Error, $"{_action} ended with 0x{status:X8}.");
        if (success && _action == LaunchAction.Uninstall && _removeData)
        {
            RemoveData(_perUser);
        }

        if (success && _launch)
        {
            Start(Path.Combine(_installFolder, ProductBinaries.ClientExe));
        }

        var sent = !success && (_sendLog || Option("SendInstallLog") == "1") && InstallLogUploader.Upload(
            _engine.GetVariableString("WixBundleLog"), status, Option("ServerBaseUrl"),
            _engine.GetVariableString("WixBundleVersion"));
        if (_window is null)
        {
            CloseUi();
            return;
        }

        var done = _action switch
        {
            LaunchAction.Uninstall => "VeldeVia has been removed.",
            LaunchAction.Repair => "VeldeVia has been repaired.",
            LaunchAction.Modify => "VeldeVia has been updated.",
            _ => "VeldeVia is installed.",
        };
        var failed = OneSetup.Declined(status) ? "Setup was cancelled." : $"Setup did not finish (error 0x{status:X8}).";
        Ui(w => w.ShowResult(success, success ? done : failed + (sent ? " The setup log was sent." : string.Empty)));
    }

    private void EveryoneDone(int code)
    {
        _exitCode = code;
        if (OneSetup.Succeeded(code))
        {
            Ui(w => w.ShowResult(true, "VeldeVia is installed for everyone on this computer."));
        }
        else if (Refused(code))
        {
            Ui(w => w.ShowScopeProblem(
                "Installing for everyone needs administrator permission, which was not given. You can install just for you."));
        }
        else
        {
            Ui(w => w.ShowResult(false, $"Setup for everyone did not finish (exit code {code})."));
        }
    }

    private static bool Refused(int code) => OneSetup.Declined(code) || code == OneSetup.ErrorElevationRequired;

    /// <summary>Runs the all-users setup beside this one; its exit code, or a failure when it could not start.</summary>
    private async Task<int> RunFullSetupAsync(bool quiet, bool? desktopShortcut, bool? sendInstallLog)
    {
        var path = OneSetup.FullSetupPath(_engine.GetVariableString("WixBundleOriginalSourceFolder"));
        if (path is null)
        {
            _engine.Log(LogLevel.Error, $"{OneSetup.FullSetupFileName} is not beside this setup.");
            return ErrorInstallFailure;
        }

        var arguments = OneSetup.Arguments(quiet, _options, desktopShortcut, sendInstallLog);
        return await OneSetup.RunAsync(path, arguments, message => _engine.Log(LogLevel.Standard, message))
            ?? ErrorInstallFailure;
    }

    private string InstallFolder()
    {
        var root = _perUser
            ? InstallChoices.PerUserProgramsRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var installed = _forMeInstalled ? _engine.GetVariableString("InstallFolder") : null;
        return InstallChoices.ResolveInstallFolder(Option("InstallFolder"), installed, root);
    }

    /// <summary>Deletes the saved settings and logs; removing a per-user copy keeps the machine's identity.</summary>
    private static void RemoveData(bool perUser)
    {
        foreach (var special in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            foreach (var name in new[] { ProductBinaries.DataFolder, ProductBinaries.LegacyDataFolder })
            {
                var root = Path.Combine(Environment.GetFolderPath(special), name);
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
                {
                    if (!InstallChoices.IsInsideFolder(file, root)
                        || (perUser && InstallChoices.IsMachineIdentityFile(Path.GetFileName(file))))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // A file in use stays; the rest is still removed.
                    }
                }
            }
        }
    }

    private void Quit(int exitCode)
    {
        _exitCode = exitCode;
        CloseUi();
    }

    private string? Option(string name) => _options.TryGetValue(name, out var value) ? value.Trim() : null;

    private void Start(string exe)
    {
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            _engine.Log(LogLevel.Error, $"Could not start {exe}: {e.Message}");
        }
    }

    private void Detail(string line)
    {
        _engine.Log(LogLevel.Standard, line);
        Ui(w => w.AppendDetail(line));
    }

    private void Progress(Action<InstallProgressModel, TimeSpan> change) => Ui(w => w.UpdateProgress(change));

    /// <summary>Runs on the window's thread; nothing without a window.</summary>
    private void Ui(Action<MainWindow> action)
    {
        var window = _window;
        if (window is not null && !window.Dispatcher.HasShutdownStarted)
        {
            window.Dispatcher.Invoke(() => action(window));
        }
    }
}
