using Microsoft.Extensions.Logging;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Host;
using VeldeVia.Client.Services;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Shell;
using VeldeVia.Client.Views;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;
using System;
using System.Collections.Generic;
using VeldeVia.Shared.Control;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VeldeVia.Client;

public partial class MainWindow : Window
{
    private void ApplyUpdateSeverity(bool mandatory)
    {
        var red = (Color)ColorConverter.ConvertFromString("#DC2626");
        var redDeep = (Color)ColorConverter.ConvertFromString("#B91C1C");
        var amber = (Color)ColorConverter.ConvertFromString("#F59E0B");
        var amberDeep = (Color)ColorConverter.ConvertFromString("#B45309");

        updateAccent.Background = new SolidColorBrush(mandatory ? red : amber);
        updateIcon.Foreground = new SolidColorBrush(mandatory ? redDeep : amberDeep);
        updateIcon.Text = mandatory ? "\uE7BA" : "\uE895"; // Warning : Info
    }

    /// <summary>
    /// The bands are binary. Anything below 1 GiB is shown in MB. Example: 1,572,864 bytes is "1.5
    /// MB", and 2,147,483,648 bytes is "2.0 GB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        <= 0 => "unknown size",
        < 1024L * 1024 * 1024 => $"{bytes / 1048576.0:0.0} MB",
        _ => $"{bytes / 1073741824.0:0.0} GB",
    };

    private async Task DownloadUpdateAsync()
    {
        var info = _updateInfo;
        // Re-entry guard: a download already running, or an installer already on disk, turns this
        // into a no-op, so repeated clicks never start a second fetch.
        if (info is null || _updateDownloading || _updateInstallerPath is not null) return;

        // Only the signed MSI can be verified in-app, so only the MSI is fetched in-app.
        // Offering to download an unsigned package just to refuse it afterwards would be
        // a punishment for picking the better option. With nothing to fetch, send them to
        // the downloads page exactly as the tray does.
        if (!_services.Updates.HasDownloadCandidate(info))
        {
            await Dispatcher.InvokeAsync(() =>
            {
                updateBannerText.Text = "Version " + info.LatestVersion + " is available from the downloads page.";
                btnUpdateDownload.Content = "Open downloads";
                updateProgressRow.Visibility = Visibility.Collapsed;
                ReportDownloadState(info);
            });
            return;
        }

        // The flag is set before any await so that a second call arriving during the dispatcher
        // hop below is already rejected by the guard above.
        _updateDownloading = true;
        _updateDownloadFailed = false;
        await Dispatcher.InvokeAsync(() =>
        {
            btnUpdateDownload.IsEnabled = false;
            btnUpdateDownload.Content = "Downloading…";
            updateProgress.IsIndeterminate = true;
            updateProgressText.Text = "starting…";
            updateProgressRow.Visibility = Visibility.Visible;
        });

        // Progress<T> captures the synchronization context of the caller, and the body still
        // marshals through the dispatcher explicitly, so the UI updates stay on the UI thread
        // whatever context this method resumed on.
        var progress = new Progress<double>(fraction => _ = Dispatcher.InvokeAsync(() =>
        {
            updateProgress.IsIndeterminate = false;
            // The fraction is clamped for the bar only; the text line below uses the raw value, so
            // a fraction slightly above 1 shows, for example, "101%" while the bar stays at 100.
            updateProgress.Value = Math.Clamp(fraction * 100.0, 0, 100);
            // Example: fraction 0.42 with SizeBytes 52,428,800 reads "42% of 50.0 MB"; a size of
            // zero or less reads "of unknown size".
            updateProgressText.Text = $"{fraction * 100.0:0}% of {FormatSize(info.SizeBytes)}";
        }));

        string? path;
        try
        {
            path = await _services.Updates.DownloadAsync(info, progress);
        }
        finally
        {
            // Cleared in finally so that a thrown download leaves the guard open again; the
            // exception itself still propagates to the caller, and the UI reset below is skipped
            // in that case.
            _updateDownloading = false;
        }

        // A null path means the download failed. It leaves _updateInstallerPath null, so the guard
        // lets a retry through.
        _updateInstallerPath = path;
        _updateDownloadFailed = path is null;
        await Dispatcher.InvokeAsync(() =>
        {
            btnUpdateDownload.IsEnabled = true;
            updateProgress.IsIndeterminate = false;
            if (path is not null)
            {
                updateBannerText.Text = _updateEnforcement.IsBlocked
                    ? "Version " + info.LatestVersion + " is required and ready to install."
                    : "Version " + info.LatestVersion + " is ready to install.";
                btnUpdateDownload.Content = "Install now";
                updateProgress.Value = 100;
                updateProgressRow.Visibility = Visibility.Collapsed;
                ReportDownloadState(info);
            }
            else
            {
                updateProgressText.Text = "Download failed";
                updateProgress.Value = 0;
                btnUpdateDownload.Content = "Retry";
                ReportDownloadState(info);
            }
        });
    }

    /// <summary>
    /// Both sources are checked, because either the service or this client process can own a hosted
    /// session. A missing service status counts as not hosting and as zero viewers.
    /// </summary>
    private UpdateInterruptionResult DescribeLiveSessions()
    {
        var status = _lastServiceStatus;
        var ownedByService = status?.Hosting == true;
        var ownedByClient = _hostSession.IsHosting;

        return VeldeVia.Client.Services.UpdateInterruptionPolicy.Decide(
            hostedByService: ownedByService,
            serviceViewerCount: status?.ViewerCount ?? 0,
            serviceHostAfterSignOut: status?.UserRequestedHosting == true,
            hostedByClient: ownedByClient,
            clientViewerCount: ownedByClient ? _hostSession.GetConnectedViewers().Count : 0);
    }

    /// <summary>
    /// Returns whether the update may go ahead. Silent when nobody would notice, so that
    /// installing from the tray with nothing running is still one click; one confirmation
    /// whenever a viewer's session is about to be dropped.
    /// </summary>
    private bool ConfirmInstallOver(VeldeVia.Client.Services.UpdateInterruptionResult interruption)
    {
        // The ViewersWatching case and any unknown kind share the strictest prompt, so a kind
        // added later asks for confirmation instead of installing silently.
        switch (interruption.Kind)
        {
            case VeldeVia.Client.Services.UpdateInterruption.None:
                return true;

            case VeldeVia.Client.Services.UpdateInterruption.UnattendedIdle:
                _logger.LogInformation(
                    "Installing an update while this machine holds an unattended registration "
                    + "with no viewer connected. Nothing is being shared; the service re-registers after the restart.");
                return true;

            case VeldeVia.Client.Services.UpdateInterruption.OwnSessionIdle:
            {
                // When nobody is watching, the default button is Yes, because only the host's own
                // idle session is lost.
                var proceed = MessageBox.Show(
                    "The session you started on this machine will end when the update installs, "
                    + "because installing restarts the VeldeVia service.\n\n"
                    + "Nobody is connected to it at the moment." + "\n\nInstall now?",
                    "End your session?", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.Yes) == MessageBoxResult.Yes;
                if (!proceed)
                {
                    _logger.LogInformation("Update install declined while an idle session was open.");
                    return false;
                }
                _logger.LogInformation("Installing an update, ending the idle session on this machine.");
                return true;
            }

            case VeldeVia.Client.Services.UpdateInterruption.ViewersWatching:
            default:
            {
                var viewers = interruption.Viewers;
                // For the singular case, 1 viewer reads "Somebody"; every other count, including 0
                // from an unexpected kind, uses the numeric form.
                var who = viewers == 1 ? "Somebody is watching this machine right now." : $"{viewers} people are watching this machine right now.";
                // When someone is watching, the default button is No, so an accidental Enter does
                // not cut off a live viewer.
                var proceed = MessageBox.Show(
                    who + "\n\nInstalling the update restarts the VeldeVia service, "
                    + "which ends their session immediately." + "\n\nInstall now anyway?",
                    "Somebody is watching", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) == MessageBoxResult.Yes;
                if (!proceed)
                {
                    _logger.LogInformation("Update install declined while {Viewers} viewer(s) were watching.", viewers);
                    return false;
                }
                _logger.LogWarning("Installing an update while {Viewers} viewer(s) were watching - their session ends now.", viewers);
                return true;
            }
        }
    }

    private void WireHostSessionEvents()
    {
        _hostSession.PhaseChanged += (phase, detail) =>
        {
            switch (phase)
            {
                case HostSessionPhase.Connecting:
                    ShowConnectStep(1, "Connecting to the server…");
                    break;
                case HostSessionPhase.Connected:
                    ShowConnectStep(1, "Connected to the server", done: true);
                    break;
                case HostSessionPhase.Registering:
                    ShowConnectStep(2, "Creating the session…");
                    break;
                case HostSessionPhase.Registered:
                    ShowConnectStep(3, "Ready — waiting for a viewer to connect", done: true);
                    break;
            }
        };
        // The returned task is discarded on purpose so that the event raiser is never blocked; any
        // fault has to be handled inside OnHostReadyForViewersAsync.
        _hostSession.ReadyForViewers += () => _ = OnHostReadyForViewersAsync();
        // Unlike the handlers below, this one touches controls without marshalling through the
        // dispatcher, so it relies on ConnectFailed being raised on the UI thread.
        _hostSession.ConnectFailed += msg =>
        {
            hostCard.Status.SetHosting("Sharing failed", Colors.Red);
            statusMessages.Error(msg, "Check the log file in %AppData%\\VeldeVia\\logs for full diagnostics.");
            hostCard.HostButtonContent = "Retry";
            hostCard.IsHostEnabled = true;
        };
        _hostSession.WebRtcConnected += () => base.Dispatcher.InvokeAsync(() =>
        {
            ShowConnectStep(3, "Connected — ready for viewers", done: true);
            hostCard.Status.SetHosting("Sharing — ready for viewers", Colors.Green);
        });
        _hostSession.UploadShareNoteChanged += note => base.Dispatcher.InvokeAsync(() =>
        {
            // A note that arrives after hosting has stopped is dropped, so it cannot repaint the
            // card of a session that has already ended.
            if (!_hostSession.IsHosting) return;
            var viewers = _clientHostViewers;
            if (viewers > 0)
                ShowViewersWatching(viewers, note);
        });
        _hostSession.ViewerConnected += count => base.Dispatcher.InvokeAsync(() =>
        {
            // The cached count is the value reported by the event, not a running tally, so an
            // event that is missed or reordered corrects itself on the next one.
            _clientHostViewers = count;
            ShowViewersWatching(count);
            statusMessages.Info($"A viewer connected — {count} watching");
            RefreshHostSessionViews();
            // Surface the sharing-started banner once per session, the first time
            // a viewer connects. Default-on per user request — "on the screen that
            // I'm sharing, something said you are sharing" — and disable-able via
            // Settings.ShowSharingStartedBanner for users who don't want it.
            if (!_sharingBannerShownThisSession
                && _services.Settings.Current.ShowSharingStartedBanner)
            {
                _sharingBannerShownThisSession = true;
                _logger.LogInformation(
                    "First viewer connected — flashing sharing-started banner");
                _sharingBanner.Flash(_services.Settings.Current.PreferredCaptureMonitor);
            }
        });
        _hostSession.ViewerDisconnected += count => base.Dispatcher.InvokeAsync(() =>
        {
            _clientHostViewers = count;
            if (count > 0)
                ShowViewersWatching(count);
            else
                hostCard.Status.SetHosting("Sharing — waiting for viewers", Colors.Green);
            statusMessages.Info($"A viewer disconnected — {count} remaining");
            RefreshHostSessionViews();
            if (count == 0)
            {
                _viewerPointerOverlay.Clear();
                // Resetting the flag at zero viewers means the next viewer to join is treated as
                // the first one again and sees the banner.
                _sharingBannerShownThisSession = false;   // re-arm for the next first viewer
                fullControlOffer.Visibility = Visibility.Collapsed;  // nobody left to offer it to
            }
        });

        // Viewer cursor overlay (Tier-1 polish): drive the host-side overlay window
        // so the host sees where their viewers are currently pointing. Done on
        // main-window Dispatcher (event arrives on networking thread); overlay
        // window's own Dispatcher does final cursor position updates.
        _hostSession.ViewerPointerMoved += update =>
        {
            // Invisible updates remove the viewer's pointer instead of hiding it, so a later
            // visible update re-adds it from scratch.
            if (update.Visible)
            {
                // The label sent in the frame wins over the locally resolved name; either one is
                // shortened before it is drawn.
                _viewerPointerOverlay.Update(update, VeldeVia.Shared.Models.PointerLabel.Shorten(update.Label ?? ResolveViewerName(update.ViewerId)));
            }
            else
            {
                _viewerPointerOverlay.Remove(update.ViewerId);
            }
        };

        // ---- Host sessions panel events: one row per viewer, B-pattern wiring ----

        connectedViewers.DisconnectViewerClicked += viewerId =>
            DisconnectViewerRouted(viewerId, "main window");

        connectedViewers.DisconnectAllClicked += () => DisconnectAllRoutedAsync("main window", this);
        connectedViewers.ApprovalAnswered += OnApprovalAnswered;
        // Jumping to a session's own window has to find that window instead of opening a
        // second screen over the one already there: wherever it has been dragged is a
        // position the client no longer knows.
        connectedHosts.FocusHostClicked += (string key) => FocusViewerWindow(key);
        connectedHosts.DisconnectHostClicked += key =>
        {
            // The row's X mirrors the window title bar's X: disconnect THAT
            // viewer. Closing the window is the single teardown path (the
            // window's closed handler already removes it).
            var target = _viewerConnections.Connections
                .FirstOrDefault(c => c.Id == key);
            // The row may refer to a connection that has already closed; in that case the click
            // does nothing.
            if (target is null) return;
            _logger.LogInformation("Disconnecting from host {HostId} (connected hosts card)", target.HostId);
            // Closing the window is the only teardown path, so the connection list is never edited
            // here.
            target.Window.Close();
        };

        _hostSession.ViewerRecordingChanged += (viewerId, name, recording) => base.Dispatcher.InvokeAsync(() =>
        {
            _logger.LogInformation("Viewer {ViewerId} ('{Name}') {State} recording this session",
                viewerId, name, recording ? "STARTED" : "stopped");
            if (recording)
                statusMessages.Warning("● " + name + " is RECORDING this session");
            else
                statusMessages.Info(name + " stopped recording");
            RefreshHostSessionViews();

            // Tray balloon is the ambient cue — the status line + row pill hold the
            // detail. Accessibility contract (per user request): no audio and no
            // taskbar flash for recording notices, ever.
            if (recording)
                _tray.ShowRecordingNotice(name);
        });

        _hostSession.SecureDesktopChanged += isSecure => base.Dispatcher.InvokeAsync(() =>
        {
            uacAlert.Visibility = isSecure ? Visibility.Visible : Visibility.Collapsed;
            // The full-control offer is made only while someone is actually watching. The tray
            // notice is the fallback when OfferFullControl returns false.
            if (isSecure
                && _clientHostViewers > 0
                && !OfferFullControl(
                    "The viewer can't see the Windows security prompt that just opened. Full control installs the VeldeVia service so viewers can see and answer these - it asks for administrator approval once.",
                    "The person connected to you can't see the Windows security prompt that just opened on this computer, so they can't answer it.",
                    "security prompt while hosting"))
            {
                _tray.ShowFullControlNotice(offerToEnable: false);
            }
        });

        _hostSession.InputBlockedChanged += blocked => base.Dispatcher.InvokeAsync(() =>
        {
            if (!blocked) return;   // transitions back to false happen when our cursor leaves the window
            // Same first-time offer as the UAC prompt: the card sits on this screen and
            // nothing else on it referred to it, so an invite that stayed dismissed left the
            // user with a message about an administrator window and no route to act on it.
            if (OfferFullControl(
                "The viewer is trying to control a window that is running as administrator, which Windows does not allow without the VeldeVia service. Full control installs it - it asks for administrator approval once.",
                "The person connected to you is trying to use a window that is running as administrator. Windows does not let them control it until full control is enabled.",
                "admin window while hosting"))
            {
                // Returning here skips the tray notice when the in-window offer is shown.
                return;
            }

            var now = Environment.TickCount64;
            // The tray notice is throttled to once every 10 minutes (600,000 ms on TickCount64). A
            // value of 0 means no notice has been shown yet in this process.
            if (_lastAdminWindowNoticeMs == 0 || now - _lastAdminWindowNoticeMs > 10 * 60_000)
            {
                _lastAdminWindowNoticeMs = now;
                _tray.ShowFullControlNotice(offerToEnable: true);
            }
        });
        _hostSession.SessionReady += () => base.Dispatcher.InvokeAsync(() =>
        {
            var viewers = _clientHostViewers;
            // SessionReady can fire before any ViewerConnected has updated the count, so the
            // headline never reads "0 watching".
            ShowViewersWatching(Math.Max(1, viewers)); // at least 1 — we're in session ready
        });
        _hostSession.HostJoinBlocked += message => _ = Dispatcher.InvokeAsync(() =>
        {
            // The fallback status restores the waiting headline together with the App ID, for
            // problems that ShowHostingProblem does not display itself.
            if (!ShowHostingProblem(message))
            {
                hostCard.Status.SetHosting("Sharing — waiting for viewers", Colors.Green,
                    "App ID: " + hostCard.AppIdText);
            }
        });

        // Server refused the session outright (bad auth / already joined / at capacity).
        // Without this the Host Session status stayed on "waiting for viewer" forever and the
        // dropped viewer was told "This Host ID is unreachable" with no reason.
        // "Why was I booted?" loop: the server also tells us WHY the viewer didn't get in -
        // a wrong password, an unanswered access request, a machine that is no longer
        // unattended, or a session that is full. Put that in the status panel instead of the
        // 30-second-old "viewer might still be starting" guess, which was wrong all along.
        _hostSession.JoinRejected += reason => _ = Dispatcher.InvokeAsync(() =>
        {
            // An update-required rejection gets its own wording and hint; every other reason is
            // treated as a generic sharing failure.
            if (VeldeVia.Shared.Models.JoinRejectionReasons.IsUpdateRequired(reason))
            {
                _logger.LogError("Hosting refused by the server: this build (v{Current}) is below the server's minimum supported version. {Reason}",
                    UpdateService.CurrentVersion, reason);
                hostCard.Status.SetHosting("Update required to share", Colors.Red);
                statusMessages.Error(reason,
                    "The server no longer accepts this version for sharing. Install the latest " +
                    "VeldeVia (the Update banner on the main window will do it), then start " +
                    "sharing again.");
            }
            else
            {
                hostCard.Status.SetHosting("Sharing failed", Colors.Red);
                statusMessages.Error(reason, "Another connection may already be hosting with this App ID.");
            }
            hostCard.HostButtonContent = "Retry";
            hostCard.IsHostEnabled = true;
        });

        // The viewer finished its handshake but the secure join never completed. Join-MITM
        // (tamper) is the dangerous class: never hand access over on a guess - the host
        // confirms the viewer's own ID first (LOCAL data, never the server).
        _hostSession.JoinAttemptFailed += alert => base.Dispatcher.InvokeAsync(async () =>
        {
            // The handler runs as an async dispatcher callback whose task nobody awaits, so the
            // catch is the only place its failures are seen.
            try { await HandleJoinAttemptFailedAsync(alert); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to surface a failed-join alert to the host"); }
        });

        // A viewer those alerts never reached gets a call-back ASK to accept: starting a
        // session on this machine is the host's decision, so it is never made for them.
        _hostSession.ConnectionApprovalRequested += req => base.Dispatcher.InvokeAsync(async () =>
        {
            try { await HandleConnectionApprovalRequestAsync(req); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to ask the host about an incoming connection"); }
        });

        // Unbridgeable join guard tripped - a viewer is stuck structurally (repeated
        // viewerId on one transport). Surface it to the host: a viewer looping across apps
        // otherwise filled a customer machine with ~9,800 identical unhandled-exception events.
        _hostSession.JoinGuardTripped += alert => base.Dispatcher.InvokeAsync(async () =>
        {
            try { await HandleJoinGuardTrippedAsync(alert); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to surface a join-guard alert to the host"); }
        });
        _hostSession.WebRtcError += msg => base.Dispatcher.InvokeAsync(
            () => statusMessages.Warning("Connection problem: " + msg));
        // Notify viewers before the OS tears down the process. Logoff/Shutdown give only
        // ~2-5 seconds - enough for one synchronous server Disconnect frame + a few
        // session-end control frames per viewer. Best-effort: any error is swallowed so
        // the OS can still close the process.
        //
        // On a Logoff this machine may still hold an unattended registration, and the owning
        // service keeps that registration alive after the user signs out. Then the host is
        // NOT gone: it is relaunching and will be back online in a few seconds. Saying so to
        // the viewer - "please add your friend again" - is exactly wrong, and that is what the
        // user actually saw. NotifyShuttingDown still has to reach viewers that are already
        // watched, because those sessions are torn down at the sign-out regardless; only the
        // "has gone away" verdict must be withheld.
        var app = System.Windows.Application.Current;
        if (app is not null)
        {
            app.SessionEnding += (_, evt) =>
            {
                // Viewers are not told the host is shutting down only on a Logoff where the
                // service will keep hosting; every other reason, including shutdown, still
                // notifies them.
                if (evt.ReasonSessionEnding == ReasonSessionEnding.Logoff
                    && _services.MachineSettings.WillServiceHostAfterSignOut)
                {
                    _logger.LogInformation(
                        "Windows session ending (Logoff) — the service will host this machine, so viewers are left to reconnect rather than told the host is shutting down");
                }
                else
                {
                    _logger.LogInformation("Windows session ending ({Reason}) — notifying viewers", evt.ReasonSessionEnding);
                    // A process that stays resident after WM_QUERYENDSESSION is far
                    // more likely to receive a clean sign-out / shutdown sequence
                    // than one that immediately cancels the session. The actual
                    // peer notification remains best-effort and bounded.
                    try { _hostSession.NotifyShuttingDown(); } catch { /* best-effort */ }
                    // The blocking call is bounded by ViewerJoinSettleMs, which keeps it within
                    // the time the OS leaves before the session ends.
                    try { _services.ServiceControl.NotifySessionEndingBlocking(evt.ReasonSessionEnding.ToString(), ViewerJoinSettleMs); } catch { /* best-effort */ }
                    try
                    {
                        var action = _hostSession.StreamThroughShutdown();
                        _logger.LogInformation("Client-hosted stream-through-shutdown: {Outcome}", action);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Client-hosted stream-through-shutdown failed");
                    }
                }
            };
        }

        _clipboardLinks = new ClipboardLinkClient(
            _logger,
            onLinkOpened: link => _clipboardSync?.AddLink(link),
            onLinkClosed: link => _clipboardSync?.RemoveLink(link));
        // The task is not awaited: the link client runs for the window's lifetime and stops
        // through the _serviceWatch token.
        _clipboardLinks.RunAsync(_serviceWatch.Token);
        _hostSession.ControlChannelOpened += channel => _clipboardSync?.AddLink(channel);

        _hostSession.ControlChannelClosed += channel => _clipboardSync?.RemoveLink(channel);
        _hostSession.MonitorsChanged += () => base.Dispatcher.InvokeAsync(() =>
        {
            // Monitor changes from the in-process session are ignored once the service owns the
            // session, so the bar keeps showing the service's monitors.
            if (_sessionsBar is not null && !_sessionOwnedByService)
                _sessionsBar.SetMonitors(_hostSession.GetMonitors(), _hostSession.CurrentMonitorDevice);
        });
        _hostSession.MonitorSwitchNoted += (device, note) => base.Dispatcher.InvokeAsync(() =>
        {
            if (_sessionOwnedByService) return;   // not this client's session any more
            _sessionsBar?.SetMonitors(_hostSession.GetMonitors(), device);
            ShowMonitorNote(note);
        });
        StartServiceWatchdog();
    }

    private void WireServiceHostEvents()
    {
        // The window shows what the service is hosting as it changes - so the "sharing"
        // card opens the instant the service grants this PC to a caller, instead of
        // staying on its last "Ready to share" view until the next poll comes round.
        _services.ServiceControl.SubscribeAsync(
            status => base.Dispatcher.InvokeAsync(() => OnServiceStatus(status)),
            _serviceWatch.Token);

        // Where each viewer's pointer is, as they move it. The popout's overlay only watched
        // the in-process session, so against the service nothing watched at all - no window
        // in the service's session ever received viewerId, and the overlay has never drawn
        // for a viewer by mouse. The frames arrive on the thread that reads the pipe, which
        // is the same off-thread context the in-process pointer event arrives on; the overlay
        // marshals the actual drawing itself.
        _services.ServiceControl.SubscribeViewerPointersAsync(OnServiceViewerPointer, _serviceWatch.Token);

        // Connection approvals, answered by whoever is in front of this machine. The service
        // can run for days with nobody logged onto its console, and until now it made every
        // viewer wait for a window nobody is looking at before giving up and falling back.
        _services.ServiceControl.ServeConnectionApprovalsAsync(
            OnServiceApprovalRequestedAsync, _serviceWatch.Token);
    }

    /// <summary>
    /// The service asked who should answer about somebody connecting to this machine. Nobody
    /// is logged onto its console, so the window in front of the user decides instead -
    /// which also logs the access exactly as every other entry point does.
    /// </summary>
    private async Task<bool> OnServiceApprovalRequestedAsync(ControlApprovalRequest request)
    {
        // A request with no viewer ID is declined without asking anyone.
        if (request is null || string.IsNullOrWhiteSpace(request.ViewerId))
            return false;

        // Unwrap is needed because InvokeAsync of an async lambda yields a Task<Task<bool>>;
        // awaiting only the outer task would return before the user answers.
        var accept = await Dispatcher.InvokeAsync(() =>
            AskAboutConnectionAsync(request.Source, request.DisplayName, request.ExpiresInSeconds)).Task.Unwrap();
        _logger.LogInformation(
            "Host {Verdict} the connection from {Source} (service-hosted)",
            accept ? "ACCEPTED" : "DECLINED", request.Source);
        // Reporting the outcome is fire-and-forget, so the answer goes back to the service without
        // waiting for the UI update.
        _ = Dispatcher.InvokeAsync(() => ReportApprovalOutcome(request.Source, accept));

        return accept;
    }

    /// <summary>
    /// One frame off the service's control pipe. <c>viewerId</c> and <c>pointerInSurface</c>
    /// in a window's own JSON are what a viewer's own window uses for this - nothing read
    /// either until the service was being watched, because the pipe carried no pointers at
    /// all.
    /// </summary>
    private void OnServiceViewerPointer(ControlPointerFrame frame)
    {
        var update = new ViewerPointerUpdate(
            frame.ViewerId,
            frame.NormX,
            frame.NormY,
            frame.Visible,
            frame.MonitorDevice ?? string.Empty)
        {
            Label = frame.Label,
            ColorIndex = frame.ColorIndex,
            IsHost = frame.IsHost,
            State = frame.State,
        };

        if (update.Visible)
            _viewerPointerOverlay.Update(update, VeldeVia.Shared.Models.PointerLabel.Shorten(update.Label ?? ResolveViewerName(update.ViewerId)));
        else
            _viewerPointerOverlay.Remove(update.ViewerId);
    }

    private void ShowViewersWatching(int viewers, string? uploadShareNote = null)
    {
        // Both null and empty notes mean the picture is not reduced.
        if (string.IsNullOrEmpty(uploadShareNote))
        {
            hostCard.Status.SetHosting($"Sharing — {viewers} watching", Colors.Green);
        }
        else
        {
            // The description line carries the quality + FPS breakdown; keep the
            // headline short so the host card reads cleanly.
            hostCard.Status.SetHosting(
                $"Sharing — {viewers} viewers, picture reduced",
                Colors.DarkOrange, uploadShareNote);
        }
    }

    /// <summary>
    /// Shows a step of the host's three-step ("Step N of 3") progress in the status panel. The
    /// panel's running timer is the single elapsed readout and never resets per step, so there
    /// is no separate elapsed line here; a step that completes just closes the progress.
    /// </summary>
    private void ShowConnectStep(int step, string text, bool done = false)
    {
        // Only a completed step 3 ends the progress readout; a "done" step 1 still shows as
        // progress, for example "Connected to the server (step 1 of 3)".
        if (done && step >= 3) { statusMessages.EndProgress(); return; }
        statusMessages.Progress($"{text} (step {step} of {3})");
    }

    // The host-card step the new window no longer has a home for. The wording is kept so it
    // reads exactly as it did: this now ends up in the status panel, where the timer the panel
    // runs carries the elapsed half of it.
    private static void ShowConnectStep(ConnectFeedback feedback, int step, string text, bool done = false)
    {
        if (done && step >= 3) { feedback.End(); return; }
        feedback.Progress($"{text} (step {step} of {3})");
    }

    /// <summary>
    /// Derives the viewing "module" status from live outbound connections, briefly
    /// delayed while every connection is mid-ICE so the pill doesn't flash GREEN
    /// → ORANGE for a connection the user just clicked.
    /// </summary>
    private void RefreshViewingStatus()
    {
        var active = _viewerConnections.Connections;
        var connected = active.Count(c => c.State == RtcConnectionState.Connected);
        // A connection that is not yet Connected, or a connect that has not yet produced a
        // connection, both count as attempting.
        var anyAttempting = _viewerConnectsInProgress > 0 || active.Count > connected;

        var detail = string.Join("\n",
            active.Select(c => $"{RecentHostsStore.GetFriendlyName(c.HostId) ?? c.HostId}: {c.State}"));

        // Only log a viewing-status transition, never a 1 Hz reconnect poll. The RDP-style
        // connecting overlay covered 53 attempts crawling up and down every couple of
        // seconds for 20 minutes, and every one of those reflows wrote the same line again.
        // A connected viewer's per-frame movement is not the client's business; what
        // happened on the wire is the server's, in the server's own log.
        var summary = $"{connected} live, {_viewerConnectsInProgress} connecting, " +
                      string.Join(", ", active.Select(c => $"{c.HostId}={c.State}"));
        // The summary is logged only when it changes, so a repeated identical poll writes nothing.
        if (summary != _lastViewingStatusLogged)
        {
            _logger.LogInformation("Viewing status: {Summary}", summary);
            _lastViewingStatusLogged = summary;
        }

        // Live connections alongside an ongoing attempt show orange rather than green.
        if (connected > 0)
            connectCard.Status.SetViewing(connected == 1 ? "Viewing 1 host" : $"Viewing {connected} hosts",
                anyAttempting ? Colors.DarkOrange : Colors.Green, detail);
        else if (anyAttempting)
            connectCard.Status.SetViewing("Connecting…", Colors.Orange, detail.Length > 0 ? detail : null);
        else
            connectCard.Status.SetViewing(null, Colors.Gray);
    }

    /// <summary>
    /// The host prefix is added only when more than one connection exists, so a single session's
    /// messages stay unprefixed.
    /// </summary>
    private string ForHost(string hostId, string text)
        => _viewerConnections.Count <= 1
            ? text
            : $"{RecentHostsStore.GetFriendlyName(hostId) ?? hostId}: {text}";
}
