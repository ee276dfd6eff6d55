/*
 * Small scope classes here each carry the state for one piece of the main window's viewer work:
 * join rejections, session ends, connection-state updates, reports to the background service, the
 * first-run tour and control-change errors. A connect attempt's ConnectScope (window plus feedback
 * panel) is reached through its ConnectionScope, which the handlers share and update.
 * JoinRejectedScope retries a "host not sharing" refusal until a time budget runs out, then falls
 * through to one user-facing error per reason code. The refused and endPosted flags let a later
 * session-end handler see that a message was already shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Services;
using VeldeVia.Client.Sessions;
using VeldeVia.Engine;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client;

public partial class MainWindow : Window
{
    private System.Windows.Threading.Dispatcher _dispatcher => Dispatcher;

    /// <summary>
    /// The tour scope is bound to this window and queued at application-idle priority. It therefore
    /// starts only after pending layout and input work has run, and only if the window is then
    /// visible and not minimized.
    /// </summary>
    private void AnnounceFirstRunTour() => new FirstRunTourScope { window = this }.ScheduleGuidedTour();

    /// <summary>
    /// A viewer window closed (its connection has already left the list): the card takes a new connect,
    /// and the service hears whether this app still views another computer.
    /// </summary>
    private void OnViewerWindowClosed()
    {
        connectCard.IsConnectEnabled = true;
        ReportClientActivity();
    }

    /// <summary>
    /// Pairs the main window with the feedback panel of one connect, so the handlers can log and
    /// report progress or errors through the window.
    /// </summary>
    private sealed class ConnectScope
    {
        public MainWindow window;
        public ConnectFeedback feedback;
    }

    /// <summary>One viewer connect attempt's state, shared by its join, session-end and ICE handlers.</summary>
    private sealed class ConnectionScope
    {
        public ConnectScope connectScope;
        public ViewerConnection connection;
        public ViewerWindow viewerWindow;
        public ISignalingClient viewerSignalingClient;
        public string hostId;
        public string viewerPassword;
        public long? sinceWakeMs;
        /// <summary>
        /// Retry budget in milliseconds, compared against hostNotSharingClock's elapsed time. Once
        /// the clock reaches it, a "not sharing" rejection is treated as final.
        /// </summary>
        public int HostNotSharingPatienceMs;
        /// <summary>
        /// Counts "not sharing" retries for the log lines. A value above zero also makes the
        /// give-up path log how long it waited.
        /// </summary>
        public int hostNotSharingRetries;
        public System.Diagnostics.Stopwatch hostNotSharingClock;
        /// <summary>
        /// Set once the attempt has been refused, either by the server or by a retry that threw.
        /// The session-end handler then posts no second warning.
        /// </summary>
        public bool refused;
        /// <summary>
        /// Keeps the session-end warning to one post per attempt, even if the end is reported more
        /// than once.
        /// </summary>
        public bool endPosted;
    }

    private sealed partial class JoinRejectedScope
    {
        public string reason;
        public ConnectionScope scope;

        // The host keeps reporting "not sharing yet" while it starts up, so that rejection is
        // retried for a bounded time before the viewer gives up and closes.
        public async Task HandleRejection ()
        {
            MainWindow owner = scope.connectScope.window;
            // A retry needs all four conditions: a not-sharing reason, time left in the budget,
            // the main window not closing, and this connection still listed. Closing the viewer
            // window removes the connection from the list, which is why the progress text says
            // closing it stops the wait.
            if (JoinRejectionReasons.IsHostNotSharing (reason)
                && scope.hostNotSharingClock.ElapsedMilliseconds < scope.HostNotSharingPatienceMs
                && ! owner._isClosing
                && owner._viewerConnections.Connections.Contains (scope.connection)) {
                ++scope.hostNotSharingRetries;
                long elapsedMs = scope.hostNotSharingClock.ElapsedMilliseconds;
                int elapsedS = (int)(elapsedMs / 1000);
                // Start quickly, then settle into a slow cadence for a long wait.
                int delayMs = elapsedMs < 30_000 ? 3000 : 6000;
                owner._logger.LogInformation ("Host {HostId} is not sharing yet (it may be starting up) — attempt {Attempt}, {Waited}s of {Budget}s spent, next try in {DelayMs} ms, keeping the window open; {WakeNote} (3.6.6)",
                    scope.hostId, scope.hostNotSharingRetries, elapsedS, scope.HostNotSharingPatienceMs / 1000, delayMs, scope.sinceWakeMs is { } w ? $"woken {w / 1000}s before the connect" : "no Wake sent from here");
                scope.connectScope.feedback.Progress (owner.ForHost (scope.hostId, $"Host offline — retrying ({elapsedS}s of {scope.HostNotSharingPatienceMs / 1000}s). It may be starting up; close its window to stop."));
                // The close check is repeated after the wait, because the user may close the
                // viewer window or the app during the delay.
                await Task.Delay (delayMs);
                if (! owner._isClosing && owner._viewerConnections.Connections.Contains (scope.connection)) {
                    try {
                        // Only a thrown exception is handled here. In that case the attempt is
                        // marked refused, an error is shown and the viewer window closes.
                        await scope.viewerSignalingClient.JoinSessionAsync (scope.hostId, false, scope.viewerPassword, null);
                    } catch (Exception retryEx) {
                        owner._logger.LogWarning (retryEx, "Retry join for host {HostId} threw — surfacing the original rejection", scope.hostId);
                        scope.refused = true;
                        scope.connectScope.feedback.Error (owner.ForHost (scope.hostId, "Could not reach the host."), "Check this computer's connection, then try again.");
                        scope.viewerWindow.Close();
                    }
                }
            }
            else {
                // Reached for any other reason code, or when a not-sharing wait ran out of budget,
                // the window is closing or the connection has left the list.
                owner._logger.LogWarning ("Viewer join rejected for host {HostId}: {Reason}", scope.hostId, reason);
                if (scope.hostNotSharingRetries > 0)
                    owner._logger.LogInformation ("Connect to host {HostId} gave up after {Waited}s and {Attempts} retries of \"not sharing\" - the limit is {Budget}s {Why} (3.6.6)",
                        scope.hostId, scope.hostNotSharingClock.ElapsedMilliseconds / 1000, scope.hostNotSharingRetries, scope.HostNotSharingPatienceMs / 1000, scope.sinceWakeMs is not null ? "after a Wake" : "with no Wake sent from here");

                // Set before the viewer window closes, so a session-end for this attempt does not
                // post its own warning on top of the error below.
                scope.refused = true;
                scope.connectScope.feedback.End();

                // The checks run in order and the first matching reason code picks the message. An
                // unknown code lands in the last branch with the raw reason appended.
                if (JoinRejectionReasons.IsHostNotSharing (reason))
                    scope.connectScope.feedback.Error (
                        owner.ForHost (scope.hostId, "The host isn't available."),
                        "It may be turned off, asleep, or still starting up. Check that it's powered on and sharing, then try again.");
                else if (JoinRejectionReasons.IsUpdateRequired (reason)) {
                    // The server's minimum supported client version is above this build; the
                    // refusal reason says exactly that, so it is shown as is.
                    owner._logger.LogError ("Viewer join to host {HostId} refused by the server: this build (v{Current}) is below the server's minimum supported version. {Reason}",
                        scope.hostId, UpdateService.CurrentVersion, reason);
                    // The server's reason is passed as the headline unchanged, since it states the
                    // version requirement itself.
                    scope.connectScope.feedback.Error (
                        owner.ForHost (scope.hostId, reason),
                        "The server that connects you to hosts no longer accepts this version. Install the latest VeldeVia (the Update banner on the main window will do it), then connect again.");
                }
                else if (JoinRejectionReasons.IsHostGuarded (reason)) {
                    // The host is refusing all new connection attempts for a while after wrong
                    // passwords from several places; the reason names exactly what happened.
                    owner._logger.LogWarning ("Viewer join to host {HostId} refused: the host is refusing new connections after wrong passwords from several places: {Reason}",
                        scope.hostId, reason);
                    scope.connectScope.feedback.Error (owner.ForHost (scope.hostId, reason),
                        "Someone has been trying wrong passwords for this computer, so its server is refusing connections from new places for a while. Wait for the time above, or ask the person who uses it to allow connections again.");
                }
                else if (JoinRejectionReasons.IsTooManyAttempts (reason)) {
                    // Repeated failed join attempts are blocked for a while; the server reason
                    // already says what to do.
                    owner._logger.LogWarning ("Viewer join to host {HostId} is temporarily blocked after repeated failed passwords: {Reason}", scope.hostId, reason);
                    scope.connectScope.feedback.Error (owner.ForHost (scope.hostId, reason),
                        "The host's server blocks repeated wrong passwords for a while. Wait for the time above, then try once with the password shown on the host's screen.");
                }
                else if (JoinRejectionReasons.IsPasswordFailure (reason)) {
                    // A fixed headline is used here rather than the server reason; the detail
                    // explains why a saved password can go stale.
                    scope.connectScope.feedback.Error (
                        owner.ForHost (scope.hostId, "Incorrect password."),
                        "The host's password changes when VeldeVia restarts on that computer or the host makes a new one, so a saved password can go out of date. Enter the password shown on the host's screen now.");
                }
                else
                    scope.connectScope.feedback.Error (
                        owner.ForHost (scope.hostId, "Connection rejected: " + reason),
                        "Check the App ID and password shown on the host's screen and try again.");
                // Key off the reason code, not the panel text written above, so an offline host
                // or a blocked attempt never costs the saved password.
                if (JoinRejectionReasons.IsPasswordFailure (reason)) {
                    // Only a password-failure code clears the saved password. The list is then
                    // refreshed so the recent-hosts view no longer shows it as saved.
                    owner._logger.LogInformation ("Forgetting the saved password for host {HostId}: the server rejected it", scope.hostId);
                    RecentHostsStore.SetSavedPassword (scope.hostId, null);
                    owner.RefreshRecentHostsList();
                    scope.connectScope.feedback.Reshow();
                }
                else
                    owner._logger.LogInformation ("Keeping the saved password for host {HostId}: the join was refused for a reason that says nothing about it ({Reason})", scope.hostId, reason);

                // Every rejection branch ends by closing the viewer window, after its message has
                // been posted.
                scope.viewerWindow.Close();
            }
        }
    }

    /// <summary>
    /// Handles the end of an established session: it warns at most once, and only if the attempt
    /// was not refused, then closes the viewer window.
    /// </summary>
    private sealed class SessionEndedScope
    {
        public string reason;
        public ConnectionScope scope;

        // Server-confirmed session end or host-initiated disconnect.
        public void HandleSessionEnded ()
        {
            // Server reasons are shown as they stand, while host reasons get a "Session ended by
            // host:" prefix; the log names the side either way.
            var fromServer = SessionEndReasons.IsFromServer (reason);
            scope.connectScope.window._logger.LogInformation ("Session with host {HostId} ended by {By}: {Reason}", scope.hostId, fromServer ? "the server" : "host", reason);
            if (! scope.refused && ! scope.endPosted) {
                scope.endPosted = true;
                scope.connectScope.window.statusMessages.Warning (
                    scope.connectScope.window.ForHost (scope.hostId, fromServer ? reason : "Session ended by host: " + reason), null);
            }
            scope.viewerWindow.Close();
        }
    }

    /// <summary>
    /// Copies a new RTC connection state onto the tracked connection, then refreshes the
    /// connected-hosts list so the change shows.
    /// </summary>
    private sealed class ViewerStateScope
    {
        public RtcConnectionState state;
        public ConnectionScope scope;

        public void HandleViewerStateUpdate ()
        {
            scope.connection.State = state;
            scope.connectScope.window.RefreshConnectedHosts();
        }
    }

    private sealed class ViewingReportScope
    {
        public MainWindow window;
        public bool viewing;

        /// <summary>
        /// Reports whether this app is viewing another computer. Any exception, such as an
        /// unreachable service, is caught and logged at debug level, so the returned task never
        /// faults for the caller.
        /// </summary>
        public async Task TellServiceViewingAsync ()
        {
            try {
                var accepted = await window._services.ServiceControl.ReportClientActivityAsync (viewing);
                window._logger.LogDebug ("Told the service this app is {State} (accepted: {Ok})", viewing ? "viewing another computer" : "not viewing", accepted);
            } catch (Exception ex) {
                window._logger.LogDebug (ex, "Could not tell the service whether this app is viewing");
            }
        }
    }

    private sealed class FirstRunTourScope
    {
        public MainWindow window;
        public DependencyPropertyChangedEventHandler onShown;

        public void ScheduleGuidedTour ()
        {
            window.Dispatcher.BeginInvoke (new Action (StartGuidedTourIfVisible), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        public void StartGuidedTourIfVisible ()
        {
            // A hidden or minimized window gets no tour, and this method does not schedule it
            // again.
            if (window.IsVisible && window.WindowState != WindowState.Minimized)
                window.StartGuidedTour ("first run");
        }
    }

    private sealed class ControlChangeErrorScope
    {
        public MainWindow window;
        public string error;

        public MessageBoxResult ShowControlChangeError ()
        {
            // Shows a warning box owned by the main window, with the error text after a blank
            // line. The call blocks until the user presses OK and returns that result.
            return System.Windows.MessageBox.Show (window, "Could not change what this viewer may control.\n\n" + error, "Viewer controls", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
