using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Host;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Services;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Shell;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client
{
    /// <summary>
    /// VeldeVia's main window. It can live in the tray: closing it hides it to the tray rather
    /// than quitting, unless the app is really exiting; the window is then also dropped from the taskbar.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan StaleStatusAfter = TimeSpan.FromMinutes(2);

        private void OnTransferStartedNotify(TransferItem item)
        {
            try
            {
                if (!_tray.IsAvailable) return;

                IReadOnlyList<ConnectedViewerInfo> viewers = _hostSession.GetConnectedViewers();
                // The peer is named only when exactly one viewer with a non-blank name is
                // connected; otherwise the notice says "A viewer".
                string peer = viewers != null && viewers.Count == 1 && !string.IsNullOrWhiteSpace(viewers[0].DisplayName)
                    ? viewers[0].DisplayName.Trim()
                    : "A viewer";
                bool incoming = item.Direction == TransferDirection.Incoming;
                // Incoming transfers are only logged and get no desktop notice.
                if (incoming)
                {
                    _logger.LogInformation("Receiving \"{File}\" from {Peer} - no desktop notice (3.6.3)", item.Name, peer);
                    return;
                }
                _tray.ShowTransferNotice(item.Name, peer, incoming);
            }
            catch (Exception ex)
            {
                // A failure here must not disturb the transfer, so it is logged at debug level
                // only.
                _logger.LogDebug(ex, "Could not show the transfer notification");
            }
        }

        private void HideToTray(bool userInitiated = false)
        {
            if (!_tray.IsAvailable) return;

            var settings = _services.Settings.Current;
            // The prompt appears only on the first user close, never for programmatic hides. The
            // answer is saved at once so it survives a crash.
            if (userInitiated && !settings.TrayNotificationPrompted)
            {
                var answer = MessageBox.Show(this,
                    "VeldeVia is still running in the background.\n\nDouble-click the tray icon any time to restore the window.\n\nKeep showing this notification when VeldeVia minimizes to the tray? You can change this later in Settings.",
                    "VeldeVia", MessageBoxButton.YesNo, MessageBoxImage.Information);
                settings.TrayNotificationPrompted = true;
                settings.ShowTrayNotification = answer == MessageBoxResult.Yes;
                _services.Settings.Save();
                // After the dialog, the balloon would repeat what the user just read, so it is
                // suppressed for this session.
                _tray.SuppressBalloonThisSession();
            }

            // The window is dropped from the taskbar before hiding, so no taskbar button is left
            // behind while it sits in the tray.
            ShowInTaskbar = false;
            Hide();
            if (settings.ShowTrayNotification)
                _tray.ShowMinimizedBalloonOnce();
        }

        private void ShowFromTray()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
        }

        public void BringToForeground()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Show();
            ShowInTaskbar = true;
            Activate();
            // Toggling Topmost on and off raises the window above others without leaving it pinned
            // on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void ExitApplication()
        {
            _isClosing = true;
            Close();
        }

        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Closing without ExitApplication, while the tray exists, only hides the window.
            // Without a tray there would be no way back, so the window really closes.
            if (!_isClosing && _tray.IsAvailable)
            {
                e.Cancel = true;
                HideToTray(true);
                return;
            }
            // Closing can be raised again while the awaits below are pending, and this guard keeps
            // the cleanup from running twice.
            if (_cleanupRan) return;
            _cleanupRan = true;

            _autoHostCountdown.Cancel();
            _sharingBanner.Cancel();
            _viewerPointerOverlay.Dispose();
            StopHostRecording();
            _serviceWatch.Cancel();
            _serviceWatchdog?.Dispose();
            _serviceWatchdog = null;

            // Viewer connections and the host session are stopped before the session code is
            // released and the tray and hooks are disposed.
            await _viewerConnections.CloseAllAsync();
            await _hostSession.StopAsync();
            _services.UserAgent.Dispose();
            await _services.SessionCodes.StopSessionAsync();

            _clipboardSync?.Dispose();
            _clipboardSync = null;
            _tray.Dispose();
            _quickPasteHook.Dispose();
            _quickPasteMenu.Dispose();
            _clipboardHistoryRecorder.Dispose();
            _clipboardHistoryStore.Dispose();

            _logger.LogInformation("All services disposed, shutting down application");
            // Closing is not cancelled here, but Shutdown is still called explicitly, because
            // hidden or tray state could otherwise keep the process alive.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Where a connect attempt's feedback goes: the connect card, a quick-connect tile, or the status bar.
        /// </summary>
        private enum ConnectOrigin { Card, Tile, Other }

        private sealed class ConnectFeedback
        {
            private readonly MainWindow _window;
            private readonly string _tileHostId;          // a Tile connect's host
            private readonly int _attempt;                // which attempt, per origin — decided here, where it starts
            private (string Text, string Hint)? _lastError; // the last error, so Reshow can show it again
            private bool _ended;

            public ConnectOrigin Origin { get; }

            public ConnectFeedback(MainWindow window, ConnectOrigin origin, string tileHostId)
            {
                _window = window;
                // A Tile connect with no host id degrades to Other.
                Origin = origin == ConnectOrigin.Tile && string.IsNullOrEmpty(tileHostId) ? ConnectOrigin.Other : origin;
                _tileHostId = tileHostId;
                // Each new attempt bumps the shared counter, so an older ConnectFeedback for the
                // same card or tile stops matching and falls back to the status bar. Example: two
                // clicks on the card give attempts 1 and 2, and attempt 1 then reports as Other.
                if (Origin == ConnectOrigin.Card) _attempt = ++window._cardConnectAttempt;
                else if (Origin == ConnectOrigin.Tile) { window._tileConnectAttempt.TryGetValue(tileHostId, out var n); window._tileConnectAttempt[tileHostId] = _attempt = n + 1; }
            }

            /// <summary>
            /// Where feedback goes now: an attempt that a later attempt on the card, or on the same tile,
            /// has superseded reports to the status bar instead of its own place.
            /// </summary>
            private ConnectOrigin Where
            {
                get
                {
                    // Recomputed on every call rather than fixed at construction, so an attempt
                    // loses its place the moment a newer one starts, even partway through.
                    if (Origin == ConnectOrigin.Card && _attempt != _window._cardConnectAttempt) return ConnectOrigin.Other;
                    if (Origin == ConnectOrigin.Tile
                        && !(_window._tileConnectAttempt.TryGetValue(_tileHostId, out var n) && n == _attempt)) return ConnectOrigin.Other;
                    return Origin;
                }
            }

            public void Begin()
            {
                Log("begin", Where, null);
                switch (Where)
                {
                    case ConnectOrigin.Card: _window.connectCard.ClearConnectFeedback(); break;
                    case ConnectOrigin.Tile: _window.quickConnect.SetHostState(_tileHostId, QuickConnectTileState.Idle, null, null); break;
                }
            }

            public void Progress(string text)
            {
                // Late progress after End would bring the spinner back, so it is only logged.
                if (_ended) { Log("progress ignored (the connect already ended)", Where, text); return; }
                Log("progress", Where, text);
                switch (Where)
                {
                    case ConnectOrigin.Card: _window.connectCard.ShowConnectProgress(text); break;
                    case ConnectOrigin.Tile: _window.quickConnect.SetHostState(_tileHostId, QuickConnectTileState.Connecting, text, null); break;
                    default: _window.statusMessages.Progress(text); break; // off the card, the status bar says what is happening
                }
            }

            public void Error(string text, string hint = null)
            {
                // Kept even when superseded, so Reshow can bring the error back later if this
                // attempt owns the tile again.
                _lastError = (text, hint);
                var where = Where;
                Log("error", where, hint == null ? text : $"{text} ({hint})");
                // Relies on the enum order Card < Tile < Other: a card or tile error is shown in
                // place and only recorded in the status bar, while a superseded or Other attempt
                // shows the error on the status bar itself.
                if (where <= ConnectOrigin.Tile) { Show(where, text, hint); _window.statusMessages.RecordError(text, hint); }
                else _window.statusMessages.Error(text, hint);
            }

            /// <summary>The host took the join and the video link is being set up (raised off the UI thread).</summary>
            public void SignalSessionReady() =>
                _window.Dispatcher.BeginInvoke(() => Progress($"Starting the video… (step 3 of {ConnectSteps})"));

            /// <summary>The host must accept the viewer first (raised off the UI thread).</summary>
            public void SignalPendingApproval() =>
                _window.Dispatcher.BeginInvoke(() => Progress("Waiting for the host to accept the connection…"));

            /// <summary>The video link is up, so the attempt has arrived.</summary>
            public void SignalConnected() => End();

            /// <summary>
            /// Shows the last error on the tile again, if this feedback still owns the tile.
            /// </summary>
            public void Reshow()
            {
                // Only a tile error is reshown; card and status-bar errors are never reshown.
                if (Where == ConnectOrigin.Tile && _lastError is { } error) Show(ConnectOrigin.Tile, error.Text, error.Hint);
            }

            private void Log(string what, ConnectOrigin where, string text)
            {
                var place = where switch
                {
                    ConnectOrigin.Card => "card",
                    ConnectOrigin.Tile => $"tile {_tileHostId}",
                    _ => "status bar",
                };
                _window._logger.LogInformation("Connect feedback ({Place}, attempt {Attempt}): {What}{Text}",
                    place, _attempt, what, text == null ? "" : $" - {text}");
            }

            private void Show(ConnectOrigin where, string text, string hint)
            {
                // A tile that is not shown would swallow the error, so it is reset to Idle and the
                // error goes to the card.
                if (where == ConnectOrigin.Tile && !_window.quickConnect.Shows(_tileHostId))
                { // the tile is not shown: reset it and put the error on the card instead
                    _window.quickConnect.SetHostState(_tileHostId, QuickConnectTileState.Idle, null, null);
                    where = ConnectOrigin.Card;
                }
                if (where == ConnectOrigin.Card) _window.connectCard.ShowConnectError(text, hint);
                else _window.quickConnect.SetHostState(_tileHostId, QuickConnectTileState.Error, text, hint);
            }

            /// <summary>
            /// Ends the attempt: takes the spinner down in the place it was given; later progress is ignored.
            /// </summary>
            public void End()
            {
                _ended = true;
                Log("end", Where, null);
                switch (Where)
                {
                    case ConnectOrigin.Card: _window.connectCard.EndConnectProgress(); break; // the spinner only
                    // tile errors stay
                    case ConnectOrigin.Tile:
                        // Leaves an Error state in place, so ending the attempt does not wipe the
                        // message the user still needs to see.
                        if (_window.quickConnect.StateOf(_tileHostId) != QuickConnectTileState.Error)
                            _window.quickConnect.SetHostState(_tileHostId, QuickConnectTileState.Idle, null, null);
                        break;
                    default: _window.statusMessages.EndProgress(); break;
                }
            }
        }
    }
}
