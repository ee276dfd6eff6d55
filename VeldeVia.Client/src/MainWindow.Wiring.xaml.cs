using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using VeldeVia.Client;
using VeldeVia.Shared.Control;
using VeldeVia.Client.Views;
using VeldeVia.Engine.Clipboard;
using VeldeVia.Engine.Models;
using VeldeVia.Shared.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Models;
using VeldeVia.Client.Services;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Shell;

namespace VeldeVia.Client
{
    public partial class MainWindow : Window
    {
        // ==================== Service (elevated background process) ====================
        // Called on the UI dispatcher whenever the service publishes its status: it owns
        // the session while attended, so the cards must show what IT sees, not what this
        // client's own HostSessionManager does (that one is idle by design).
        private void OnServiceStatus(ControlStatus? status)
        {
            // Stored before the early return below, so a refusal handler can snap the toolbar back
            // to the latest service status even while this client's own session is active.
            _lastServiceStatus = status;

            // While this client's own session is active, the service status is not rendered.
            if (_hostSession.IsActive)
            {
                return;
            }

            // Last viewer gone: clear the pointer overlay and re-arm the
            // "someone is sharing" banner, so the NEXT share announces itself too.
            if (status != null && status.ViewerCount == 0)
            {
                // Reaching zero re-arms the banner, so a session where viewers leave and later
                // return flashes it again for the new first viewer.
                _viewerPointerOverlay.Clear();
                _sharingBannerShownThisSession = false;
            }

            // The first viewer has arrived: briefly flash the sharing-started banner
            // on the shared monitor.
            if (status != null && status.ViewerCount > 0 && _serviceViewerCountSeen == 0 && !_sharingBannerShownThisSession
                && _services.Settings.Current.ShowSharingStartedBanner)
            {
                // Set before Flash so a second status arriving while the banner shows cannot flash
                // it twice.
                _sharingBannerShownThisSession = true;
                _logger.LogInformation("First viewer connected (service-hosted) — flashing sharing-started banner");
                // A null monitor device is passed as an empty string rather than null.
                _sharingBanner.Flash(status.CurrentMonitorDevice ?? string.Empty, seconds: 3);
            }
            // Recorded only for a real status: a null status (service unreachable) keeps the last
            // count, so reconnecting with viewers still present does not count as a first arrival.
            if (status != null)
            {
                _serviceViewerCountSeen = status.ViewerCount;
            }

            if (status == null)
            {
                // A null status means the service is not answering; the cards keep their previous
                // contents apart from this line.
                hostCard.Status.SetHosting("Reconnecting to the service…", System.Windows.Media.Colors.Orange);
                return;
            }

            if (status.Hosting)
            {
                hostCard.HostButtonContent = "Restart Host";
                hostCard.IsHostEnabled = true;
                RefreshHostSessionViews(ToViewerInfos(status));
                _sessionsBar?.SetSessionInputState(status.SessionKeyboardEnabled, status.SessionMouseEnabled);
                ApplyServiceMonitors(status);
                ShowServiceMonitorNote(status);
                statusMessages.EndProgress();

                // _serviceWasHosting is cleared whenever the service reports not hosting, so each
                // fresh hosting run passes through here once and shows the ready state.
                if (!_serviceWasHosting)
                {
                    // First time the service reports us hosting: show the app id it
                    // generated and continue as when hosting is ready for viewers.
                    _serviceWasHosting = true;
                    if (!string.IsNullOrEmpty(status.AppId))
                    {
                        hostCard.AppIdText = status.AppId;
                    }
                    // Fire and forget: this handler runs on the dispatcher and must not wait for
                    // the ready work.
                    _ = OnHostReadyForViewersAsync();
                }
                else if (status.ViewerCount > 0)
                {
                    // The viewer branch is skipped on the first hosting status even with viewers
                    // present; the ready path handles that status instead.
                    ShowViewersWatching(status.ViewerCount, status.UploadShareNote);
                }
                else
                {
                    hostCard.Status.SetHosting("Sharing — waiting for viewers", System.Windows.Media.Colors.Green, "App ID: " + hostCard.AppIdText);
                }
                // Called on every hosting status, whichever branch ran above.
                ShowHostingProblem(status.HostingProblem);
            }
            else
            {
                _serviceWasHosting = false;
                hostCard.HostButtonContent = "Start Hosting";
                hostCard.IsHostEnabled = true;
                // With no reason given, the status line keeps its previous text.
                if (status.NotHostingReason != null)
                {
                    hostCard.Status.SetHosting("Not sharing", System.Windows.Media.Colors.Gray, status.NotHostingReason);
                }
                // The service stopped hosting: drop the now-stale viewer list if we
                // were the ones showing it.
                if (_sessionOwnedByService)
                {
                    // Guarded by ownership so a session this client runs itself is not wiped by
                    // the service's report.
                    RefreshHostSessionViews(Array.Empty<ConnectedViewerInfo>());
                }
            }
        }

        /// <summary>
        /// Every service viewer is marked authenticated, since the service reports only viewers it
        /// has admitted. An empty or null list maps to a shared empty array.
        /// </summary>
        private static IReadOnlyList<ConnectedViewerInfo> ToViewerInfos(ControlStatus status)
        {
            var viewers = status.Viewers;
            if (viewers == null || viewers.Count == 0)
            {
                return Array.Empty<ConnectedViewerInfo>();
            }
            return viewers
                .Select(v => new ConnectedViewerInfo(
                    v.ViewerId, v.ConnectedAtUtc, IsConnected: true, v.DisplayName,
                    v.IsRecording, v.KeyboardEnabled, v.MouseEnabled))
                .ToList();
        }

        // ==================== Disconnecting connected viewers ====================

        // Every entry point (context menu, right-click, Disconnect button) lands here,
        // and each request is logged with where it was routed.
        private void DisconnectViewerRouted(string viewerId, string from)
        {
            _logger.LogInformation("Disconnect clicked ({From}) for viewer {ViewerId}; session owner is {Owner}",
                from, viewerId, _sessionOwnedByService ? "the service" : "this client");
            _ = DisconnectViewerAsync(viewerId, reportFailure: true);
        }

        // Disconnect one viewer through whoever owns ITS session; a refusal is logged
        // and, when asked for, shown to the user.
        private async Task<bool> DisconnectViewerAsync(string viewerId, bool reportFailure)
        {
            // Only the service path can fail; a local disconnect always reports success.
            if (!_sessionOwnedByService)
            {
                _hostSession.DisconnectViewer(viewerId);
                return true;
            }

            var (ok, error) = await _services.ServiceControl
                .DisconnectViewerAsync(viewerId, CancellationToken.None);
            if (ok)
            {
                return true;
            }
            _logger.LogWarning("The service refused to disconnect viewer {ViewerId}: {Error}", viewerId, error);
            if (reportFailure)
            {
                // Dispatcher.InvokeAsync brings the dialog onto the UI thread, because the await
                // above may resume elsewhere.
                await Dispatcher.InvokeAsync(() => System.Windows.MessageBox.Show(this,
                    "Could not disconnect that viewer.\n\n" + error,
                    "Disconnect viewer", MessageBoxButton.OK, MessageBoxImage.Warning));
            }
            return false;
        }

        // ----- Disconnect ALL -----
        //
        // Every entry point (context menu, right-click, the buttons) lands here. Each
        // viewer is disconnected through whoever owns its session, and the outcome is
        // reported.
        private async Task DisconnectAllRoutedAsync(string from, Window? owner)
        {
            // Distinct guards against one viewer id listed twice, which would send two disconnects
            // and inflate both the count in the dialog and the failure tally.
            var ids = _lastViewers.Select(v => v.ViewerId).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0)
            {
                return;   // Nothing connected: the empty state IS the answer, no dialog.
            }

            // Defaults to No, so pressing Enter by accident keeps everyone connected.
            var confirm = MessageBox.Show(owner ?? this,
                $"Disconnect all {ids.Count} viewers?\n\n" +
                "Every viewer's session ends now. They can connect again with " +
                "this computer's ID and password.",
                "Disconnect all viewers", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
            {
                return;   // Refused: says nothing (nothing happened, nothing to report).
            }

            _logger.LogInformation("Disconnect all clicked ({From}): {Count} viewer(s); session owner is {Owner}",
                from, ids.Count, _sessionOwnedByService ? "the service" : "this client");

            // Each viewer through WHOEVER owns ITS session, with its answer kept.
            int failed = 0;
            // Sequential on purpose: each request waits for the previous answer, and failures are
            // counted rather than each showing its own dialog (reportFailure: false).
            foreach (var viewerId in ids)
            {
                if (!await DisconnectViewerAsync(viewerId, reportFailure: false))
                {
                    failed++;
                }
            }

            // Reported as what happened.
            if (failed == 0)
            {
                statusMessages.Info($"Disconnected all {ids.Count} viewers");
                return;
            }
            // Example: 5 viewers with 2 refused gives "Disconnected 3 of 5 viewers".
            statusMessages.Warning($"Disconnected {ids.Count - failed} of {ids.Count} viewers");
            MessageBox.Show(owner ?? this,
                $"{failed} of {ids.Count} viewers could not be disconnected. The service refused; " +
                "the log has the reason.",
                "Disconnect all viewers", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ----- Switching which display is shared, while hosting -----
        //
        // Applies the service's latest status to the sessions toolbar — called on every
        // status, so the combo follows WHOEVER switched.
        private void ApplyServiceMonitors(ControlStatus? status)
        {
            var monitors = status?.Monitors;
            // An empty or missing monitor list leaves the combo as it was rather than clearing it.
            if (_sessionsBar == null || monitors == null || monitors.Count == 0)
            {
                return;
            }
            _sessionsBar.SetMonitors(
                monitors.Select(m => new MonitorInfo(m.DeviceName, m.Index, 0, 0, m.Width, m.Height, m.IsPrimary)).ToList(),
                status?.CurrentMonitorDevice ?? string.Empty);
        }

        // The status carries a human-readable note tagged with an id, so a re-sent copy
        // never lands twice; the first status seen only records the id.
        private void ShowServiceMonitorNote(ControlStatus status)
        {
            // The seen id starts negative, so the first status only records it; a note already
            // present at startup is not shown.
            int previous = _serviceMonitorNoteIdSeen;
            _serviceMonitorNoteIdSeen = status.MonitorNoteId;
            // Example: seen id 3, and a status arrives with id 4 and a note, so it is shown.
            // Another status with id 4 is ignored.
            if (previous >= 0 && status.MonitorNoteId != previous && !string.IsNullOrEmpty(status.MonitorNote))
            {
                ShowMonitorNote(status.MonitorNote);
            }
        }

        // A "which display is shared" note goes to the log, the status line and the
        // tray balloon.
        private void ShowMonitorNote(string note)
        {
            _logger.LogInformation("Shared monitor note: {Note}", note);
            statusMessages.Info(note);
            _tray.ShowMonitorNotice(note);
        }

        // Ask the service to switch the shared display; on success, also store it as this
        // user's preferred capture monitor.
        private async Task SetServiceSessionMonitorAsync(string deviceName)
        {
            var (ok, error) = await _services.ServiceControl
                .SetSessionMonitorAsync(deviceName, CancellationToken.None);
            if (ok)
            {
                // Case-insensitive comparison keeps the settings file from being rewritten when
                // only the case of the device name differs.
                if (!string.Equals(_services.Settings.Current.PreferredCaptureMonitor, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _services.Settings.Current.PreferredCaptureMonitor = deviceName;
                    _services.Settings.Save();
                    _logger.LogInformation("Shared display is now {Device} for this user's sessions too",
                        string.IsNullOrEmpty(deviceName) ? "the primary display" : deviceName);
                }
                return;
            }

            _logger.LogWarning("The service refused to switch to monitor {Device}: {Error}", deviceName, error);
            await Dispatcher.InvokeAsync(() =>
            {
                // Re-applying the last status undoes the user's selection in the combo, which
                // changed before the request was sent.
                ApplyServiceMonitors(_lastServiceStatus);   // Snap the combo back to reality.
                System.Windows.MessageBox.Show(this,
                    "Could not switch which display is shared.\n\n" + error,
                    "Shared display", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        // ----- Session controls toolbar: the LIVE keyboard/mouse toggles -----

        // Ask the service to change the session's keyboard/mouse input (optimistic UI
        // already moved; revert on refusal).
        private async Task SetServiceSessionInputAsync(string which, bool enabled)
        {
            var (ok, error) = await _services.ServiceControl
                .SetSessionInputAsync(which, enabled, CancellationToken.None);
            if (ok)
            {
                return;
            }

            _logger.LogWarning("The service refused to set session {Which} input: {Error}", which, error);
            await Dispatcher.InvokeAsync(() =>
            {
                var status = _lastServiceStatus;   // Snap the toggles back to reality.
                if (status != null)
                {
                    // With no status received yet, the toggles stay as the user left them.
                    _sessionsBar?.SetSessionInputState(status.SessionKeyboardEnabled, status.SessionMouseEnabled);
                }
                System.Windows.MessageBox.Show(this,
                    "Could not change what viewers may control.\n\n" + error,
                    "Session controls", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void WireViewerManagerEvents()
        {
            _viewerConnections.ActiveCountChanged += count =>
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // The count is stored on the UI thread, the same thread that reads it.
                    _lastViewerConnectionCount = count;
                    RefreshConnectedHosts();
                });
        }

        // One record in the Connected Hosts list -> one card, titled with the host's
        // friendly name when one is saved.
        private void RefreshConnectedHosts()
        {
            RefreshViewingStatus();
            connectedHosts.SetHosts(_viewerConnections.Connections
                .Select(c =>
                {
                    // The host id is the fallback title when no friendly name is saved.
                    var named = RecentHostsStore.GetFriendlyName(c.HostId);
                    return new ConnectedHostsCard.HostConnectionInfo
                    {
                        Key = c.Id,
                        HostId = c.HostId,
                        Title = named ?? c.HostId,
                        ConnectedAtUtc = c.ConnectedAtUtc,
                        State = HostConnectionPresentation.Describe(c.State),
                        Health = HostConnectionPresentation.HealthOf(c.State)
                    };
                })
                .ToList());
        }

        // A connected-host card was clicked: restore its viewer window if minimized and
        // bring it to the front.
        private void FocusViewerWindow(string key)
        {
            var connection = _viewerConnections.Connections.FirstOrDefault(c => c.Id == key);
            if (connection == null)
            {
                // The connection may have closed between rendering the card and the click.
                return;
            }
            var window = connection.Window;
            if (window.WindowState == WindowState.Minimized)
            {
                // Activate alone does not restore a minimized window, so the state is restored
                // first.
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }

        // ==================== Tray integration ====================

        private void WireTrayEvents()
        {
            _tray.ShowRequested += () => _ = Dispatcher.InvokeAsync(ShowFromTray);
            _tray.ExitRequested += () => _ = Dispatcher.InvokeAsync(ExitApplication);
            _tray.ConnectRequested += id => _ = Dispatcher.InvokeAsync(() => QuickConnect(id));
            // The tray asks for the current host list each time, built on the UI thread.
            _tray.HostsProvider = () => Dispatcher.CheckAccess()
                ? TrayHosts()
                : Dispatcher.Invoke(TrayHosts);
        }

        private IReadOnlyList<TrayIconController.TrayHost> TrayHosts()
        {
            // A status older than the freshness window is SAID unknown until the answer
            // that proves otherwise lands — then the next open of the menu is exact.
            var fresh = _lastStatusAnswerTick != 0
                && Environment.TickCount64 - _lastStatusAnswerTick <= (long)StaleStatusAfter.TotalMilliseconds;
            // Starts a refresh but does not wait for it; this open of the menu uses the current
            // answer or unknown, and the next open sees the new one.
            RefreshHostStatusesSoon();
            return _recentHosts.Select(h =>
                new TrayIconController.TrayHost(h.Id, h.DisplayText, fresh ? h.OnlineStatus : null)).ToList();
        }

        // One-click connect from the tray submenu or a quick-connect tile: the saved
        // password when there is one, otherwise the existing prefill-and-focus path.
        private void QuickConnect(string hostId, ConnectOrigin origin = ConnectOrigin.Other)
        {
            var entry = _recentHosts.FirstOrDefault(h => h.Id == hostId);
            if (entry == null)
            {
                // The tray or a tile may hold an id saved since the list was last loaded, so the
                // list is reloaded once before giving up.
                RefreshRecentHostsList();
                entry = _recentHosts.FirstOrDefault(h => h.Id == hostId);
                if (entry == null)
                {
                    return;
                }
            }

            // When a connect can't start now, the window is only shown and no new connect begins.
            if (!connectCard.IsConnectEnabled)
            {
                ShowFromTray();
                return;
            }

            connectCard.SelectedItem = entry;
            _logger.LogInformation("Quick connect to saved host {HostId} ({Password})",
                hostId, string.IsNullOrEmpty(entry.SavedPassword) ? "no saved password - asking" : "saved password");
            if (string.IsNullOrEmpty(entry.SavedPassword))
            {
                ShowFromTray();
                statusMessages.Info("Enter the password for " + entry.DisplayText + " to connect");
                // Without a saved password no connect is attempted; the host stays selected so
                // that typing the password is enough.
                connectCard.FocusPassword();
                return;
            }

            // A tile connect passes the host id along; every other origin keeps a plain connect.
            ConnectViewerAsync(origin, origin == ConnectOrigin.Tile ? hostId : null);
        }

        // ==================== Clipboard history & quick paste ====================

        // The history window is opened from the sidebar; if it's already up, just raise it.
        private void ShowClipboardHistory()
        {
            // IsLoaded guards against a reference to a window that is no longer on screen.
            if (_clipboardHistoryWindow != null && _clipboardHistoryWindow.IsLoaded)
            {
                _clipboardHistoryWindow.Activate();
                return;
            }

            _clipboardHistoryWindow = new ClipboardHistoryWindow(
                _clipboardHistory,
                () => _services.Settings.Current.ClipboardHistoryEnabled,
                () =>
                {
                    // This callback enables history from inside the window: save the setting,
                    // start recording and re-apply quick paste so the hotkey follows.
                    _services.Settings.Current.ClipboardHistoryEnabled = true;
                    _services.Settings.Save();
                    _clipboardHistoryRecorder.SetEnabled(true);
                    ApplyQuickPaste();
                });
            // Clearing the field on close lets the next open create a new window instead of
            // activating a closed one.
            _clipboardHistoryWindow.Closed += (_, _) => _clipboardHistoryWindow = null;
            _clipboardHistoryWindow.Show();
            _clipboardHistoryWindow.Activate();
        }

        // The quick paste hotkey is active only while both clipboard history and the
        // quick paste menu are enabled.
        private void ApplyQuickPaste()
        {
            var s = _services.Settings.Current;
            _quickPasteHook.SetEnabled(s.ClipboardHistoryEnabled && s.QuickPasteMenuEnabled);
        }

        // A list of what you last copied, at the cursor. Picking one becomes the
        // clipboard and is pasted where you're typing.
        private async Task ShowQuickPasteAsync(IntPtr foreground)
        {
            try
            {
                // The window the menu returns focus to: the ROOT of the pressed window.
                var target = QuickPasteMenu.RootOf(foreground);
                var choice = _quickPasteMenu.Show(_clipboardHistory.Entries.ToList());
                if (choice.OpenHistory)
                {
                    ShowClipboardHistory();
                    return;
                }
                // A null text means the menu was dismissed without a choice.
                if (choice.Text == null)
                {
                    return;
                }

                // Tell the paste whether the target is one of our own viewer windows.
                bool isOurs = target != IntPtr.Zero &&
                    Application.Current.Windows.OfType<ViewerWindow>()
                        .Any(w => new WindowInteropHelper(w).Handle == target);
                await _quickPasteMenu.PasteAsync(choice.Text, target, isOurs);
            }
            catch (Exception ex)
            {
                // Runs from a hotkey with nobody awaiting it, so a failure is logged and not
                // thrown.
                _logger.LogWarning(ex, "Quick paste failed");
            }
        }

        // ==================== Countdown Event Wiring ====================

        private void WireCountdownEvents()
        {
            _autoHostCountdown.TextChanged += text => statusMessages.SetIdleText(text);
            // When the countdown finishes, hosting starts the same way as the Start button.
            _autoHostCountdown.Elapsed += StartHost;
        }

        // ==================== Sidebar Event Wiring ====================

        private void WireSidebarEvents()
        {
            sidebar.IsExpanded = _services.Settings.Current.SidebarExpanded;
            sidebar.ExpandedChanged += expanded =>
            {
                _services.Settings.Current.SidebarExpanded = expanded;
                _services.Settings.Save();
            };
            sidebar.SignInClicked += (_, _) => ShowLoginWindow();
            sidebar.SignOutClicked += (_, _) =>
            {
                _services.Auth.Logout();
                sidebar.SetAuthState(false, null);
            };
            // A saved sign-in the server refused is dropped on the engine's thread; the sidebar follows.
            _services.Auth.SessionRejected += () => Dispatcher.InvokeAsync(() =>
                sidebar.SetAuthState(_services.Auth.IsLoggedIn, _services.Auth.CurrentEmail));
            sidebar.SavedHostsClicked += (_, _) => ShowSavedHostsWindow();
            sidebar.ClipboardHistoryClicked += (_, _) => ShowClipboardHistory();
            sidebar.SettingsClicked += (_, _) => ShowSettingsWindow();
            sidebar.CheckUpdatesClicked += (_, _) => CheckForUpdatesAsync(UpdateCheckOrigin.Sidebar);
            sidebar.SetInstallKind(!InstallLayout.IsPerUser);
            sidebar.EnableFullControlClicked += (_, _) => EnableFullControlAsync("sidebar shield", null);
            sidebar.HelpClicked += (sender, _) => ShowHelpMenu((FrameworkElement)sender);
            sidebar.AboutClicked += (_, _) => System.Windows.MessageBox.Show(
                $"VeldeVia v{UpdateService.CurrentVersion}\n\n" +
                "Remote desktop and screen sharing.",
                "About VeldeVia",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // ==================== Card Event Wiring ====================

        private void WireCardEvents()
        {
            hostCard.CopyAppIdClicked += (_, _) => CopyToClipboard(hostCard.AppIdText, "App ID copied", "Failed to copy App ID");
            hostCard.CopyPasswordClicked += (_, _) => CopyToClipboard(hostCard.PasswordText, "Password copied", "Failed to copy password");
            hostCard.CopyBothClicked += (_, _) => CopyShareMessage();
            hostCard.RefreshPasswordClicked += async (_, _) => await RefreshSessionPasswordAsync();
            hostCard.HostStartClicked += (_, _) => StartHost();

            connectCard.ConnectClicked += (_, _) => ConnectViewerAsync(ConnectOrigin.Card, null);

            // The Connect card's edit pencil saved a host: reload the dropdown from the
            // store and keep the edited host selected.
            connectCard.HostEdited += (id, added) =>
            {
                _logger.LogInformation("Saved host {HostId} {Action} from the Connect card's pencil",
                    id, added ? "added with a name" : "renamed");
                RefreshRecentHostsList();
                connectCard.ReselectHost(id);
            };

            // Quick connect: the same one-click path as the tray's Connect submenu.
            quickConnect.ConnectRequested += id => QuickConnect(id, ConnectOrigin.Tile);
            quickConnect.ManageRequested += ShowSavedHostsWindow;
            quickConnect.WakeRequested += WakeSavedHost;

            connectedViewers.ContentChanged += UpdateConnectionTabs;
            connectedHosts.ContentChanged += UpdateConnectionTabs;
            UpdateConnectionTabs();
        }

        private void ConnectionTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the window is still initializing.
            if (connectedViewers == null || connectedHosts == null)
            {
                return;
            }
            _connectionTabs.Select(sender == tabHosts ? ConnectionTab.Hosts : ConnectionTab.Viewers);
            ShowSelectedConnectionTab();
        }

        private void ShowConnectionTab(ConnectionTab tab)
        {
            if (tab == ConnectionTab.Viewers)
            {
                _connectionTabs.OnViewerWaiting();
            }
            else
            {
                _connectionTabs.OnConnectionAdded();
            }
            ShowSelectedConnectionTab();
        }

        private void ShowSelectedConnectionTab()
        {
            bool hosts = _connectionTabs.Selected == ConnectionTab.Hosts;
            // Set only on change, since setting IsChecked raises Checked and would call back into
            // this method.
            if (tabHosts.IsChecked != hosts)
            {
                tabHosts.IsChecked = hosts;
            }
            if (tabViewers.IsChecked != !hosts)
            {
                tabViewers.IsChecked = !hosts;
            }
            connectedViewers.Visibility = hosts ? Visibility.Collapsed : Visibility.Visible;
            connectedHosts.Visibility = hosts ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateConnectionTabs()
        {
            txtTabViewers.Text = ConnectionTabs.ViewersLabel(connectedViewers.ViewerCount);
            txtTabHosts.Text = ConnectionTabs.HostsLabel(connectedHosts.HostCount);
            var waitingText = ConnectionTabs.WaitingLabel(connectedViewers.PendingCount);
            // A null label means nobody is waiting; the chip is then hidden.
            txtWaiting.Text = waitingText ?? string.Empty;
            waitingChip.Visibility = waitingText == null ? Visibility.Collapsed : Visibility.Visible;
            ShowSelectedConnectionTab();
        }

        // A click on a quick-connect tile's wake button: send a magic packet to the saved
        // MAC address and report the result.
        private void WakeSavedHost(RecentHostEntry entry)
        {
            var mac = entry.MacAddress;
            // Hosts without a saved MAC address get no wake attempt and no message.
            if (string.IsNullOrEmpty(mac))
            {
                return;
            }
            // The packet goes to UDP port 9.
            var wake = WakeOnLan.Send(mac, 9);
            if (wake.AnySent)
            {
                // The send time is recorded only when a datagram actually went out.
                WakeOnLan.NoteWakeSent(entry.Id, Environment.TickCount64);
            }
            _logger.LogInformation("Quick connect wake for saved host {HostId}: {Datagrams} datagram(s), {Directed} directed broadcast(s)",
                entry.Id, wake.Datagrams, wake.DirectedBroadcasts);

            if (!wake.AnySent)
            {
                MessageBox.Show(this,
                    "Could not send the Wake-on-LAN signal — no network interface accepted it.\n\n" +
                    "Check that this computer is connected to a network.",
                    "Wake-on-LAN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Directed broadcasts are more likely to cross a router than a general broadcast, so
            // the hint text depends on whether any were sent.
            statusMessages.Info("Wake signal sent to " + entry.DisplayText,
                wake.DirectedBroadcasts > 0
                    ? "Not confirmed by the computer. Works on the same local network only; give it a moment, then connect."
                    : "Sent only as a general broadcast, which many routers drop. Same local network only.");
        }
    }
}
