using Microsoft.Extensions.Logging;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Models;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Services;
using VeldeVia.Client.Views;
using VeldeVia.Shared.Configuration;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Helpers;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursor = System.Windows.Input.Cursor;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPoint = System.Windows.Point;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfDataFormats = System.Windows.DataFormats;
using WpfTextDataFormat = System.Windows.TextDataFormat;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace VeldeVia.Client;

public partial class MainWindow
{
    private void CopyShareMessage()
    {
        if (string.IsNullOrWhiteSpace(hostCard.AppIdText)
            || string.IsNullOrWhiteSpace(hostCard.PasswordText))
        {
            _logger.LogWarning(
                "Copy ID and password declined: id present {HasId}, password present {HasPassword}",
                !string.IsNullOrWhiteSpace(hostCard.AppIdText),
                !string.IsNullOrWhiteSpace(hostCard.PasswordText));
            statusMessages.Warning("ID and password are not ready yet");
            return;
        }

        CopyToClipboard(hostCard.ShareMessage, "ID and password copied", "Failed to copy ID and password");
    }

    /// <summary>
    /// Puts text on the clipboard with one rescue for WPF's CLIPBRDN_CANTOPENCLIPBOARD (HRESULT 0x800401D0):
    /// Windows clipboard history, a clipboard manager or a half-open copy can hold the clipboard for a moment.
    /// A second attempt is made after a short wait; the holder is named in the log each time.
    /// </summary>
    private void CopyToClipboard(string text, string successMessage, string failureMessage)
    {
        // The loop runs at most twice: only the first attempt's COMException with
        // ClipboardCantOpen reaches the retry filter, so a second busy failure falls to the
        // general catch and ends the copy.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                WpfClipboard.SetText(text);
                _logger.LogInformation("{Message}{Retry}", successMessage, attempt > 1 ? " (on the second try)" : "");
                statusMessages.Info(successMessage);
                return;
            }
            catch (COMException ex) when (ex.HResult == ClipboardCantOpen && attempt == 1)
            {
                var holder = ClipboardHolder();
                // A CantOpen error can come after the text was already placed; checking the
                // contents avoids a second copy and a false failure report.
                if (ClipboardHolds(text))
                {
                    // Another program came in between opening the clipboard and the flush, so the flush failed,
                    // but the text is on the clipboard already: the copy did work.
                    _logger.LogInformation(
                        "{Message}, but the clipboard could not be flushed (held by {Holder}) - the text is on it for as long as VeldeVia runs (3.9.14)",
                        successMessage, holder);
                    statusMessages.Info(successMessage);
                    return;
                }

                _logger.LogWarning("Clipboard busy (held by {Holder}) - trying the copy once more (3.9.14)", holder);
                // The wait blocks the UI thread for 150 ms once at most; a longer wait here would
                // freeze the window.
                System.Threading.Thread.Sleep(150);
                continue;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message} (clipboard held by {Holder})", failureMessage, ClipboardHolder());
                statusMessages.Error(failureMessage);
            }

            // Reached only after the general catch, so any failure other than the first busy
            // clipboard ends the copy without retrying.
            return;
        }
    }

    private static bool ClipboardHolds(string text)
    {
        try
        {
            // Reading the clipboard can itself fail while another process holds it; any failure
            // counts as "not there", which leads to the retry.
            return WpfClipboard.ContainsText() && WpfClipboard.GetText() == text;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Names the process that has the clipboard open right now, for the log. Approximate by nature: it reports
    /// who holds it at the time we look, but "this app" answers whether it is us.
    /// </summary>
    private static string ClipboardHolder()
    {
        try
        {
            var hwnd = GetOpenClipboardWindow();
            if (hwnd == IntPtr.Zero)
                return "nobody now";

            GetWindowThreadProcessId(hwnd, out var pid);
            // Comparing with our own process ID tells a self-held clipboard apart from an outside
            // one, which matters when reading the log.
            if ((int)pid == Environment.ProcessId)
                return "this app";

            // The process can exit between the two calls; GetProcessById then throws and the name
            // falls back to "unknown".
            using var process = Process.GetProcessById((int)pid);
            return $"{process.ProcessName} (pid {pid})";
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    private async Task RefreshSessionPasswordAsync()
    {
        // The previous password is captured before anything changes so that every failure path can
        // put it back.
        var previous = _sessionPassword;
        var hosting = _hostSession.IsHosting;
        var serviceHosting = _lastServiceStatus?.Hosting ?? false;
        // The list of connected viewers is taken before the new password is registered, so only
        // viewers admitted under the old password are dropped, not anyone who joins afterwards.
        var watching = _lastViewers.Where(v => v.IsConnected).Select(v => v.ViewerId).ToList();

        // The new password is shown on the card straight away; if registration fails,
        // RestoreSessionPassword replaces it.
        var password = SessionPassword.Generate(6);
        _sessionPassword = password;
        hostCard.PasswordText = password;

        // With nothing hosting there is no server-side password to update, so the new value only
        // waits for the next start and no viewer is dropped.
        if (!hosting && !serviceHosting)
        {
            _logger.LogInformation("Session password regenerated while nothing is hosting; it takes effect when sharing starts");
            return;
        }

        _logger.LogInformation("Session password regenerated; registering it with the {Owner}",
            hosting ? "client's own host session" : "Windows service that owns this session");

        try
        {
            // The client's own host session takes precedence; the service is asked only when the
            // client is not hosting itself.
            if (hosting)
            {
                await _hostSession.UpdateSessionPasswordAsync(password);
            }
            else
            {
                // The service is already hosting, so the new password has to be registered with it.
                var (changed, error) = await _services.ServiceControl.SetSessionPasswordAsync(password);
                if (!changed)
                {
                    // A refusal from the service does not throw, so it is turned into the same
                    // restore path as an exception.
                    RestoreSessionPassword(previous, error ?? "the service would not accept the new password");
                    return;
                }
            }

            _logger.LogInformation("New session password is registered with the server; it applies to the next viewer join and the previous password no longer authenticates");

            // The new password only gates new joins, so everyone already connected has to be dropped here.
            foreach (var viewerId in watching)
                DisconnectViewerRouted(viewerId, "password reset");

            if (watching.Count > 0)
                _logger.LogInformation("Password reset disconnected {Count} viewer(s) admitted under the previous password (F3)", watching.Count);

            statusMessages.Info(watching.Count > 0 ? $"New password active - {watching.Count} viewer(s) disconnected" : "New password active");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update session password on server");
            RestoreSessionPassword(previous, "the server could not be reached");
        }
    }

    /// <summary>
    /// The value being thrown away is never passed to the logger; only the reason is logged.
    /// </summary>
    private void RestoreSessionPassword(string previous, string why)
    {
        // The server still holds the previous password, so putting it back keeps the card honest. The value
        // that was shown for a moment is deliberately not logged.
        _sessionPassword = previous;
        hostCard.PasswordText = previous;
        _logger.LogError("The session password was NOT changed ({Why}). The previous password is still the one the server will accept, and has been put back on the host card - do not read out the value that was briefly shown", why);
        statusMessages.Error("Password unchanged (" + why + ") - the previous password still works");
    }

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var code = txtSessionCode.Text;
            if (!string.IsNullOrEmpty(code))
            {
                WpfClipboard.SetText(code);
                statusMessages.Info("Session code copied");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy session code");
        }
    }

    private async void BtnUpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        var update = _updateInfo;
        // The two flags stop a second click while a download or a launch is still running.
        if (update is null || _updateDownloading || _updateLaunching)
            return;

        // Without a download candidate the only thing offered is the downloads page in the
        // browser.
        if (!_services.Updates.HasDownloadCandidate(update))
        {
            OpenDownloadsPage();
            return;
        }

        // The first click only downloads; the installer is started by a later click, once the path
        // is set.
        if (_updateInstallerPath is null)
        {
            await DownloadUpdateAsync();
            return;
        }

        // Never launch over an installation already in progress.
        var busy = await Task.Run(() => InstallInProgress.Detect(includeCompanionClient: true));
        if (busy is not null)
        {
            _logger.LogInformation("Update not started: an installation is already in progress ({Reason})", busy);
            WpfMessageBox.Show(
                "A VeldeVia update is already being installed on this computer.\n\n"
                + "Please wait for it to finish - its setup window may be behind other windows or minimised "
                + "on the taskbar. VeldeVia starts again by itself when it is done.",
                "Update in progress",
                WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }

        // The person can still decline here when live sessions would be cut off by the install.
        if (!ConfirmInstallOver(DescribeLiveSessions()))
            return;

        // The path is copied into a local before the await so the lambda uses the value that was
        // checked.
        var installerPath = _updateInstallerPath;

        // Two clicks arriving before the shutdown below finishes would each start the installer.
        _updateLaunching = true;
        bool started;
        try
        {
            started = await Task.Run(() => _services.Updates.LaunchInstaller(installerPath));
        }
        finally
        {
            // The flag is cleared in finally so that a throwing launch does not lock the button
            // for good.
            _updateLaunching = false;
        }

        if (!started)
        {
            WpfMessageBox.Show(
                $"The update installer could not be started. It has been downloaded to:\n\n{installerPath}\n\nYou can run it from there.",
                "Update",
                WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            return;
        }

        _logger.LogInformation("Update installer started — closing the client so it can be replaced");
        // _isClosing is set before Shutdown so the closing code can tell an intentional exit apart
        // from a normal close.
        _isClosing = true;
        WpfApplication.Current.Shutdown();
    }

    private void BtnEnableFullControl_Click(object sender, RoutedEventArgs e)
    {
        _ = EnableFullControlAsync("host panel");
    }

    /// <summary>
    /// Offers the full-control (machine-wide) VeldeVia. With a package shipped in this installation the
    /// explanation window handles it; otherwise, after confirmation, the installer is downloaded and started.
    /// </summary>
    private async Task EnableFullControlAsync(string from, string? reason = null)
    {
        // This check comes before the _fullInstallRunning check, so clicking again while the
        // window is open brings that window to the front instead of doing nothing.
        if (_fullControlWindow is not null)
        {
            // Already on screen - one prompt at a time, never stacked.
            _fullControlWindow.Activate();
            return;
        }

        if (_fullInstallRunning)
            return;

        // Only the client's own host session is counted; the number is used for the warning in the
        // confirmation text.
        var connected = _hostSession.IsHosting ? _hostSession.GetConnectedViewers().Count : 0;

        // The full package ships inside this installation, so the window runs it offline.
        var package = _services.FullInstall.Embedded;
        // With an embedded package nothing is downloaded, so no confirmation box is shown; the
        // window explains the step instead.
        if (package is not null)
        {
            ShowFullControlWindow(package, from, reason, connected);
            return;
        }

        var confirm = WpfMessageBox.Show(
            "Full control lets viewers see Windows security prompts and control admin windows on this computer, and "
            + "makes unattended access possible.\n\n"
            + "It installs VeldeVia for all users of this computer, with its background service. Windows will "
            + "ask for administrator approval once, and VeldeVia restarts when it is done"
            + (connected > 0 ? $" - the {connected} viewer(s) connected now will be disconnected" : "")
            + ".\n\nContinue?",
            "Enable full control",
            WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Information, WpfMessageBoxResult.Yes);

        if (confirm != WpfMessageBoxResult.Yes)
        {
            _logger.LogInformation("Enable full control declined at the confirmation ({From})", from);
            return;
        }

        // This check runs on the UI thread, unlike the one in the update path.
        var busy = InstallInProgress.Detect(includeCompanionClient: false);
        if (busy is not null)
        {
            _logger.LogInformation("Enable full control not started: an installation is in progress ({Reason})", busy);
            WpfMessageBox.Show(
                "A VeldeVia installation is already running on this computer. "
                + "Please wait for it to finish and try again.",
                "Enable full control",
                WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }

        // The flag and the disabled button are reset in finally on every outcome except Started,
        // where the app is shutting down anyway.
        _fullInstallRunning = true;
        btnEnableFullControl.IsEnabled = false;
        try
        {
            // Progress<T> created on the UI thread reports back on that thread, so the status line
            // can be updated from the callback.
            var progress = new Progress<double>(p =>
                statusMessages.Progress($"Downloading the full VeldeVia installer... {p:P0}"));

            statusMessages.Progress("Downloading the full VeldeVia installer...");
            var (outcome, path) = await _services.FullInstall.RunAsync(from, progress);

            switch (outcome)
            {
                case FullInstallOutcome.Started:
                    _logger.LogInformation("Full installer started - closing so it can take over");
                    _isClosing = true;
                    WpfApplication.Current.Shutdown();
                    // This return skips EndProgress; the app is exiting.
                    return;
                case FullInstallOutcome.ServerUnavailable:
                    WpfMessageBox.Show(
                        "The VeldeVia server could not be reached, so the installer could not be downloaded. "
                        + "Check the internet connection and try again.",
                        "Enable full control", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    break;
                case FullInstallOutcome.NoInstallerPublished:
                    WpfMessageBox.Show(
                        "The server does not offer the full installer. The downloads page will open instead - "
                        + "install \"Full installer (EXE)\" from there.",
                        "Enable full control", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                    OpenDownloadsPage();
                    break;
                case FullInstallOutcome.DownloadFailed:
                    WpfMessageBox.Show(
                        "The full installer could not be downloaded and verified. Please try again in a few minutes.",
                        "Enable full control", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    break;
                case FullInstallOutcome.ServerOlder:
                    WpfMessageBox.Show(
                        "The VeldeVia server is offering an older version than the one you are running, "
                        + "so full control cannot be added from it yet. Please try again after the next "
                        + "VeldeVia release.",
                        "Enable full control", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                    break;
                case FullInstallOutcome.LaunchFailed:
                    WpfMessageBox.Show(
                        $"The full installer was downloaded but could not be started. You can run it yourself from:\n\n{path}",
                        "Enable full control", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    break;
            }

            // Every outcome other than Started falls through to here, including any value the
            // switch does not handle.
            statusMessages.EndProgress();
            statusMessages.Info("Full control was not enabled");
        }
        finally
        {
            _fullInstallRunning = false;
            btnEnableFullControl.IsEnabled = true;
        }
    }

    /// <summary>
    /// The explanation window for the offline route: explains the one approval it leads to, stays put while
    /// the install runs behind it, and exits this client only when the full install is in place.
    /// </summary>
    private void ShowFullControlWindow(FullControlInfo package, string from, string? reason, int viewers)
    {
        _logger.LogInformation("Enable full control offered ({From}){Reason}", from,
            reason is null ? "" : ": " + reason);

        var win = new Views.FullControlWindow(reason, viewers);
        // The window has an owner only when the person opened it and the main window is visible;
        // an automatic offer (reason set) stands on its own on top of other windows so it is seen.
        if (reason is null && IsVisible)
            win.Owner = this;
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowInTaskbar = true;
            win.Topmost = true;
        }

        // Each click of the install button starts its own task; the _fullInstallRunning guard
        // inside stops overlapping runs.
        win.InstallRequested += () => _ = InstallFullControlAsync(win, package, from);
        win.Closed += (_, _) =>
        {
            // Closed is the only place the field goes back to null, which lets the window be
            // opened again.
            _fullControlWindow = null;
            if (!win.InstallWasRequested)
            {
                _logger.LogInformation("Enable full control: 'Not now' ({From})", from);
                // Only an automatic offer being declined blocks later automatic offers; closing a
                // window the person opened blocks nothing.
                if (reason is not null)
                {
                    // Declined - do not offer the window again this session.
                    _fullControlPopupDeclined = true;
                }
            }
        };

        _fullControlWindow = win;
        win.Show();
        win.Activate();
    }

    /// <summary>
    /// Shows the offer line and opens the explanation window. Returns false when the window cannot be offered
    /// now (declined before, an install running, or no embedded package).
    /// </summary>
    private bool OfferFullControl(string strip, string reason, string from)
    {
        txtFullControl.Text = strip;
        fullControlOffer.Visibility = Visibility.Visible;

        // Returns true without changing anything when the window is already showing, so callers
        // treat it as offered.
        if (_fullControlWindow is not null) return true;     // already on screen
        if (_fullControlPopupDeclined || _fullInstallRunning) return false;
        if (_services.FullInstall.Embedded is null) return false;

        // The call is not awaited: with the embedded package it shows the window synchronously and
        // returns.
        EnableFullControlAsync(from, reason);
        return true;
    }

    /// <summary>
    /// The install behind the window's button: stop an active in-process host first, run the package, and on
    /// Installed hand over to the all-users copy. The window never closes on its own on failure.
    /// </summary>
    private async Task InstallFullControlAsync(Views.FullControlWindow win, FullControlInfo package, string from)
    {
        // The running flag is checked again because the window's button can be clicked a second
        // time while an install is already running.
        if (_fullInstallRunning)
            return;

        var busy = InstallInProgress.Detect(includeCompanionClient: false);
        if (busy is not null)
        {
            _logger.LogInformation("Enable full control not started: an installation is in progress ({Reason})", busy);
            win.ShowFailure("A VeldeVia installation is already running on this computer. Please wait for it to finish and try again.", retryAllowed: true);
            return;
        }

        _fullInstallRunning = true;
        btnEnableFullControl.IsEnabled = false;

        var wasHosting = false;
        try
        {
            _logger.LogInformation("Enable full control ({From}): installing {Version} from the package shipped with this install",
                from, package.ProductVersion);

            win.ShowWorking("Preparing...");

            // The installer replaces this VeldeVia - stop hosting first, and host again afterwards if it failed.
            wasHosting = _hostSession.IsActive;
            if (wasHosting)
            {
                // A failure to stop is only logged; the install still goes ahead.
                try { await _hostSession.StopAsync(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Enable full control: stopping hosting first failed"); }
            }

            var status = new Progress<string>(win.SetStatus);
            var runtime = new Progress<double>(p =>
                win.SetProgress($"Downloading Microsoft .NET (needed once)... {p:P0}", p));

            var (outcome, path) = await _services.FullInstall.RunEmbeddedAsync(package, status, runtime);

            // Installed without a machine folder is not handed over and falls through to the
            // generic failure message.
            if (outcome == FullInstallOutcome.Installed)
            {
                // Hand over to the all-users install.
                var machine = PerUserInstallCleanup.MachineInstallFolder();
                if (machine is not null)
                {
                    _logger.LogInformation("Full control installed - handing over to the all-users install in {Folder}", machine);
                    win.ShowInstalled();
                    // 1200 ms gives time to read the "all set" message before the process is
                    // replaced.
                    await Task.Delay(1200);                      // let "all set" be read before the app restarts
                    win.CloseForHandOver();
                    _isClosing = true;
                    ((App)WpfApplication.Current).HandOverToMachineInstall(machine, []);
                    // This return skips the hosting restart below, because the client is handing
                    // over.
                    return;
                }
            }

            var message = outcome switch
            {
                FullInstallOutcome.Cancelled =>
                    "The Windows administrator prompt was declined. VeldeVia keeps working as before, and you can try again at any time.",
                FullInstallOutcome.AnotherInstallRunning =>
                    "Windows is busy installing something else. Please wait for it to finish and try again.",
                FullInstallOutcome.RuntimeDownloadFailed =>
                    "Full control needs Microsoft .NET, which is not on this computer and could not be downloaded. Check the internet connection and try again.",
                FullInstallOutcome.RuntimeInstallFailed =>
                    "Microsoft .NET, which full control needs, could not be installed."
                    + (path is not null ? " The details are in the folder:\n" + Path.GetDirectoryName(path) : ""),
                FullInstallOutcome.PackageDamaged =>
                    "The full-control package inside this VeldeVia installation is damaged. Please reinstall VeldeVia from the website and try again.",
                _ =>
                    "Setup could not add full control."
                    + (path is not null ? "\n\nThe setup log is at:\n" + path + "\n\nPlease send it to VeldeVia support." : ""),
            };

            // Retry is withheld only for a damaged package, which a second attempt cannot repair.
            win.ShowFailure(message, retryAllowed: outcome != FullInstallOutcome.PackageDamaged);
            statusMessages.Info("Full control was not enabled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Enable full control failed");
            win.ShowFailure("Setup could not add full control. Please try again.", retryAllowed: true);
        }
        finally
        {
            _fullInstallRunning = false;
            btnEnableFullControl.IsEnabled = true;
        }

        // Hosting was stopped for an attempt that did not install - start it again.
        if (wasHosting)
            await StartInProcessHostAsync();
    }

    private void OpenDownloadsPage()
    {
        try
        {
            // A configured server sends the person to its own downloads page; otherwise the fixed
            // site link is used.
            var url = _services.ServerConfig.IsConfigured
                ? _services.ServerConfig.BaseUrl + "/downloads"
                : SiteUrls.Downloads;

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open the downloads page");
        }
    }

    private void ShowLoginWindow()
    {
        var win = new LoginWindow(_services.Auth, _services.CreateLogger<LoginWindow>())
        {
            Owner = this,
        };

        if (win.ShowDialog() == true)
        {
            sidebar.SetAuthState(_services.Auth.IsLoggedIn, _services.Auth.CurrentEmail);
        }
    }

    private void ShowSettingsWindow()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        // The old values are captured when the window opens; the handler updates them after each
        // save so that saving twice compares with the last saved value.
        var oldUnattended = _services.Settings.Current.UnattendedPassword;
        var oldMonitor = _services.Settings.Current.PreferredCaptureMonitor;
        var oldRequireApproval = _services.Settings.Current.RequireConnectionApproval;
        SettingsWindow win;
        using (UiActivity.Begin("building the Settings window"))
        {
            win = new SettingsWindow(_services.Settings, _services.DiagnosticTools,
                _services.MachineSettings)
            {
                Owner = this,
            };
        }
        win.CheckComponentsRequested += () => _ = RunComponentCheckAsync(interactive: true);
        win.EnableFullControlRequested += () => _ = EnableFullControlAsync("settings, unattended access");
        win.SettingsSaved += () =>
        {
            // Every saved setting takes effect now, without reconnecting: push the values that live outside
            // the host session - the recording policy, the Windows autostart entry, clipboard history, quick
            // paste and the unattended password.
            _hostSession.BroadcastRecordingPolicy();
            _services.Startup.Apply(_services.Settings.Current.LaunchOnStartup);
            _clipboardHistoryRecorder.SetEnabled(_services.Settings.Current.ClipboardHistoryEnabled);
            ApplyQuickPaste();

            // The live connections pick up the changed settings right away.
            foreach (var connection in _viewerConnections.Connections)
                connection.WebRtcViewerService.Renegotiate();

            foreach (var connection in _viewerConnections.Connections)
                connection.Window.RefreshWindowEdge();

            _hostSession.RefreshSharedPointers();

            // Off must mean off right away: the shown pointers are cleared the moment the setting goes.
            if (!_services.Settings.Current.ShowSharedPointers)
                _viewerPointerOverlay.Clear();

            var unattended = _services.Settings.Current.UnattendedPassword;
            // Ordinal comparison: a password that changes only in letter case still counts as
            // changed.
            if (!string.Equals(oldUnattended, unattended, StringComparison.Ordinal))
            {
                oldUnattended = unattended;
                if (_hostSession.IsHosting)
                    _ = PushUnattendedPasswordAsync(unattended);
            }

            // The toggle belongs to the session that is hosting now - ours, or the service's when it owns
            // this session - and takes effect at the next join.
            var requireApproval = _services.Settings.Current.RequireConnectionApproval;
            // When the service hosts, the approval setting is applied by calling StartHostingAsync
            // again with the current session password.
            if (requireApproval != oldRequireApproval)
            {
                oldRequireApproval = requireApproval;
                if (_hostSession.IsHosting)
                    _ = _hostSession.UpdateRequireApprovalAsync(requireApproval);
                else if (_lastServiceStatus?.Hosting == true)
                    _ = _services.ServiceControl.StartHostingAsync(_sessionPassword, requireApproval);
            }

            // The shared display is pushed to the service at Save.
            var monitor = _services.Settings.Current.PreferredCaptureMonitor;
            // Display names are compared case-insensitively, so a difference only in case is not
            // sent again.
            if (!string.Equals(oldMonitor, monitor, StringComparison.OrdinalIgnoreCase))
            {
                oldMonitor = monitor;
                _ = PushPreferredMonitorAsync(monitor);
            }
        };
        // Every close path runs through Closed, the only place the field is returned to null.
        win.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow = win;
        win.Show();
    }

    /// <summary>
    /// Pushes the Settings window's shared-display choice to the service. A refusal is not an error to the
    /// person: the service keeps the display it already shared, and the reason is logged.
    /// </summary>
    private async Task PushPreferredMonitorAsync(string? deviceName)
    {
        try
        {
            var (changed, error) = await _services.ServiceControl.SetPreferredMonitorAsync(deviceName);
            if (changed)
            {
                _logger.LogInformation("The service will share {Device} for sessions it hosts",
                    string.IsNullOrEmpty(deviceName) ? "the primary display" : deviceName);
            }
            else
            {
                _logger.LogInformation("The service kept its own shared-display setting ({Error}). Sessions this app hosts still use {Device}.",
                    error, string.IsNullOrEmpty(deviceName) ? "the primary display" : deviceName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not send the shared display to the service");
        }
    }

    private async Task PushUnattendedPasswordAsync(string? password)
    {
        try
        {
            await _hostSession.UpdateUnattendedPasswordAsync(password);
            _logger.LogInformation("Unattended password {Action} on server", password is null ? "cleared" : "updated");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to push unattended password to server");
            // The error can come back on a worker thread, so the status message is posted through
            // the Dispatcher.
            _ = Dispatcher.InvokeAsync(() =>
                statusMessages.Error("Failed to update unattended password on server — restart hosting"));
        }
    }

    private void RefreshRecentHostsList()
    {
        _recentHosts = RecentHostsStore.Load();
        connectCard.RecentHosts = _recentHosts;
        quickConnect.SetHosts(QuickConnectList.Pick(_recentHosts));

        _ = RefreshHostStatusesAsync();
    }

    private void RefreshHostStatusesSoon()
    {
        // Throttle: a request within 5000 ms of the last one is skipped. For example, with the
        // last request at tick 10000, a call at 14000 does nothing and one at 15001 goes ahead.
        if (Environment.TickCount64 - _lastStatusRequestTick < 5000)
            return;

        _ = RefreshHostStatusesAsync();
    }

    private async Task RefreshHostStatusesAsync()
    {
        // Snapshot the list this pass reads; it is replaced (never mutated), so this stays
        // the set this pass asked about.
        var hosts = _recentHosts;
        if (hosts.Count == 0) return;

        // The tick is stamped before the await, so calls made while a request is in flight are
        // throttled too.
        _lastStatusRequestTick = Environment.TickCount64;
        try
        {
            var statuses = await _services.HostStatus.GetStatusesAsync(hosts.Select(h => h.Id).ToList());

            // An empty reply means unknown-right-now, so the last answer stays on screen until it
            // goes stale after StaleStatusAfter.
            if (statuses.Count == 0)
            {
                // A zero tick means no answer has arrived yet; in that case an empty reply clears
                // nothing.
                if (_lastStatusAnswerTick != 0
                    && Environment.TickCount64 - _lastStatusAnswerTick > (long)StaleStatusAfter.TotalMilliseconds)
                {
                    foreach (var host in hosts)
                        host.OnlineStatus = null;
                }
                return;
            }

            _lastStatusAnswerTick = Environment.TickCount64;
            foreach (var host in hosts)
                host.OnlineStatus = statuses.TryGetValue(host.Id, out var online) ? online : null;
        }
        catch
        {
            // The panel keeps its last known state rather than flickering to unknown on a
            // transient failure.
        }
    }

    private void UpdateHostStatusTimer()
    {
        if (_hostStatusTimer is null) return;

        if (IsVisible && WindowState != WindowState.Minimized)
        {
            // Starting only when the timer is stopped means that repeated visibility events do not
            // trigger extra refreshes.
            if (!_hostStatusTimer.IsEnabled)
            {
                _hostStatusTimer.Start();
                RefreshHostStatusesSoon();
            }
        }
        else
        {
            _hostStatusTimer.Stop();
        }
    }

    /// <summary>
    /// The connected viewer's name as the service saw it (and the host's own live list as the fallback), so a
    /// dropped-out row can keep saying who it was. Without a name, the short device tag is used.
    /// </summary>
    private string ResolveViewerName(string viewerId)
    {
        // Keeps the last four characters: "ABCDEFGH" becomes "EFGH"; an ID of four characters or
        // fewer is shown whole.
        static string ShortTag(string id) => id.Length > 4 ? id[^4..] : id;

        // The service's list is checked first; the host session's own list is only the fallback.
        var fromService = _lastServiceStatus?.Viewers;
        if (fromService is not null)
        {
            foreach (var viewer in fromService)
            {
                if (string.Equals(viewer.ViewerId, viewerId, StringComparison.Ordinal))
                    return string.IsNullOrWhiteSpace(viewer.DisplayName) ? "Viewer " + ShortTag(viewerId) : viewer.DisplayName;
            }
        }

        // Errors from the host's list are ignored, so a name can always be resolved to the short
        // tag.
        try
        {
            foreach (var viewer in _hostSession.GetConnectedViewers())
            {
                if (string.Equals(viewer.ViewerId, viewerId, StringComparison.Ordinal))
                    return string.IsNullOrWhiteSpace(viewer.DisplayName) ? "Viewer " + ShortTag(viewerId) : viewer.DisplayName;
            }
        }
        catch
        {
        }

        return "Viewer " + ShortTag(viewerId);
    }
}
