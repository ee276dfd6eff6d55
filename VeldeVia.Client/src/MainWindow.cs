/*
 * Runs a viewer's connection attempt from the main window. It reads the host id and password from
 * the connect card and refuses empty, self or duplicate input before any server contact. It can
 * turn a session code into a host id, then creates a viewer session and wires signaling and WebRTC
 * events to local handlers that share one ConnectionScope. After the join request it waits a
 * settle window, and only a join that survives it is saved to recent hosts. A counter of connects
 * in progress is raised once input passes and lowered in the outer finally. A second method sends
 * a per-viewer input toggle either to the background service or to the in-process host session.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Models;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Services;
using VeldeVia.Engine;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client;

public partial class MainWindow
{
    /// <summary>
    /// origin and tileHostId are used only to build the ConnectFeedback, which carries every
    /// progress step and error of this attempt.
    /// </summary>
    private async Task ConnectViewerAsync(
        ConnectOrigin origin,
        string? tileHostId = null)
    {
        // Set true only just before the in-progress counter is incremented, so the finally
        // decrements only counted attempts; input refusals that return earlier leave the counter
        // untouched.
        var connectCounted = false;

        // Built before any check, so every early exit reports on the same surface.
        var feedback = new ConnectFeedback(this, origin, tileHostId);
        feedback.Begin();
        // The attempt's state that the join, session-end and ICE handlers share.
        var scope = new ConnectionScope { connectScope = new ConnectScope { window = this, feedback = feedback } };

        // The outer try/finally releases the in-progress counter even when the inner catch handler
        // itself throws.
        try
        {
            try
            {
                // A manual connect stops any pending auto-host countdown before anything else
                // runs.
                _autoHostCountdown.Cancel();
                // When a mandatory update blocks connecting, the button is re-enabled so the
                // attempt can be retried after updating.
                if (!EnsureNotBlockedByMandatoryUpdate("Connecting to a host"))
                {
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                // The selected tile wins over the manual box.
                var selectedTile = connectCard.SelectedHostEntry;
                // A selected tile's Id is used as is; otherwise the box text is trimmed, e.g. "
                // abc " becomes "abc" before normalizing.
                string raw = selectedTile != null
                    ? selectedTile.Id
                    : connectCard.SessionIdText.Trim();
                // The un-normalized input is kept because session-code detection further down
                // works on what the user typed, while hostId holds the normalized form.
                string trimmed = raw;
                var hostId = SessionIdParser.Normalize(raw);
                _logger.LogDebug("Resolved session ID: '{Raw}' → '{HostId}'", trimmed, hostId);

                if (string.IsNullOrWhiteSpace(hostId))
                {
                    // Before ANY server contact: an empty id is pure client input error.
                    _logger.LogInformation(
                        "Connect refused before contacting the server: no App ID was entered");
                    feedback.Error("Enter the host's App ID to connect", null);
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                if (!EnsureNotSelfConnect(hostId, feedback)) return;

                var viewerPassword = connectCard.PasswordText.Trim();
                if (string.IsNullOrEmpty(viewerPassword))
                {
                    feedback.Error("Enter the host's password to connect", null);
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                // The comparison ignores case, so "ABC" and "abc" count as the same host;
                // answering No cancels, and Yes goes on to open a second window to that host.
                if (_viewerConnections.Connections.Any(c => string.Equals(c.HostId, hostId, StringComparison.OrdinalIgnoreCase)) &&
                    MessageBox.Show(this,
                                    $"You are already connected to host {hostId}.\n\nOpen another window to the same host?",
                                    "Already connected",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    statusMessages.Info("Connect cancelled — already viewing this host");
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                // The host session is not stopped; hosting and viewing run side by side.
                if (_hostSession.IsActive)
                    _logger.LogInformation("Host session stays active while connecting as viewer (independent stacks)");

                // From here on the attempt counts as in progress and the button stays disabled
                // until an exit re-enables it.
                connectCard.IsConnectEnabled = false;
                statusMessages.ClearError();
                connectCounted = true;
                _viewerConnectsInProgress++;
                RefreshViewingStatus();

                var signalingUrl = _services.ServerConfig.SignalingHubUrl;
                // The signaling token is fetched before any session code is resolved.
                var signalingToken = await _services.DemoTokens.GetDemoTokenAsync();

                // When the input parses as a session code, the server lookup replaces hostId, and
                // the self-connect check runs again because the resolved id may belong to this
                // machine.
                if (SessionIdParser.TryExtractSessionCode(trimmed, out var scannedCode))
                {
                    _logger.LogInformation("Input '{Raw}' looks like a session code — resolving", trimmed);
                    var resolved = await _services.SessionCodes.ResolveCodeAsync(scannedCode);
                    // A null result means the code is unknown or expired.
                    if (resolved == null)
                    {
                        feedback.Error("Session code not found or expired", "Ask the host for a new code.");
                        connectCard.IsConnectEnabled = true;
                        return;
                    }

                    hostId = resolved;
                    if (!EnsureNotSelfConnect(hostId, feedback))
                    {
                        feedback.End();
                        return;
                    }
                }

                // A connection-ending action on this host's join may still be in flight.
                // Let it finish first, so it cannot land on the new join.
                await _viewerConnections.WaitForPendingCleanupsAsync(hostId);

                // A blank display-name setting falls back to "user@machine" from the environment.
                var rawDisplayName = _services.Settings.Current.ViewerDisplayName?.Trim();
                var displayName = string.IsNullOrWhiteSpace(rawDisplayName)
                    ? $"{Environment.UserName}@{Environment.MachineName}"
                    : rawDisplayName;
                // SessionIdentity.Id is one static value, so each connect overwrites it with its
                // own host id.
                VeldeVia.Engine.Services.SessionIdentity.Id = hostId;
                // The environment's token getter is handed in so the session can fetch a fresh
                // signaling token later.
                var session = await VeldeVia.Engine.VeldeViaEngine.CreateViewerSessionAsync(
                    _services,
                    signalingUrl,
                    signalingToken,
                    displayName,
                    hostId,
                    ((IEngineEnvironment)_services).GetSignalingTokenAsync);
                var viewerSignalingClient = session.Signaling;
                var viewerWebRtcService = session.WebRtc;

                ShowConnectStep(feedback, 1, "Connecting to the server…");
                _logger.LogInformation("Viewer: connecting to signaling server at {Url}", signalingUrl);

                // WebRTC events can arrive off the UI thread, so feedback updates are queued to
                // the dispatcher.
                viewerWebRtcService.OnConnected += () => _dispatcher.BeginInvoke(() =>
                {
                    _logger.LogInformation("Viewer: WebRTC connected to the host — video may take a few more seconds to start");
                    feedback.SignalConnected();
                });
                // OnViewerIceStateChanged is a local function declared below; it ignores states
                // until scope.connection has been set.
                viewerWebRtcService.OnIceStateChanged += OnViewerIceStateChanged;
                // The viewer's end of the clipboard sync, as the host session hands on its channels;
                // a closed channel leaves the sync by itself.
                viewerWebRtcService.ControlChannelOpened += channel => _clipboardSync?.AddLink(channel);

                // The signaling hub must be started before the join request; step 1 is marked done
                // only after this completes.
                await viewerSignalingClient.StartAsync();
                ShowConnectStep(feedback, 1, "Connected to the server", done: true);
                _logger.LogInformation("Viewer: signaling server connected");

                // The tray notification is raised on the thread pool rather than on the
                // dispatcher.
                await Task.Run(() =>
                {
                    _tray.ShowStartupNotification("VeldeVia", "Connecting to a remote computer from VeldeVia");
                });

                viewerSignalingClient.OnRejoinedAfterReconnect += rejoinedActualHostId =>
                    _logger.LogInformation(
                        "Viewer: signaling rejoined for host {ConnectHostId} (active host route {ActualHostId})",
                        hostId,
                        rejoinedActualHostId);
                // Declared before the route-change handler so the handler captures the variable;
                // until the window is built, the null-conditional call makes the event a no-op.
                ViewerWindow? viewerWindow = null;
                viewerSignalingClient.OnRouteChangedWhileSignalingAlive += () =>
                    _dispatcher.BeginInvoke(() => viewerWindow?.RequestHostConnectionRecover());

                ShowConnectStep(feedback, 2, "Joining the session…");
                _logger.LogInformation("Viewer: joining session for host {HostId}", hostId);
                // Session-ready means authentication passed, but WebRTC may still be connecting,
                // so the button stays disabled and only gets focus.
                viewerSignalingClient.OnSessionReady += () =>
                {
                    _logger.LogInformation("Viewer: host {HostId} is ready (auth passed) — waiting for WebRTC to connect", hostId);
                    feedback.SignalSessionReady();
                    _ = Dispatcher.BeginInvoke(() =>
                    {
                        connectCard.IsConnectEnabled = false;
                        connectCard.FocusConnectButton();
                    });
                };

                // Times the window build; it is restarted before Show, so the two phases are
                // measured separately.
                var joinStopwatch = System.Diagnostics.Stopwatch.StartNew();

                // The UI-activity marker is disposed in finally, so it ends even when the
                // ViewerWindow constructor throws.
                var viewerUi = UiActivity.Begin("building the viewer window");
                try
                {
                    viewerWindow = new ViewerWindow(
                        viewerWebRtcService,
                        hostId,
                        _services.Settings,
                        _services.CreateLogger<ViewerWindow>(),
                        _services.DiagnosticTools);
                }
                finally
                {
                    viewerUi.Dispose();
                }
                long viewerBuiltMs = joinStopwatch.ElapsedMilliseconds;
                // Read on each call, so the window sees the hub's current state rather than a
                // snapshot.
                viewerWindow.SignalingReachable = () => viewerSignalingClient?.IsHubConnected == true;
                // The identity's AppId comes from the host card, i.e. this machine's own App ID,
                // sent with the viewer's display name and version.
                var connection = new ViewerConnection(viewerSignalingClient!, viewerWebRtcService, viewerWindow, hostId,
                    new ViewerIdentityDto { AppId = hostCard.AppIdText, DisplayName = displayName, Version = AppVersion.Current });
                connection.HostMacSaved += () => _dispatcher.BeginInvoke(RefreshRecentHostsList);
                // The scope's refused flag is read and written only on the dispatcher: it marks the
                // join as failed for the settle check.
                (scope.connection, scope.hostId, scope.viewerWindow) = (connection, hostId, viewerWindow);
                (scope.viewerSignalingClient, scope.viewerPassword) = (viewerSignalingClient, viewerPassword);

                viewerWindow.TerminalReason += (reason, silent) =>
                    _logger.LogInformation(
                        "Viewer window for host {HostId} ended ({Reason}, silent: {Silent})",
                        hostId, reason, silent);
                // Closing is handled through a queued dispatcher call rather than inline in the
                // Closed event.
                viewerWindow.Closed += (_, _) => _ = Dispatcher.InvokeAsync(() => OnViewerWindowClosed());

                // Sleep-aware patience for the host-not-sharing recovery: a join
                // straight after a wake gets more patience.
                var sinceWakeMs = scope.sinceWakeMs = WakeOnLan.SinceWakeMs(hostId, Environment.TickCount64);
                var HostNotSharingPatienceMs = scope.HostNotSharingPatienceMs = WakeOnLan.NotSharingPatienceMs(sinceWakeMs);
                var hostNotSharingClock = scope.hostNotSharingClock = System.Diagnostics.Stopwatch.StartNew();
                viewerSignalingClient.OnJoinPendingApproval += OnViewerJoinPendingApproval;

                // Pending approval only updates the feedback; the attempt keeps waiting for the
                // host.
                void OnViewerJoinPendingApproval(int repairRequiredMask)
                {
                    _logger.LogInformation(
                        "Join for host {HostId}: host answered pending-approval (repairMask={RepairMask}), waiting for the host",
                        hostId,
                        repairRequiredMask);
                    feedback.SignalPendingApproval();
                }

                // Only the log line runs inline; the rejection itself is handled on the
                // dispatcher, where the scope's refused flag is read and written.
                void OnViewerJoinRejected(string? reason)
                {
                    _logger.LogInformation(
                        "Join rejected for host {HostId} after {ElapsedMs} ms ({Retries} not-sharing retries, patience {PatienceMs} ms): {Reason}",
                        hostId,
                        hostNotSharingClock.ElapsedMilliseconds,
                        scope.hostNotSharingRetries,
                        HostNotSharingPatienceMs,
                        reason ?? "(no reason)");
                    _dispatcher.BeginInvoke(() => new JoinRejectedScope { reason = reason, scope = scope }.HandleRejection());
                }

                // States are forwarded only once scope.connection is set, so events raised before
                // the connection exists are dropped.
                void OnViewerIceStateChanged(RtcConnectionState state) => _dispatcher.BeginInvoke(() =>
                {
                    if (scope.connection != null)
                        new ViewerStateScope { state = state, scope = scope }.HandleViewerStateUpdate();
                });

                // Only Failed and Disconnected lead to a warning; other states return at once.
                void OnViewerIceLiveness(RtcConnectionState state)
                {
                    if (state is not (RtcConnectionState.Failed or RtcConnectionState.Disconnected))
                        return;
                    _dispatcher.BeginInvoke(() =>
                    {
                        // A refused join or a closed window already said what happened.
                        if (scope.refused || !_viewerConnections.Connections.Contains(scope.connection))
                            return;
                        statusMessages.Warning(ForHost(hostId, "The connection to the host was interrupted."),
                            "If the picture stays frozen, close its window and connect again.");
                    });
                }

                // Subscribed after the scope is filled, so a rejection always finds a connection
                // and window to act on.
                viewerSignalingClient.OnJoinRejected += OnViewerJoinRejected;

                // The host ended the session remotely — a deliberate, terminal stop.
                // Its window closes, so during the settle window the host is not saved either.
                viewerSignalingClient.OnSessionEnded += reason =>
                    _dispatcher.BeginInvoke(() => new SessionEndedScope { reason = reason, scope = scope }.HandleSessionEnded());

                // ICE going failed/disconnected is not recovered by WebRTC on its own —
                // nudge the user instead of leaving a silent freeze.
                viewerWebRtcService.OnIceStateChanged += OnViewerIceLiveness;

                // The connection is registered before the join, because the settle check and the
                // liveness handler both test membership in this list.
                _viewerConnections.Add(connection);
                ShowConnectionTab(ConnectionTab.Hosts);

                joinStopwatch.Restart();
                var viewerShowUi = UiActivity.Begin("showing the viewer window");
                try
                {
                    viewerWindow.Show();
                }
                finally
                {
                    viewerShowUi.Dispose();
                }
                long viewerShownMs = joinStopwatch.ElapsedMilliseconds;
                // The level is chosen from the combined time: for example 700 ms built plus 400 ms
                // shown is 1100 ms, which is logged as a warning.
                _logger.Log(
                    viewerBuiltMs + viewerShownMs >= 1_000
                        ? LogLevel.Warning
                        : LogLevel.Information,
                    "ViewerWindow for host {HostId}: built in {BuiltMs} ms, shown in {ShownMs} ms (3.6.3)",
                    hostId,
                    viewerBuiltMs,
                    viewerShownMs);

                // The entered password goes with the join request; a refusal may still arrive
                // after this call returns.
                await viewerSignalingClient.JoinSessionAsync(hostId, false, viewerPassword, null);

                // A host that refuses the join may do so after JoinSessionAsync returns;
                // wait a short settle window before treating the join as opened.
                await Task.Delay(ViewerJoinSettleMs);

                // A refused join, or one whose connection was removed from the list (for example
                // by a closed window), returns here without saving the host or ending the
                // feedback.
                if (scope.refused || !_viewerConnections.Connections.Contains(connection))
                {
                    _logger.LogInformation(
                        "Viewer join to host {HostId} was refused or closed within {Ms} ms of the request - not saved to recent hosts, not reported as opened",
                        hostId,
                        ViewerJoinSettleMs);
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                // The password is stored with the recent host only when RememberPassword is
                // checked; otherwise null is saved.
                SaveRecentHost(hostId, connectCard.RememberPassword ? viewerPassword : null);

                // Any not-sharing retry means the window is open but the host is not sharing yet,
                // so the feedback is left running instead of ending.
                if (scope.hostNotSharingRetries > 0)
                {
                    _logger.LogInformation(
                        "ViewerWindow for host {HostId} is open, waiting for the host to start sharing",
                        hostId);
                    connectCard.IsConnectEnabled = true;
                    return;
                }

                _logger.LogInformation("ViewerWindow opened successfully for host {HostId}", hostId);
                feedback.End();

                connectCard.IsConnectEnabled = true;
            }
            catch (Exception ex)
            {
                // Any exception from session creation, signaling start or the join ends up here;
                // the error report uses the raw box text, not the resolved host id.
                _logger.LogError(ex, "Connection failed");
                feedback.Error(ex.Message, "Check the log file in %AppData%\\VeldeVia\\logs for full diagnostics.");
                connectCard.IsConnectEnabled = true;
                _services.ConnectionLogReporter.ReportConnectionError(
                    "Viewer",
                    connectCard.SessionIdText?.Trim() ?? string.Empty,
                    ex.Message,
                    ex);
            }
        }
        finally
        {
            // Paired with the increment guarded by connectCounted, so each counted attempt is
            // subtracted exactly once.
            if (connectCounted)
            {
                _viewerConnectsInProgress--;
                RefreshViewingStatus();
            }
        }
    }

    /// <summary>
    /// Null error means success; when the service owns the session the call goes to it and its
    /// first result is discarded, otherwise the in-process host session handles it, and a non-null
    /// error is logged and shown on the dispatcher.
    /// </summary>
    private async Task SetViewerInputAsync(string? viewerId, string which, bool enabled)
    {
        string? error;
        if (_sessionOwnedByService)
        {
            (_, error) = await _services.ServiceControl.SetViewerInputAsync(viewerId, which, enabled);
        }
        else
        {
            _hostSession.TrySetViewerInput(viewerId, which, enabled, out error);
        }

        if (error == null)
            return;

        _logger.LogWarning("Could not set {Which} input for viewer {ViewerId}: {Error}", which, viewerId, error);
        await Dispatcher.InvokeAsync(() => new ControlChangeErrorScope { window = this, error = error }.ShowControlChangeError());
    }

}
