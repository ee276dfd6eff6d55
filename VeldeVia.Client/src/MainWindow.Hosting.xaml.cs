using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Services;
using VeldeVia.Client.Views;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.HostSession;
using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    // Host-session receivers and viewer-side receivers
    // ---------------------------------------------------------------------

    /// <summary>
    /// A viewer has offered a wrong password for this machine's session. The host is
    /// told every time (status bar and tray), and asked once per address per run whether
    /// to block that address.
    /// </summary>
    private async Task HandleJoinAttemptFailedAsync(JoinAttemptAlertDto alert)
    {
        // Without an address there is nothing to block and nothing that identifies the
        // source to the person at the keyboard, so the count would be noise.
        if (alert is null || string.IsNullOrWhiteSpace(alert.Source))
        {
            return;
        }

        var named = string.IsNullOrWhiteSpace(alert.DisplayName)
            ? alert.Source
            : $"{alert.Source} (claiming to be “{alert.DisplayName}”)";
        // A positive lockout means the server has already blocked the source automatically; zero
        // or less means attempts remain.
        var blocked = alert.LockoutMinutes > 0;

        _logger.LogWarning(
            "Failed password attempt on this machine's session from {Source}: attempt {Count} of {Max}{Lockout}",
            alert.Source, alert.Failures, alert.MaxAttempts,
            blocked ? $", now locked out for {alert.LockoutMinutes} minute(s)" : "");

        statusMessages.Warning(
            blocked
                ? $"{alert.Source} blocked after {alert.Failures} wrong password(s)"
                : $"{alert.Source} offered a wrong password ({alert.Failures} of {alert.MaxAttempts})");

        _tray.ShowJoinAttemptNotice(named, alert.Failures, alert.MaxAttempts, alert.LockoutMinutes);

        // HashSet.Add returns false for an address already seen, so the blocking question is asked
        // at most once per address for the life of this window, while the status bar and tray
        // still report every attempt.
        if (!_joinAttemptPrompted.Add(alert.Source))
        {
            return; // already asked about this address — the tray balloon carries the rest
        }

        var choice = MessageBox.Show(
            $"{named} tried to join this computer's session with the wrong password — " +
            $"{alert.Failures} of {alert.MaxAttempts} allowed attempts" +
            (blocked ? $", and is now blocked for {alert.LockoutMinutes} minute(s)" : "") +
            $".\n\nIf this is not somebody you are expecting, block the address so it cannot " +
            $"keep guessing after the automatic block expires.\n\nBlock this address?",
            "Someone is trying to join this computer",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (choice != MessageBoxResult.Yes)
        {
            _logger.LogInformation("Host declined to block {Source}", alert.Source);
            return;
        }

        // A result of zero or less means the block was not applied; any positive value is the
        // number of minutes the server says it will hold.
        var minutes = await _hostSession.BlockJoinSourceAsync(alert.Source);
        if (minutes > 0)
        {
            _logger.LogWarning("Host blocked {Source} for {Minutes} minute(s)", alert.Source, minutes);
            statusMessages.Warning($"{alert.Source} blocked for {minutes} minute(s)");
        }
        else
        {
            _logger.LogWarning("The server did not block {Source}", alert.Source);
            MessageBox.Show(
                $"{alert.Source} could not be blocked. The server may be an older build that " +
                "does not support blocking, or this computer may no longer be hosting the session.",
                "Could not block the address", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Wrong passwords for this machine came from several places in a short time, so
    /// new connections to it are refused for a while. Tell whoever is at it, and offer
    /// to lift the block.
    /// </summary>
    private async Task HandleJoinGuardTrippedAsync(JoinGuardAlertDto? alert)
    {
        // A guard alert with no positive duration has nothing in force to report or lift, so it is
        // dropped.
        if (alert is null || alert.BlockMinutes <= 0)
        {
            return;
        }

        _logger.LogWarning(
            "This computer is refusing new connections for {Minutes} minute(s) after {Count} wrong passwords from {Sources} places",
            alert.BlockMinutes, alert.Failures, alert.Sources);
        statusMessages.Warning(
            $"New connections refused for {alert.BlockMinutes} minute(s): {alert.Failures} wrong passwords " +
            $"from {alert.Sources} places");
        _tray.ShowJoinGuardNotice(alert.Failures, alert.Sources, alert.BlockMinutes);

        // Ask once: if they want to lift it, it is lifted.
        var choice = MessageBox.Show(
            $"{alert.Failures} wrong passwords for this computer came from {alert.Sources} different places " +
            $"in a short time, so the server is refusing new connections to it for {alert.BlockMinutes} " +
            "minute(s).\n\nViewers already connected stay connected, and people who have connected to " +
            "this computer before can still connect. If you did not expect this, make a new password " +
            "(the refresh button next to it).\n\nAllow new connections again now?",
            "Someone is trying to get into this computer",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (choice != MessageBoxResult.Yes)
        {
            _logger.LogInformation("Host left the join guard in force");
            return;
        }
        // False covers every way the lift can fail, so the message below has to list all the
        // likely causes rather than one.
        if (await _hostSession.LiftJoinGuardAsync())
        {
            statusMessages.Info("New connections are allowed again");
        }
        else
        {
            MessageBox.Show(
                "New connections could not be allowed again. The block may already have ended, " +
                "the server may be an older build, or this computer may no longer be hosting the session.",
                "Could not lift the block", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #region Connection approval

    /// <summary>
    /// A viewer wants this machine's screen and this machine has asked to be consulted
    /// about it. Put the question in front of whoever is at the keyboard and send back
    /// the answer — exactly one answer, which is why this is a round trip rather than
    /// another notification.
    /// </summary>
    private async Task HandleConnectionApprovalRequestAsync(ConnectionApprovalRequestDto? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ViewerId))
        {
            return;
        }

        // This awaits until someone answers in the viewers panel; if nobody does, the task stays
        // pending and the request is left to lapse on the server.
        var accept = await AskAboutConnectionAsync(request.Source, request.DisplayName, request.ExpiresInSeconds);
        // The answer is sent even when it is a decline; false here means the viewer's request had
        // already run out on the server side, so no outcome is reported.
        var delivered = await _hostSession.RespondToConnectionRequestAsync(request.ViewerId, accept);
        if (!delivered)
        {
            _logger.LogInformation("The connection request from {Source} had already lapsed", request.Source);
            statusMessages.Info($"{request.Source} stopped waiting before you answered");
            return;
        }

        _logger.LogInformation("Host {Verdict} the connection from {Source}",
            accept ? "ACCEPTED" : "DECLINED", request.Source);
        ReportApprovalOutcome(request.Source, accept);
    }

    private Task<bool> AskAboutConnectionAsync(string source, string? displayName, int expiresInSeconds)
    {
        var named = string.IsNullOrWhiteSpace(displayName)
            ? source
            : $"{source} (calling itself “{displayName}”)";

        _logger.LogInformation(
            "Asking whether to admit {Source} to this machine's session ({Seconds}s to answer)",
            source, expiresInSeconds);

        // One line in the status bar so the question is not invisible while the
        // accepting panel is on another tab.
        statusMessages.Warning($"{source} is waiting for you to accept");

        var requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting handler from resuming inside
        // TrySetResult, so the panel's answer callback returns before the reply is sent to the
        // server.
        var waiting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingApprovals[requestId] = waiting;
        connectedViewers.AddApprovalRequest(requestId, named, expiresInSeconds);
        // The accepting panel is where the question lives — switch there without being
        // asked, because a viewer waiting on the other end is not going to wait much longer.
        ShowConnectionTab(ConnectionTab.Viewers);
        BringToForeground();
        return waiting.Task;
    }

    private void OnApprovalAnswered(string requestId, bool accept)
    {
        // Remove-and-get makes the answer one-shot: a second click or a late answer for the same
        // request finds nothing and is ignored, so the task is completed at most once.
        if (!_pendingApprovals.Remove(requestId, out var waiting))
        {
            return; // already answered, or no longer tracked
        }
        _logger.LogInformation("Connection request {RequestId} answered: {Verdict}",
            requestId, accept ? "ACCEPT" : "decline");
        // TrySetResult rather than SetResult, so completing a task that is somehow already done
        // does not throw on the UI thread.
        waiting.TrySetResult(accept);
    }

    private void ReportApprovalOutcome(string source, bool accept)
    {
        statusMessages.Info(accept ? $"{source} accepted" : $"{source} declined");
    }

    #endregion

    // ---------------------------------------------------------------------
    // Sessions dock (per-viewer disconnect)
    // ---------------------------------------------------------------------

    private void RefreshHostSessionViews() =>
        RefreshHostSessionViews(serviceViewers: null);

    private void RefreshHostSessionViews(IReadOnlyList<ConnectedViewerInfo>? serviceViewers)
    {
        // A non-null list means the background service reported these viewers, so the session
        // belongs to it; a null list reads the viewers hosted in this process instead.
        _sessionOwnedByService = serviceViewers is not null;
        var viewers = serviceViewers ?? _hostSession.GetConnectedViewers();
        // Kept so later code can act on the last known viewers without asking again.
        _lastViewers = viewers;

        // The per-session clipboard override is for THIS session; once there are no
        // viewers there is no session for it to describe, so the next one starts again
        // from Settings rather than from whatever somebody last toggled mid-call.
        if (viewers.Count == 0 && _hostClipboardOverride.HasValue)
        {
            _hostClipboardOverride = null;
            _logger.LogInformation("Session clipboard override cleared - the last viewer left; Settings applies again");
        }

        connectedViewers.SetViewers(viewers);

        // The dock is created once, when the first viewer arrives, and then reused; the handlers
        // below are attached only here, so they are never attached twice.
        if (viewers.Count > 0 && _sessionsBar is null)
        {
            // The dock asks whether the session is service-owned, because then its input
            // toggles have to be answered by the service rather than by this process.
            _sessionsBar = new HostSessionsBar(_services.Settings, () => _sessionOwnedByService);
            _sessionsBar.DisconnectViewerClicked += viewerId => DisconnectViewerRouted(viewerId, "sessions bar");
            // The dock raises this event, so it is passed in as the place to anchor whatever the
            // disconnect-all step shows.
            _sessionsBar.DisconnectAllClicked += () => DisconnectAllRoutedAsync("sessions bar", _sessionsBar);

            _sessionsBar.SessionKeyboardToggled += enabled =>
            {
                _logger.LogInformation("Session keyboard input {State} (sessions bar)", enabled ? "enabled" : "blocked");
                // Each toggle reads the ownership flag when it fires, because the same dock can
                // outlive a switch between service-hosted and in-process sessions.
                if (_sessionOwnedByService)
                {
                    // Fire-and-forget: the handler returns at once and the service call completes
                    // in the background.
                    _ = SetServiceSessionInputAsync("keyboard", enabled);
                }
                else
                {
                    _hostSession.SessionKeyboardInputEnabled = enabled;
                }
            };
            _sessionsBar.SessionMouseToggled += enabled =>
            {
                _logger.LogInformation("Session mouse input {State} (sessions bar)", enabled ? "enabled" : "blocked");
                if (_sessionOwnedByService)
                {
                    _ = SetServiceSessionInputAsync("mouse", enabled);
                }
                else
                {
                    _hostSession.SessionMouseInputEnabled = enabled;
                }
            };
            _sessionsBar.SessionClipboardToggled += enabled =>
            {
                // Only the per-session override changes; Settings keeps its own value, which comes
                // back once the last viewer leaves.
                _hostClipboardOverride = enabled;
                _logger.LogInformation(
                    "Session clipboard sharing {State} (sessions bar, this session only; Settings has it {Default})",
                    enabled ? "enabled" : "blocked", _services.Settings.Current.ClipboardSyncEnabled ? "on" : "off");
            };
            _sessionsBar.ViewerInputToggled += (viewerId, which, enabled) =>
            {
                _logger.LogInformation("Viewer {ViewerId} {Which} input {State} (sessions bar)",
                    viewerId, which, enabled ? "enabled" : "blocked");
                _ = SetViewerInputAsync(viewerId, which, enabled);
            };
            _sessionsBar.MonitorSelected += deviceName =>
            {
                if (_sessionOwnedByService)
                {
                    _ = SetServiceSessionMonitorAsync(deviceName);
                }
                else if (!_hostSession.SetCaptureMonitor(deviceName))
                {
                    _logger.LogWarning("Live monitor switch to {Device} failed", deviceName);
                }
            };
            _sessionsBar.RecordToggleRequested += start =>
            {
                if (start)
                {
                    StartHostRecording();
                }
                else
                {
                    StopHostRecording();
                }
            };
            // The dock is its own window and would otherwise stay open after this one closes.
            Closed += (_, _) => _sessionsBar?.Close();
        }
        // Runs on every refresh, not just the first, so the dock's controls follow a change of
        // owner and the current input and monitor state.
        if (viewers.Count > 0 && _sessionsBar is not null)
        {
            // Some controls are not available for sessions the background service hosts.
            // Say so rather than offering controls that do nothing.
            if (_sessionOwnedByService)
            {
                _sessionsBar.SetServiceHostedLimits(
                    "This computer is being shared by the VeldeVia background service, so " +
                    "this control is not available from here. It applies to sessions this app " +
                    "hosts itself.");

                // Per-VIEWER input needs a build that understands it. Saying so here
                // means the padlock being greyed out is not taken for a bug.
                _sessionsBar.SetPerViewerInputSupported(
                    VeldeVia.Shared.Control.ControlCapabilities.SupportsPerViewerInput(
                        _lastServiceStatus?.ServiceVersion));
                ApplyServiceMonitors(_lastServiceStatus);
            }
            else
            {
                _sessionsBar.SetServiceHostedLimits(null);
                _sessionsBar.SetPerViewerInputSupported(true);
                _sessionsBar.SetSessionInputState(
                    _hostSession.SessionKeyboardInputEnabled,
                    _hostSession.SessionMouseInputEnabled);
                _sessionsBar.SetMonitors(_hostSession.GetMonitors(), _hostSession.CurrentMonitorDevice);
            }

            // With no per-session override, the dock shows the Settings value.
            _sessionsBar.SetSessionClipboardState(_hostClipboardOverride ?? _services.Settings.Current.ClipboardSyncEnabled);
        }

        _sessionsBar?.SetViewers(viewers);

        // Service-hosted sessions are never shown as recording, because the recorder here only
        // hooks frames captured in this process.
        _sessionsBar?.SetRecordingState(!_sessionOwnedByService && _hostRecorder is not null);

        if (_sessionsBar is null)
        {
            _logger.LogInformation("Sessions dock: {Count} viewer(s), dock not created yet", viewers.Count);
        }
        else
        {
            _logger.LogInformation(
                "Sessions dock: {Count} viewer(s), visible={Visible} opacity={Opacity} expanded={Expanded} onScreen={OnScreen} at {Left}x{Top} ({W}x{H}), topmost={Topmost}",
                viewers.Count,
                _sessionsBar.IsVisible, _sessionsBar.Opacity, _sessionsBar.IsExpandedView, _sessionsBar.IsPlacedOnScreen,
                (int)_sessionsBar.Left, (int)_sessionsBar.Top,
                (int)_sessionsBar.ActualWidth, (int)_sessionsBar.ActualHeight, _sessionsBar.Topmost);
        }
    }

    // ---------------------------------------------------------------------
    // Host session recording
    // ---------------------------------------------------------------------

    private void StartHostRecording()
    {
        // Starting twice would attach a second recorder to the same frames; while one exists, a
        // start does nothing.
        if (_hostRecorder is not null)
        {
            return;
        }
        var path = VeldeVia.Client.Recording.SessionRecorder.BuildOutputPath(
            _services.Settings.Current.RecordingPath, "host", hostCard.AppIdText, DateTime.UtcNow);
        if (path is null)
        {
            MessageBox.Show(this, "Could not create the recordings folder. Check the path in Settings → Recording & Screenshots.", "Recording",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The last argument is 30; its meaning is set inside SessionRecorder.
        _hostRecorder = new VeldeVia.Client.Recording.SessionRecorder(path, _services.CreateLogger<VeldeVia.Client.Recording.SessionRecorder>(), 30);
        // Frames reach the recorder only through this event, so it records only sessions captured
        // in this process.
        _hostSession.HostFrameCaptured += _hostRecorder.PushHostFrame;
        _sessionsBar?.SetRecordingState(true);
        _logger.LogInformation("Host recording started → {Path}", path);
    }

    private void StopHostRecording()
    {
        var rec = _hostRecorder;
        if (rec is null)
        {
            return;
        }
        // Unhooking before clearing the field stops new frames reaching a recorder that is about
        // to be disposed.
        _hostSession.HostFrameCaptured -= rec.PushHostFrame;
        _hostRecorder = null;
        _sessionsBar?.SetRecordingState(false);
        // The local copy is disposed, so a new recording can start at once without touching this
        // one.
        _ = Task.Run(rec.Dispose); // finalize file off the UI thread
    }

    /// <summary>
    /// Offering to share this machine is refused while the installed version is one the
    /// server no longer supports, and the person is told why and what to do about it.
    /// The only way to clear it is the update banner.
    /// </summary>
    /// <returns>False when the action must not go ahead.</returns>
    private bool EnsureNotBlockedByMandatoryUpdate(string action)
    {
        // Without a known update offer there is nothing to tell the person to install, so the
        // action goes ahead even if the block flag is set.
        if (!_updateEnforcement.IsBlocked || _updateInfo is not { } offering)
        {
            return true;
        }

        // In this state even the newest offered build is below the minimum, so pointing at the
        // banner would not help.
        if (_updateEnforcement.State == UpdateEnforcementState.BlockedNoRemedy)
        {
            _logger.LogError(
                "Blocked {Action}: this build ({Current}) is below the server's minimum version ({Minimum}) and " +
                "the newest version the server offers ({Latest}) does not satisfy it, so no update available to " +
                "this machine can lift the block",
                action, UpdateService.CurrentVersion, _updateEnforcement.Minimum, _updateEnforcement.Latest);
            MessageBox.Show(this,
                $"This version of VeldeVia (v{UpdateService.CurrentVersion}) is no longer supported " +
                $"by the server, which requires at least v{_updateEnforcement.Minimum}.\n\n" +
                $"The newest version this server offers is v{_updateEnforcement.Latest}, which does " +
                $"not meet that requirement, so there is nothing to install that would resolve this. " +
                $"Ask whoever administers the server to publish a newer release.\n\n" +
                $"{action} is unavailable until then.",
                "Update required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _logger.LogWarning(
            "Blocked {Action}: this build ({Current}) is below the minimum version the server requires ({Minimum}); " +
            "the offered update is v{Latest} and is {State}",
            action, UpdateService.CurrentVersion, _updateEnforcement.Minimum,
            offering.LatestVersion, _updateInstallerPath is not null ? "downloaded and ready to install" : _updateDownloading ? "still downloading" : "not downloaded");

        MessageBox.Show(this,
            $"This version of VeldeVia (v{UpdateService.CurrentVersion}) is no longer supported by " +
            $"the server, which requires at least v{_updateEnforcement.Minimum}.\n\n" +
            (_updateInstallerPath is not null
                ? $"v{offering.LatestVersion} is already downloaded. Use “Install now” on the banner at the top of " +
                  $"this window — installing takes a moment and ends any live session on this machine."
                : _updateDownloading
                    ? $"v{offering.LatestVersion} is downloading now. The banner at the top of this window turns into " +
                      $"“Install now” when it is ready."
                    : $"v{offering.LatestVersion} is available. Use the banner at the top of this window to download " +
                      $"and install it.") +
            $"\n\n{action} is unavailable until the update is installed.",
            "Update required", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // ---------------------------------------------------------------------
    // Card events
    // ---------------------------------------------------------------------

    /// <summary>
    /// Refuses to connect a machine to ITSELF, and says so at the box where the person
    /// typing can still be told what happened.
    ///
    /// Returns false and writes the message to the feedback of whichever card asked.
    /// </summary>
    private bool EnsureNotSelfConnect(string hostId, ConnectFeedback feedback)
    {
        // Ordinal, so only an exact match to this machine's own ID counts as connecting to itself.
        if (!string.Equals(hostId, hostCard.AppIdText, StringComparison.Ordinal))
        {
            return true;
        }

        _logger.LogInformation("Blocked attempt to connect to own App ID {Id}", hostId);
        feedback.Error("That is this computer's own ID — enter the ID shown on the remote computer");
        // The connect button was disabled for the attempt; it is enabled again so the person can
        // correct the ID and retry.
        connectCard.IsConnectEnabled = true;
        return false;
    }

    /// <summary>
    /// Remembers a host that was connected to, together with the password to keep for it,
    /// and refreshes the list of recent hosts.
    /// </summary>
    private void SaveRecentHost(string hostId, string? passwordToRemember)
    {
        if (string.IsNullOrEmpty(hostId)) return; // nothing identifiable to remember

        RecentHostsStore.Add(hostId);
        // Set on every save, so the password stored for the host is replaced by whatever is passed
        // now, including null.
        RecentHostsStore.SetSavedPassword(hostId, passwordToRemember);

        RefreshRecentHostsList();
    }

    private void ShowSavedHostsWindow()
    {
        // At most one saved-hosts window; asking again brings the existing one forward instead of
        // opening another.
        if (_savedHostsWindow is not null)
        {
            if (_savedHostsWindow.WindowState == WindowState.Minimized)
            {
                _savedHostsWindow.WindowState = WindowState.Normal;
            }
            _savedHostsWindow.Activate();
            return;
        }

        var window = new SavedHostsWindow(_services.HostStatus);
        // A minimized window has no position worth centring on, so the owner-centred startup
        // location is used there.
        if (WindowState != WindowState.Minimized)
        {
            // Math.Max keeps the child from starting left of or above this window when it is
            // larger; for example, a 400-wide window and a 600-wide child give an offset of 0, not
            // -100.
            window.Left = Left + Math.Max(0, (ActualWidth - window.Width) / 2);
            window.Top = Top + Math.Max(0, (ActualHeight - window.Height) / 2);
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        window.HostsChanged += () => RefreshRecentHostsList();
        window.ConnectRequested += id => QuickConnect(id, ConnectOrigin.Other);
        window.Closed += (_, _) =>
        {
            // Clearing the field on close lets the next request open a fresh window.
            _savedHostsWindow = null;
            RefreshRecentHostsList(); // labels and stored passwords may have changed
        };
        _savedHostsWindow = window;
        window.Show();
    }

    private async void StartHost()
    {
        // Sharing was asked for now, so any pending automatic start is no longer needed.
        _autoHostCountdown.Cancel();

        // Being below the server's published minimum is refused here, where the update
        // banner is one click away, rather than after somebody has dialled in.
        if (!EnsureNotBlockedByMandatoryUpdate("Sharing this machine"))
        {
            return;
        }

        // The host button stays off until a result is known, so a second click cannot start
        // another attempt alongside this one.
        hostCard.IsHostEnabled = false;
        hostCard.HostButtonContent = "Connecting...";
        sessionCodePanel.Visibility = Visibility.Collapsed;
        uacAlert.Visibility = Visibility.Collapsed;
        statusMessages.ClearError();
        hostCard.Status.SetHosting("Connecting…", Colors.Orange);

        // ---- Route: service when present and capable, otherwise in this process ---
        // A user-installed build should not need an installer. All the capture, UAC,
        // lock-screen and control code already lives in the engine loaded here.
        if (HostingRoutePolicy.ChooseForThisMachine() == HostingRoute.InProcess)
        {
            await StartInProcessHostAsync();
            return;
        }

        // The flag sent here is the approval setting as it stands now; changing it later does not
        // change this run.
        var (started, failure, status) = await _services.ServiceControl.StartHostingAsync(
            _sessionPassword, _services.Settings.Current.RequireConnectionApproval);

        if (started)
        {
            // The status is applied now rather than waiting for the next report from the service.
            if (status is not null)
            {
                OnServiceStatus(status);
            }
            return;
        }

        _logger.LogError("The service refused to start hosting: {Error}", failure);
        statusMessages.EndProgress();
        hostCard.Status.SetHosting("Sharing unavailable", Colors.Red, failure);
        statusMessages.Error(string.IsNullOrWhiteSpace(failure) ? "Sharing unavailable" : failure);
        hostCard.HostButtonContent = "Start Hosting";
        hostCard.IsHostEnabled = true;
    }

    /// <summary>
    /// Hosts inside this process, for machines with no service installed.
    /// </summary>
    private async Task StartInProcessHostAsync()
    {
        _logger.LogInformation(
            "Hosting in this process: the VeldeVia Windows service is not installed on this machine. " +
            "Viewers can see and control normal windows; UAC prompts, the lock screen and elevated windows " +
            "need the service.");

        _sessionOwnedByService = false;
        fullControlOffer.Visibility = Visibility.Collapsed;

        try
        {
            // An active session is stopped before connecting again, so a restart always begins
            // from a fresh connection.
            if (_hostSession.IsActive)
            {
                await _hostSession.StopAsync();
            }
            await _hostSession.ConnectAsync(hostCard.AppIdText, _sessionPassword);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "In-process hosting failed to start");
            statusMessages.EndProgress();
            hostCard.Status.SetHosting("Sharing unavailable", Colors.Red, ex.Message);
            statusMessages.Error(ex.Message);
            // The button reads "Retry" here but "Start Hosting" after a service failure.
            hostCard.HostButtonContent = "Retry";
            hostCard.IsHostEnabled = true;
        }
    }

    /// <summary>
    /// Shows why the uplink is not open, so "sharing" cannot mean "waiting on a host
    /// that will never answer". Returns whether the situation is a problem.
    /// </summary>
    private bool ShowHostingProblem(string? problem)
    {
        // An empty problem also forgets the last one shown, so the same problem is reported again
        // if it comes back.
        if (string.IsNullOrEmpty(problem))
        {
            _shownHostingProblem = null;
            return false;
        }

        hostCard.Status.SetHosting("Not reachable — viewers cannot connect", Colors.Red, problem);

        // Say it once, and say it somewhere that carries a timestamp and survives scrolling.
        if (!string.Equals(problem, _shownHostingProblem, StringComparison.Ordinal))
        {
            _shownHostingProblem = problem;
            statusMessages.Error(problem);
        }
        return true;
    }

    private async Task OnHostReadyForViewersAsync()
    {
        // Failing to get a session code does not stop hosting; the status line falls back to
        // showing the App ID.
        var (code, id, err) = await _services.SessionCodes.CreateSessionAsync(hostCard.AppIdText);
        if (code is not null)
        {
            _logger.LogInformation("Session code issued: {Code}", code);
        }
        else
        {
            _logger.LogWarning("Session code unavailable: {Err} — viewers can still connect via App ID", err);
        }

        if (code is not null)
        {
            txtSessionCode.Text = code;
            txtSessionExpiry.Text = "Code expires in 30 minutes";
            sessionCodePanel.Visibility = Visibility.Visible;
        }
        hostCard.Status.SetHosting("Sharing — waiting for viewers", Colors.Green, code is not null ? "Code: " + code : "App ID: " + hostCard.AppIdText);

        // Prefer the reason the SERVICE gave when it owns the session.
        ShowHostingProblem(_sessionOwnedByService
            ? _lastServiceStatus?.HostingProblem
            : _hostSession.HostJoinBlockedMessage);

        hostCard.HostButtonContent = "Restart Host";
        hostCard.IsHostEnabled = true;
        statusMessages.SetIdleText("");
        statusMessages.EndProgress();

        if (_services.Settings.Current.AutoRecordEnabled)
        {
            StartHostRecording();
        }

        RunComponentCheckAsync(interactive: false); // notes, without prompting, when the background service is needed
    }

    /// <summary>Watches whether the service is still there, so the app never again has to be asked to check.</summary>
    private void StartServiceWatchdog()
    {
        // The health service is created once and shared with the component check; whichever runs
        // first creates it.
        _health ??= new ComponentHealthService(
            _services.CreateLogger<ComponentHealthService>(), () => _hostSession.IsAgentConnected);
        _serviceWatchdog = new ServiceWatchdog(
            _health,
            _services.CreateLogger<ServiceWatchdog>(),
            reason => Dispatcher.InvokeAsync(() => _tray.ShowLimitedControlNotice()));
        _serviceWatchdog.Start();
    }

    /// <summary>
    /// Checks the components this computer needs for sharing, and offers to start the
    /// background service when that would help.
    /// </summary>
    /// <param name="interactive">
    /// False for the automatic check after sharing starts: nobody has asked for a check,
    /// so no dialog is shown — only a tray notice, once.
    /// </param>
    public async Task RunComponentCheckAsync(bool interactive)
    {
        _health ??= new ComponentHealthService(
            _services.CreateLogger<ComponentHealthService>(), () => _hostSession.IsAgentConnected);

        // The check runs on a worker thread; fix is true on this first pass.
        var (checks, fixable) = await Task.Run(() => _health.CheckAsync(fix: true));

        // An automatic check shows no dialog and never raises UAC; it leaves at most one tray
        // notice for the life of this window.
        if (fixable && !interactive)
        {
            // Raising UAC is the one thing that is ours to do, and it is never done unasked.
            if (!_healthPromptShown)
            {
                _healthPromptShown = true;
                _logger.LogWarning(
                    "Component check: administrator approval is needed to start the background service. " +
                    "Not prompting (automatic check) — viewers will not see UAC prompts or be able to " +
                    "control elevated windows until it is started from Settings → Troubleshooting → Check components.");
                _tray.ShowLimitedControlNotice();
            }
            return;
        }

        if (fixable)
        {
            var start = MessageBox.Show(this,
                ComponentHealthService.Format(checks) +
                "\n\nStart the VeldeVia background service now (and set it to start automatically)?\n\n" +
                "Windows will ask for administrator approval. Without this service, viewers cannot see UAC " +
                "prompts and cannot control elevated windows on this computer.",
                "VeldeVia components", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

            if (start)
            {
                // The start is tried only after the person says yes; false covers both a declined
                // UAC prompt and a failed start.
                start = await _health.TryStartServiceAsync(elevateIfDenied: true);
            }
            if (start)
            {
                statusMessages.Info("Background service started — full remote control enabling…");
                // The results are checked again without fixing, but in this branch they are not
                // shown.
                checks = (await Task.Run(() => _health.CheckAsync(fix: false))).checks;
            }
        }
        else if (interactive)
        {
            MessageBox.Show(this, ComponentHealthService.Format(checks), "VeldeVia components",
                MessageBoxButton.OK, checks.Any(i => i.State == HealthState.Fail)
                    ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
