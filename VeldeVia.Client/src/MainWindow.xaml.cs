/*
 * Builds the client's main window and runs its startup and in-app update flow. The constructor
 * creates the services, app ID, session password, host session, clipboard history, quick-paste
 * hook and sharing overlays, then wires every event before the window loads. MainWindow_Loaded
 * runs a one-time startup: it sets up the tray, the update check and its timer, lock-time activity
 * reports, registration and auto-login, clipboard sync, the host-status timer, and the first-run
 * tour. An update check goes from CheckForUpdatesAsync through CheckForUpdatesCoreAsync, which
 * either applies a "nothing to install" state or shows the banner and starts the download. The
 * update fields it sets are read back by CurrentDownloadState to choose the sidebar indicator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using VeldeVia.Client.Sessions;
using VeldeVia.Client.Services;
using VeldeVia.Client.Controls;
using VeldeVia.Client.Host;
using VeldeVia.Client.Models;
using VeldeVia.Client.Recording;
using VeldeVia.Client.Views;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Shell;
using VeldeVia.Client.Shell.Tour;
using VeldeVia.Shared.Configuration;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Control;
using VeldeVia.Engine;
using VeldeVia.Engine.HostSession;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using VeldeVia.Engine.Sessions;

namespace VeldeVia.Client;

public partial class MainWindow : Window
{
    private int _cardConnectAttempt;

    // ----- First-run guided tour -----------------------------------------
    private GuidedTour? _guidedTour;

    private readonly ClientServices _services;
    private readonly ILogger<MainWindow> _logger;
    private readonly HostSessionCoordinator _hostSession;
    private readonly ViewerConnectionManager _viewerConnections;
    private int _lastViewerConnectionCount;
    private readonly TrayIconController _tray;
    private long _lastAdminWindowNoticeMs;
    private readonly ClipboardHistoryRecorder _clipboardHistoryRecorder;
    private readonly ClipboardHistoryStore _clipboardHistoryStore;
    private readonly QuickPasteMouseHook _quickPasteHook;
    private readonly QuickPasteMenu _quickPasteMenu;
    private ClipboardHistoryWindow? _clipboardHistoryWindow;

    // ----- Sharing-time pointer overlay ----------------------------------
    private readonly ViewerPointerOverlay _viewerPointerOverlay;
    private readonly SharingStartedBanner _sharingBanner;
    private bool _sharingBannerShownThisSession;
    /// <summary>
    /// Six-character password created once in the constructor and shown on the host card; it stays
    /// the same until the window is recreated.
    /// </summary>
    private string _sessionPassword;

    private ClipboardSyncService? _clipboardSync;

    private ClipboardLinkClient? _clipboardLinks;

    // Tri-state per-host override. Null follows the app setting; true/false
    // overrides it for the host currently connected.
    private bool? _hostClipboardOverride;

    // ----- In-app update --------------------------------------------------
    private UpdateService.VersionInfo? _updateInfo;
    /// <summary>
    /// Non-null once an installer is on disk; CurrentDownloadState then reports Ready before
    /// checking any other update flag.
    /// </summary>
    private string? _updateInstallerPath;
    private bool _updateDownloading;
    private bool _updateDownloadFailed;
    private bool _updateLaunching;
    /// <summary>
    /// Stops a second update check from starting while one is running. CheckForUpdatesCoreAsync
    /// clears it before downloading, and the finally block in CheckForUpdatesAsync clears it again.
    /// </summary>
    private bool _updateCheckRunning;
    private DateTime _updateCheckedAt;
    private DispatcherTimer? _updateCheckTimer;
    private DispatcherTimer? _lockedReportTimer;

    /// <summary>
    /// Makes MainWindow_Loaded run its startup only once, even if Loaded is raised again.
    /// </summary>
    private bool _startupDone;
    /// <summary>
    /// Set when Windows reports the user session is ending.
    /// </summary>
    private bool _isClosing;
    private bool _cleanupRan;
    private bool _serviceWasHosting;
    private ControlStatus _lastServiceStatus;
    private int _clientHostViewers;
    private const int ConnectSteps = 3;
    private int _viewerConnectsInProgress;
    private string? _lastViewingStatusLogged;

    // ----- Clipboard-failure alert ---------------------------------------
    // ClipboardCantOpen is the HRESULT OpenClipboard and SetClipboardData
    // raise.
    private const int ClipboardCantOpen = unchecked((int)0x800401D0);

    // ----- In-app "Enable Full Control" ----------------------------------
    private bool _fullInstallRunning;
    private FullControlWindow? _fullControlWindow;
    private bool _fullControlPopupDeclined;

    // ----- Settings window ------------------------------------------------
    private SettingsWindow? _settingsWindow;

    // ----- Host-card session status ---------------------------------------
    // Refreshed every 30s while the window is visible.
    private DispatcherTimer? _hostStatusTimer;

    private long _lastStatusRequestTick;
    private long _lastStatusAnswerTick;

    // ----- Host sessions bar ----------------------------------------------
    private HostSessionsBar? _sessionsBar;

    private bool _sessionOwnedByService;

    // ----- Save Session ---------------------------------------------------
    private SessionRecorder? _hostRecorder;

    // ----- Saved Hosts ----------------------------------------------------
    private SavedHostsWindow? _savedHostsWindow;

    // ----- Hosting-problem notice -----------------------------------------
    private string? _shownHostingProblem;

    // ----- Watchdog + self-heal -------------------------------------------
    private ComponentHealthService? _health;
    private bool _healthPromptShown;
    private ServiceWatchdog? _serviceWatchdog;

    private const int ViewerJoinSettleMs = 1500;

    /// <summary>
    /// Win32 call that returns the handle of the window that currently has the clipboard open.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetOpenClipboardWindow();

    /// <summary>
    /// Win32 call that gives the thread ID and, through the out parameter, the process ID that owns
    /// a window handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// Each target is a function, so the control is looked up when a tour step needs it. For
    /// example, "wake" returns whichever wake button is visible at that moment, or null.
    /// </summary>
    private IReadOnlyDictionary<string, Func<FrameworkElement?>> TourTargetMap() =>
        new Dictionary<string, Func<FrameworkElement?>>
        {
            ["hostCard"] = () => hostCard,
            ["hostStart"] = () => hostCard.btnHostStart,
            ["connectCard"] = () => connectCard,
            ["viewerConnect"] = () => connectCard.btnViewerConnect,
            ["connectedViewers"] = () => tabViewers,
            ["connectedHosts"] = () => tabHosts,
            ["quickConnect"] = () => quickConnect,
            ["wake"] = () => quickConnect.FirstVisibleWakeButton(),
            ["quickConnectManage"] = () => quickConnect.btnManage,
            ["savedHosts"] = () => sidebar.btnSavedHosts,
            ["settings"] = () => sidebar.btnSettings,
            ["security"] = () => securityCard,
            ["version"] = () => sidebar.versionPanel,
            ["help"] = () => sidebar.btnHelp,
        };

    /// <summary>
    /// The tour and its Ended handler are created on the first call only. Later calls, such as from
    /// the help menu, reuse them, so the seen flag is never subscribed twice.
    /// </summary>
    private void StartGuidedTour(string origin)
    {
        if (_guidedTour is null)
        {
            _guidedTour = new GuidedTour(this, rootGrid, TourTargetMap(), _logger);
            // The flag is written once the walkthrough ENDS, however it
            // ended. Writing it at the start would mean a window resize
            // mid-tour, one Escape, or one stray click could permanently
            // forfeit a new user's only guided introduction.
            _guidedTour.Ended += _ =>
            {
                // Writing revision 1 makes ScheduleFirstRunTour's ">= 1" check skip the automatic
                // tour from then on, while the help menu can still start it.
                _services.Settings.Current.GuidedTourSeenRevision = 1;
                _services.Settings.Save();
            };
        }

        _guidedTour.Start(GuidedTourSteps.Steps, origin);
    }

    private void ScheduleFirstRunTour()
    {
        // Revision 0 means the tour has never been seen on this machine.
        if (_services.Settings.Current.GuidedTourSeenRevision >= 1)
            return;

        // Announces now if the window is already shown. Otherwise it waits for the first
        // visibility change, which covers starting minimized to the tray.
        if (IsVisible)
            AnnounceFirstRunTour();
        else
        {
            // Captured into a named local rather than added pointing at a
            // lambda: +=/-= compare delegate Equals, and a lambda created
            // at each statement is a different instance every time.
            void onShown(object? _, DependencyPropertyChangedEventArgs __)
            {
                // Unsubscribes before announcing, so the announcement happens on the first
                // visibility change only.
                IsVisibleChanged -= onShown;
                AnnounceFirstRunTour();
            }
            IsVisibleChanged += onShown;
        }
    }

    private void ShowHelpMenu(FrameworkElement anchor)
    {
        // The menu gets three actions: replay the tour, open the FAQ, and open the blog.
        var menu = HelpMenu.Create(this,
            () => StartGuidedTour("help menu"),
            () => OpenSitePage(SiteUrls.Faq, "/support#faq"),
            () => OpenSitePage(SiteUrls.Blog, "/resources/blog"));
        // When the anchor is a content control such as a button whose content is an element, the
        // menu is placed against that inner element instead of the whole control.
        menu.PlacementTarget = anchor is ContentControl { Content: FrameworkElement content }
            ? content : anchor;
        menu.Placement = PlacementMode.Right;
        menu.HorizontalOffset = 10;
        menu.IsOpen = true;
    }

    private void OpenSitePage(string fallbackUrl, string path)
    {
        try
        {
            // Uses the configured server's base URL plus the path when a server is set up,
            // otherwise the fixed fallback URL. UseShellExecute hands the URL to the default
            // browser.
            Process.Start(new ProcessStartInfo(_services.ServerConfig.IsConfigured
                ? _services.ServerConfig.BaseUrl + path : fallbackUrl) { UseShellExecute = true });
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to open {Path} on the website", path); }
    }

    // Retry state for the tile connect fields, one per entry so one tile's
    // failed attempt never starts another host's backoff.
    private readonly Dictionary<string, int> _tileConnectAttempt = new(StringComparer.Ordinal);

    // ----- Clipboard history ----------------------------------------------
    private readonly ClipboardHistoryRing _clipboardHistory = new();

    private readonly AutoHostCountdown _autoHostCountdown = new();
    private readonly HashSet<string> _joinAttemptPrompted = new(StringComparer.OrdinalIgnoreCase);
    private int _serviceViewerCountSeen = -1;
    private UpdateEnforcement _updateEnforcement = UpdateEnforcement.Allowed;
    private readonly CancellationTokenSource _serviceWatch = new();
    private int _serviceMonitorNoteIdSeen = -1;
    private readonly ConnectionTabs _connectionTabs = new();
    private List<RecentHostEntry> _recentHosts = new();

    private readonly Dictionary<string, TaskCompletionSource<bool>> _pendingApprovals = new();
    private IReadOnlyList<ConnectedViewerInfo> _lastViewers = Array.Empty<ConnectedViewerInfo>();

    public MainWindow()
    {
        InitializeComponent();
        Closing += MainWindow_Closing;

        _services = new ClientServices();
        _logger = _services.CreateLogger<MainWindow>();
        _logger.LogInformation("VeldeVia Client build {Build} (v{Version}) — MainWindow initialized (log path: {LogDir})",
            AppVersion.Current, UpdateService.CurrentVersion, ClientServices.LogDirectory);
        _logger.LogInformation("Settings → Troubleshooting opens in {Audience} mode",
            _services.DiagnosticTools.DeveloperToolsEnabled ? "DEVELOPER" : "end-user");

        var appId = AppIdentity.GetOrCreateAppId();
        hostCard.AppIdText = appId;
        _logger.LogInformation("App ID: {AppId}", appId);
        // The same app ID is shown on the host card and stored as the session identity.
        SessionIdentity.Id = appId;

        _sessionPassword = SessionPassword.Generate(6);
        hostCard.PasswordText = _sessionPassword;
        _logger.LogInformation("Session password generated");

        _hostSession = VeldeViaEngine.CreateHostSession(_services);
        _viewerConnections = new ViewerConnectionManager(_logger);
        _tray = new TrayIconController(_logger);

        _clipboardHistoryRecorder = new ClipboardHistoryRecorder(_clipboardHistory, _logger);
        // The history file lives in the same folder as the settings file.
        _clipboardHistoryStore = new ClipboardHistoryStore(_clipboardHistory,
            Path.Combine(Path.GetDirectoryName(_services.Settings.SettingsPath)!, "clipboard-history.dat"), _logger);
        // Loading and recording both follow the same ClipboardHistoryEnabled setting, so history
        // is neither restored nor captured when it is off.
        _clipboardHistoryStore.Load(_services.Settings.Current.ClipboardHistoryEnabled);
        _clipboardHistoryRecorder.SetEnabled(_services.Settings.Current.ClipboardHistoryEnabled);

        _quickPasteMenu = new QuickPasteMenu(_logger);
        _quickPasteHook = new QuickPasteMouseHook(_logger);
        // BeginInvoke moves the quick-paste request onto the UI thread without waiting, so the
        // hook's handler returns at once.
        _quickPasteHook.Requested += foreground =>
            Dispatcher.BeginInvoke(new Func<Task>(() => ShowQuickPasteAsync(foreground)));
        ApplyQuickPaste();

        _viewerPointerOverlay = new ViewerPointerOverlay(Dispatcher, _logger);
        _sharingBanner = new SharingStartedBanner(Dispatcher, _logger);

        // All events are wired here, before Loaded, so none raised during startup is missed.
        RefreshRecentHostsList();
        WireHostSessionEvents();
        WireServiceHostEvents();
        WireViewerManagerEvents();
        WireTrayEvents();
        WireCountdownEvents();
        WireSidebarEvents();
        WireCardEvents();

        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// SystemEvents can raise this off the UI thread, so the work is queued on the Dispatcher. On
    /// lock the service gets one report at once, then one every five minutes; unlock stops the
    /// timer.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            Dispatcher.InvokeAsync(() =>
            {
                ReportClientActivity();
                // The null-conditional covers a lock that happens before MainWindow_Loaded has
                // created the timer.
                _lockedReportTimer?.Start();
            });
            return;
        }

        if (e.Reason == SessionSwitchReason.SessionUnlock)
            Dispatcher.InvokeAsync(() => _lockedReportTimer?.Stop());
    }

    private void ReportClientActivity()
    {
        // Checks for an open ViewerWindow on the calling thread, before Task.Run, because WPF's
        // window collection belongs to the UI thread.
        var viewing = Application.Current?.Windows.OfType<ViewerWindow>().Any() ?? false;
        // Fire-and-forget: any failure to reach the service is only logged at debug level and
        // never reaches the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var accepted = await _services.ServiceControl.ReportClientActivityAsync(viewing, default);
                _logger.LogDebug("Told the service this app is {State} (accepted: {Ok})",
                    viewing ? "viewing another computer" : "not viewing", accepted);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not tell the service whether this app is viewing");
            }
        });
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Repeat Loaded events return here, so timers and handlers are not added a second time.
        if (_startupDone)
            return;
        _startupDone = true;

        _tray.Initialize();
        AnnounceUpdateOnce();
        if (App.StartMinimizedToTray)
            HideToTray(false);

        // Marks shutdown so closing logic can tell a Windows logoff from the user closing the
        // window.
        Application.Current.SessionEnding += (_, _) => _isClosing = true;

        // Not awaited. CheckForUpdatesAsync catches its own failures, so startup continues while
        // the check runs.
        CheckForUpdatesAsync(UpdateCheckOrigin.Startup);
        PerUserInstallCleanup.RemovePerUserCopyAsync(_logger);

        _updateCheckTimer = new DispatcherTimer { Interval = UpdateCheckSchedule.Interval };
        _updateCheckTimer.Tick += (_, _) => CheckForUpdatesAsync(UpdateCheckOrigin.Periodic);
        _updateCheckTimer.Start();

        // The five-minute timer is only created here. OnSessionSwitch starts it on lock and stops
        // it on unlock.
        _lockedReportTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _lockedReportTimer.Tick += (_, _) => ReportClientActivity();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // SystemEvents.SessionSwitch is a static event, so the handler is removed when the window
        // closes.
        Closed += (_, _) => SystemEvents.SessionSwitch -= OnSessionSwitch;

        _services.HostRegistration.RegisterInBackground();
        _services.Auth.TryAutoLogin();
        sidebar.SetAuthState(_services.Auth.IsLoggedIn, _services.Auth.CurrentEmail);
        _autoHostCountdown.Start();

        // The setting is read again on every check, so a per-host override wins whenever it is
        // set. For example, an override of false turns sync off even when ClipboardSyncEnabled is
        // true; null falls back to the setting.
        _clipboardSync = new ClipboardSyncService(_logger, Dispatcher,
            () => _hostClipboardOverride ?? _services.Settings.Current.ClipboardSyncEnabled,
            () => _services.Settings.Current.ClipboardCrossHostEnabled,
            false);
        _clipboardSync.AttachWindow(this);
        transfersPanel.Bind(_clipboardSync.Transfers);
        _clipboardSync.Transfers.TransferStarted += OnTransferStartedNotify;

        // Host statuses refresh every 30 seconds. UpdateHostStatusTimer is called on visibility
        // and window-state changes, and each activation requests a refresh soon.
        _hostStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _hostStatusTimer.Tick += (_, _) => RefreshHostStatusesAsync();
        IsVisibleChanged += (_, _) => UpdateHostStatusTimer();
        StateChanged += (_, _) => UpdateHostStatusTimer();
        Activated += (_, _) => RefreshHostStatusesSoon();
        UpdateHostStatusTimer();
        RefreshHostStatusesAsync();

        ScheduleFirstRunTour();
    }

    /// <summary>
    /// Returns early, without saving, when the stored version matches this build. Otherwise it may
    /// show the tray notice if UpdateNotice allows it, then records this version so the notice
    /// appears at most once per version.
    /// </summary>
    private void AnnounceUpdateOnce()
    {
        try
        {
            var settings = _services.Settings.Current;
            var current = AppVersion.Current;
            if (settings.LastRunVersion == current)
                return;

            if (UpdateNotice.ShouldAnnounce(settings.LastRunVersion, current))
            {
                _logger.LogInformation("First start after an update: {Previous} -> {Current}",
                    settings.LastRunVersion, current);
                _tray.ShowUpdatedNotice(current);
            }

            settings.LastRunVersion = current;
            _services.Settings.Save();
        }
        catch (Exception ex)
        {
            // A failure here only skips the notice; startup goes on.
            _logger.LogDebug(ex, "Could not record the version this user last ran");
        }
    }

    /// <summary>
    /// Returns at once if a check is already running. Otherwise it shows "checking" in the sidebar,
    /// quietly or not depending on the origin.
    /// </summary>
    private async Task CheckForUpdatesAsync(UpdateCheckOrigin origin = UpdateCheckOrigin.Startup)
    {
        if (_updateCheckRunning)
            return;
        _updateCheckRunning = true;
        sidebar.ShowUpdateStatus(UpdateIndicator.Checking, UpdateCheckSchedule.IsQuiet(origin));
        try
        {
            await CheckForUpdatesCoreAsync(origin);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The update check failed");
            // On an exception the sidebar shows no manifest received and no enforcement, and the
            // check ends normally.
            ReportUpdateStatus(false, false, null, UpdateEnforcementState.Allowed, origin);
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Stamps the check time, which the sidebar shows together with the result and the current
    /// download state.
    /// </summary>
    private void ReportUpdateStatus(bool manifestReceived, bool needsUpdate, string? latestVersion,
        UpdateEnforcementState enforcement, UpdateCheckOrigin origin)
    {
        _updateCheckedAt = DateTime.Now;
        sidebar.ShowUpdateStatus(
            UpdateIndicator.For(manifestReceived, needsUpdate, latestVersion, UpdateService.CurrentVersion.ToString(),
                enforcement, CurrentDownloadState(), _updateCheckedAt),
            UpdateCheckSchedule.IsQuiet(origin));
    }

    /// <summary>
    /// Order decides the result: an installer on disk (Ready) beats a download in progress, which
    /// beats a failed one. With no update info, or a downloadable candidate, it reports
    /// Downloading; otherwise Manual. For example, info without a download candidate and no flags
    /// set gives Manual.
    /// </summary>
    private UpdateDownloadState CurrentDownloadState()
    {
        if (_updateInstallerPath != null)
            return UpdateDownloadState.Ready;
        if (_updateDownloading)
            return UpdateDownloadState.Downloading;
        if (_updateDownloadFailed)
            return UpdateDownloadState.Failed;
        return _updateInfo == null || _services.Updates.HasDownloadCandidate(_updateInfo)
            ? UpdateDownloadState.Downloading
            : UpdateDownloadState.Manual;
    }

    /// <summary>
    /// Always reports a received manifest and a needed update, shown quietly, using the enforcement
    /// state from the last check.
    /// </summary>
    private void ReportDownloadState(UpdateService.VersionInfo info)
    {
        sidebar.ShowUpdateStatus(
            UpdateIndicator.For(true, true, info.LatestVersion, UpdateService.CurrentVersion.ToString(),
                _updateEnforcement.State, CurrentDownloadState(), _updateCheckedAt),
            true);
    }

    /// <summary>
    /// The update service's result gives availability and version info; enforcement compares the
    /// server's minimum and latest versions with this build.
    /// </summary>
    private async Task CheckForUpdatesCoreAsync(UpdateCheckOrigin origin)
    {
        var (updateAvailable, _, info) = await _services.Updates.CheckAsync();
        var enforcement = UpdateEnforcement.Evaluate(info?.MinRequiredVersion, info?.LatestVersion, UpdateService.CurrentVersion);
        LogEnforcement(enforcement);

        // With nothing to install, the enforcement state is applied on the UI thread before the
        // sidebar is updated.
        if (!updateAvailable)
        {
            await Dispatcher.InvokeAsync(() => ApplyEnforcementWithNothingToInstall(info, enforcement));
            ReportUpdateStatus(info != null, false, info?.LatestVersion, enforcement.State, origin);

            // The explanation box is shown only for a check started from the sidebar, with info
            // received, when no published version meets the minimum. Startup and periodic checks
            // stay silent.
            if (origin != UpdateCheckOrigin.Sidebar || info == null
                || enforcement.State != UpdateEnforcementState.BlockedNoRemedy)
                return;

            await Dispatcher.InvokeAsync(() => MessageBox.Show(this,
                $"This version of VeldeVia (v{UpdateService.CurrentVersion}) is below the minimum this server " +
                $"requires (v{enforcement.Minimum}), so sharing and connecting are unavailable.\n\n" +
                $"The newest version the server offers is v{enforcement.Latest}, which does not meet that requirement " +
                "either, so there is nothing to install that would resolve it. Ask whoever administers the server " +
                "to publish a newer release.",
                "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Warning));
            return;
        }

        if (info == null)
            return;

        // When an installer is already downloaded and this is not the startup check, only the
        // sidebar is refreshed, so the same version is not fetched again.
        if (origin != UpdateCheckOrigin.Startup && _updateInstallerPath != null)
        {
            ReportUpdateStatus(true, true, info.LatestVersion, enforcement.State, origin);
            return;
        }

        _updateInfo = info;
        await Dispatcher.InvokeAsync(() =>
        {
            _updateEnforcement = enforcement;
            var blocked = enforcement.IsBlocked;
            // The banner says "required" when this build is blocked and "available" otherwise.
            updateBannerText.Text = blocked
                ? $"Version {info.LatestVersion} is required."
                : $"Version {info.LatestVersion} is available.";
            ApplyUpdateSeverity(blocked);
            btnUpdateDownload.Visibility = Visibility.Visible;
            updateBanner.Visibility = Visibility.Visible;
        });
        ReportUpdateStatus(true, true, info.LatestVersion, enforcement.State, origin);

        // Cleared before the download is awaited so later checks are not locked out while it runs.
        _updateCheckRunning = false;
        await DownloadUpdateAsync();
    }

    /// <summary>
    /// Only the two blocked states are logged; any other state writes nothing here.
    /// </summary>
    private void LogEnforcement(UpdateEnforcement enforcement)
    {
        switch (enforcement.State)
        {
            case UpdateEnforcementState.BlockedUpdateAvailable:
                _logger.LogWarning(
                    "This build ({Current}) is below the minimum version the server requires ({Minimum}); " +
                    "sharing and connecting are refused until v{Latest} is installed",
                    UpdateService.CurrentVersion, enforcement.Minimum, enforcement.Latest);
                break;
            case UpdateEnforcementState.BlockedNoRemedy:
                _logger.LogError(
                    "This build ({Current}) is below the minimum version the server requires ({Minimum}), " +
                    "and the newest version the server offers ({Latest}) does not satisfy it either. " +
                    "Sharing and connecting are refused and NO available update can clear the refusal. " +
                    "The server's minimum version and its published release disagree - the usual cause is a " +
                    "minimum raised without deploying the matching build - and only the server side can fix it",
                    UpdateService.CurrentVersion, enforcement.Minimum, enforcement.Latest);
                break;
        }
    }

    /// <summary>
    /// Runs on the UI thread. Outside BlockedNoRemedy, the banner is hidden only when this build is
    /// not blocked and no installer is ready or downloading, so a pending update stays visible.
    /// </summary>
    private void ApplyEnforcementWithNothingToInstall(UpdateService.VersionInfo? info, UpdateEnforcement enforcement)
    {
        _updateEnforcement = enforcement;
        if (enforcement.State != UpdateEnforcementState.BlockedNoRemedy)
        {
            if (!enforcement.IsBlocked && _updateInstallerPath == null && !_updateDownloading)
                updateBanner.Visibility = Visibility.Collapsed;
            return;
        }

        // When no version meets the minimum, the banner stays up with no download button or
        // progress row, because there is nothing to install.
        _updateInfo = info;
        updateBannerText.Text = "This version is no longer supported and no update is available yet. " +
            "Sharing and connecting are unavailable — contact your administrator.";
        ApplyUpdateSeverity(true);
        btnUpdateDownload.Visibility = Visibility.Collapsed;
        updateProgressRow.Visibility = Visibility.Collapsed;
        updateBanner.Visibility = Visibility.Visible;
    }
}
