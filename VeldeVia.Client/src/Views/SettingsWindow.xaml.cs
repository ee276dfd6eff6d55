using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Services;
using VeldeVia.Client.Viewer;
using VeldeVia.Engine.Models;
using VeldeVia.Engine.Services;
using WinForms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;

namespace VeldeVia.Client.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly DiagnosticToolVisibility _tools;
    private bool _saved;
    private int _initialModeIndex;
    private bool _initialLaunch, _initialTray, _initialAskFeedback, _initialClipboard;
    private bool _initialClipboardCrossHost, _initialQuickPasteMenu;
    private bool _initialClipboardHistory;
    private bool _initialForwardKeys;
    private bool _initialAllowKeyboard, _initialAllowMouse;
    private bool _initialSharedPointers, _initialSharingBanner;
    private bool _initialAllowAppControl, _initialAllowPanelControl, _initialAllowMonitorSwitch;
    private bool _initialShareStatus, _initialRequireApproval;
    private int _initialMonitorIndex;
    private int _initialAdapterIndex;
    private bool _initialFrameTrace;
    private bool _initialAllowWakeOnLan;
    private bool _initialAutoRecord, _initialAllowViewerRecording;
    private bool _initialAllowUnattended, _initialAllowInputSignedOut;
    private bool _initialAutoInstallUpdates;
    private bool _initialViewerBorder;
    private string _initialWakeAllowList = string.Empty;
    private string _initialViewerName = string.Empty;
    private string _initialViewerBorderColor = "#4FC3F7";
    private int _initialViewerBorderThickness = 1;
    private string _viewerBorderColor = "#4FC3F7";
    private string _initialRecordingPath = string.Empty;
    private readonly MachineSettingsService? _machineSettings;
    private bool _unattendedPasswordChanged;

    /// <summary>Raised after a successful save so a live session can adopt the new settings.</summary>
    public event Action? SettingsSaved;

    public SettingsWindow(SettingsService settingsService, DiagnosticToolVisibility? tools = null,
        MachineSettingsService? machineSettings = null)
    {
        // The controls exist only after InitializeComponent, which can raise change handlers
        // before the fields below are set, hence the null checks in those handlers.
        InitializeComponent();
        _settingsService = settingsService;
        _machineSettings = machineSettings;
        // With no visibility given, the end-user set applies, hiding developer diagnostics.
        _tools = tools ?? DiagnosticToolVisibility.EndUser;
        // Closing is hooked before Loaded, so the unsaved-changes prompt covers every close path,
        // including Save, Cancel and the title bar.
        Closing += SettingsWindow_Closing;
        Loaded += (_, _) =>
        {
            // Any mode other than AutonomousRemote maps to index 0, support assist. The list order
            // in the XAML must match this mapping and the one in BtnSave_Click.
            modeListBox.SelectedIndex = settingsService.Current.Mode == ShareMode.AutonomousRemote ? 1 : 0;
            launchOnStartupCheck.IsChecked = settingsService.Current.LaunchOnStartup;
            showTrayNotificationCheck.IsChecked = settingsService.Current.ShowTrayNotification;
            askForFeedbackCheck.IsChecked = settingsService.Current.AskForSessionFeedback;
            clipboardSyncCheck.IsChecked = settingsService.Current.ClipboardSyncEnabled;
            clipboardCrossHostCheck.IsChecked = settingsService.Current.ClipboardCrossHostEnabled;
                clipboardHistoryCheck.IsChecked = settingsService.Current.ClipboardHistoryEnabled;
                quickPasteMenuCheck.IsChecked = settingsService.Current.QuickPasteMenuEnabled;
            forwardSystemKeysCheck.IsChecked = settingsService.Current.ForwardSystemKeysToHost;
            allowRemoteKeyboardCheck.IsChecked = settingsService.Current.AllowRemoteKeyboardInput;
            allowRemoteMouseCheck.IsChecked = settingsService.Current.AllowRemoteMouseInput;
            sharedPointersCheck.IsChecked = settingsService.Current.ShowSharedPointers;
            sharingStartedBannerCheck.IsChecked = settingsService.Current.ShowSharingStartedBanner;
            allowRemoteAppControlCheck.IsChecked = settingsService.Current.AllowRemoteAppControl;
            allowRemotePanelControlCheck.IsChecked = settingsService.Current.AllowRemoteViewerPanelControl;
            allowMonitorSwitchCheck.IsChecked = settingsService.Current.AllowViewerMonitorSwitch;
            allowWakeOnLanCheck.IsChecked = settingsService.Current.AllowWakeOnLan;
            shareOnlineStatusCheck.IsChecked = settingsService.Current.ShareOnlineStatus;
            requireApprovalCheck.IsChecked = settingsService.Current.RequireConnectionApproval;
                PopulateCaptureMonitorCombo(settingsService.Current.PreferredCaptureMonitor);
                PopulateNetworkAdapterCombo(settingsService.Current.PreferredNetworkAdapter);
                wakeAllowListBox.Text = WakeOnLanPolicy.FormatList(settingsService.Current.WakeOnLanAllowedViewerIds);
                PopulateWakeableHosts();
                UpdateWakeAllowListEnabled();
            frameTraceCheck.IsChecked = settingsService.Current.FrameTraceEnabled;
            viewerDisplayNameBox.Text = settingsService.Current.ViewerDisplayName ?? string.Empty;
            LoadViewerBorder(settingsService.Current);
                autoRecordCheck.IsChecked = settingsService.Current.AutoRecordEnabled;
                allowViewerRecordingCheck.IsChecked = settingsService.Current.AllowViewerRecording;
                recordingPathBox.Text = settingsService.Current.RecordingPath ?? string.Empty;
                ApplyDiagnosticToolVisibility();
            bool hasUnattendedPassword = !string.IsNullOrEmpty(settingsService.Current.UnattendedPassword);
            txtUnattendedStatus.Text = hasUnattendedPassword
                ? "A password is set — viewers can connect any time using it, in addition to the session password."
                : "Not set — viewers can only connect with the session password shown on the main screen.";
            currentPasswordRow.Visibility = hasUnattendedPassword ? Visibility.Visible : Visibility.Collapsed;
            chkRemoveUnattended.Visibility = hasUnattendedPassword ? Visibility.Visible : Visibility.Collapsed;
            UpdateCurrentPasswordDisplay();
            // Machine values are loaded before the baselines below are captured, so a value read
            // from the service does not count as an unsaved change.
            LoadMachineSettings();
            LoadAutoInstallUpdates();

            // Baseline for unsaved-change detection.
            _initialModeIndex = modeListBox.SelectedIndex;
            _initialLaunch = launchOnStartupCheck.IsChecked ?? false;
            _initialTray = showTrayNotificationCheck.IsChecked ?? false;
            _initialAskFeedback = askForFeedbackCheck.IsChecked ?? false;
            _initialClipboard = clipboardSyncCheck.IsChecked ?? false;
            _initialClipboardCrossHost = clipboardCrossHostCheck.IsChecked ?? false;
            _initialClipboardHistory = clipboardHistoryCheck.IsChecked ?? false;
            _initialQuickPasteMenu = quickPasteMenuCheck.IsChecked ?? false;
            _initialForwardKeys = forwardSystemKeysCheck.IsChecked ?? false;
            _initialAllowKeyboard = allowRemoteKeyboardCheck.IsChecked ?? false;
            _initialAllowMouse = allowRemoteMouseCheck.IsChecked ?? false;
            _initialSharedPointers = sharedPointersCheck.IsChecked ?? false;
            _initialSharingBanner = sharingStartedBannerCheck.IsChecked ?? false;
            _initialAllowAppControl = allowRemoteAppControlCheck.IsChecked ?? false;
            _initialAllowPanelControl = allowRemotePanelControlCheck.IsChecked ?? false;
            _initialAllowMonitorSwitch = allowMonitorSwitchCheck.IsChecked ?? false;
            _initialShareStatus = shareOnlineStatusCheck.IsChecked ?? false;
            _initialRequireApproval = requireApprovalCheck.IsChecked ?? false;
            _initialMonitorIndex = captureMonitorCombo.SelectedIndex;
            _initialAdapterIndex = networkAdapterCombo.SelectedIndex;
            _initialWakeAllowList = wakeAllowListBox.Text;
            _initialFrameTrace = frameTraceCheck.IsChecked ?? false;
            _initialAllowUnattended = allowUnattendedAccessCheck.IsChecked ?? false;
            _initialAllowInputSignedOut = allowInputWhenSignedOutCheck.IsChecked ?? false;
            _initialAutoInstallUpdates = autoInstallUpdatesCheck.IsChecked ?? false;
            _initialViewerName = viewerDisplayNameBox.Text;
            _initialViewerBorder = viewerBorderCheck.IsChecked ?? false;
            _initialViewerBorderColor = _viewerBorderColor;
            _initialViewerBorderThickness = SelectedBorderThickness();
            _initialAllowWakeOnLan = allowWakeOnLanCheck.IsChecked ?? false;
            _initialWakeAllowList = wakeAllowListBox.Text;
            // Run here, after the Wake-on-LAN baseline, so the banner reflects the settings as
            // loaded.
            ShowMachineDivergence();
            _initialAutoRecord = autoRecordCheck.IsChecked ?? false;
            _initialAllowViewerRecording = allowViewerRecordingCheck.IsChecked ?? false;
            _initialRecordingPath = recordingPathBox.Text;

            // Selecting the first page last triggers NavList_SelectionChanged once everything is
            // filled, which shows General and logs the page view.
            navList.SelectedIndex = 0;
        };
    }

    /// <summary>
    /// Fills the monitor dropdown. The preferred monitor comes from the settings the window was
    /// opened with, not from the live host engine: choosing a monitor here must not change the
    /// screen the host is capturing until Save, and Cancel must leave it untouched.
    /// </summary>
    private void PopulateCaptureMonitorCombo(string preferredDevice)
    {
        captureMonitorCombo.Items.Clear();
        captureMonitorCombo.Items.Add(new ComboBoxItem { Content = "Primary monitor", Tag = string.Empty });
        try
        {
            var screens = WinForms.Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                captureMonitorCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"Display {i + 1}{(screen.Primary ? " (primary)" : "")} — {screen.Bounds.Width}×{screen.Bounds.Height}",
                    Tag = screen.DeviceName,
                });
            }
        }
        catch
        {
            // Display enumeration failed; the primary monitor remains available.
        }

        // A saved device that is not present right now falls back to the primary at capture time,
        // so the item is only selected when it is shown.
        var selected = 0;
        // Index 0 is the primary-monitor item with an empty tag, so the search starts at 1. An
        // empty preference keeps 0.
        if (!string.IsNullOrEmpty(preferredDevice))
        {
            for (var i = 1; i < captureMonitorCombo.Items.Count; i++)
            {
                if ((captureMonitorCombo.Items[i] as ComboBoxItem)?.Tag as string == preferredDevice)
                {
                    selected = i;
                    break;
                }
            }
        }
        // The monitor selection is compared by index, and the list is rebuilt only when the window
        // loads, so the indices stay stable while it is open.
        captureMonitorCombo.SelectedIndex = selected;
    }

    /// <summary>Fills the network adapter dropdown, preserving the chosen adapter by name.</summary>
    private void PopulateNetworkAdapterCombo(string preferredAdapter)
    {
        networkAdapterCombo.Items.Clear();
        networkAdapterCombo.Items.Add(new ComboBoxItem
        {
            Content = "Automatic — Ethernet if available, else Wi-Fi (recommended)",
            Tag = "auto",
            ToolTip = "Uses the wired connection when it has a working gateway, otherwise Wi-Fi. " +
                      "Virtual adapters (VPN, Hyper-V, WSL) are excluded. Internet paths via STUN/TURN are " +
                      "always offered, so this never blocks a connection.",
        });
        networkAdapterCombo.Items.Add(new ComboBoxItem
        {
            Content = "Ethernet only (wired)",
            Tag = "ethernet",
        });
        networkAdapterCombo.Items.Add(new ComboBoxItem
        {
            Content = "Wi-Fi only (wireless)",
            Tag = "wifi",
        });

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down and loopback adapters are not offered. An adapter with no
                // IPv4 address is listed by name only.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                string? address = null;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        address = unicast.Address.ToString();
                        break;
                    }
                }
                networkAdapterCombo.Items.Add(new ComboBoxItem
                {
                    Content = address is null ? nic.Name : $"{nic.Name} — {address}",
                    Tag = nic.Name,
                });
            }
        }
        catch
        {
            // Interface enumeration failed; the automatic choice remains available.
        }

        // A saved adapter that is not present right now (unplugged, not connected) is kept and shown
        // as such, so the choice survives until the adapter comes back.
        var selected = -1;
        // The first three items are the fixed choices auto, ethernet and wifi. The
        // case-insensitive tag match lets a saved mode or adapter name select its item.
        if (!string.IsNullOrWhiteSpace(preferredAdapter))
        {
            for (var i = 0; i < networkAdapterCombo.Items.Count; i++)
            {
                if (string.Equals((networkAdapterCombo.Items[i] as ComboBoxItem)?.Tag as string, preferredAdapter,
                        StringComparison.OrdinalIgnoreCase))
                {
                    selected = i;
                    break;
                }
            }
            if (selected < 0)
            {
                // An unmatched saved name is added as an extra item, so Save writes the same name
                // back instead of silently switching to automatic.
                networkAdapterCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{preferredAdapter} (not connected)",
                    Tag = preferredAdapter,
                });
                selected = networkAdapterCombo.Items.Count - 1;
            }
        }
        // With no preference, selected stays -1 and clamps to 0, the automatic item.
        networkAdapterCombo.SelectedIndex = Math.Max(0, selected);
    }

    /// <summary>
    /// Scrolls the settings panel with the mouse wheel wherever the pointer is in the window.
    /// </summary>
    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Half the wheel delta per notch, for example a delta of 120 scrolls 60 device-independent
        // pixels. Marking the event handled stops inner lists and combo boxes from scrolling as
        // well.
        panelScroller.ScrollToVerticalOffset(panelScroller.VerticalOffset - e.Delta / 2d);
        e.Handled = true;
    }

    /// <summary>
    /// Lists the recent hosts that have a learned wake address, which is exactly what Forget
    /// removes (<see cref="RecentHostsStore.SetMacAddress"/> with null).
    /// </summary>
    private void PopulateWakeableHosts()
    {
        wakeableHostsList.Items.Clear();
        // Only hosts with a stored wake address are listed. They are sorted by friendly name, or
        // by id when there is none, ignoring case.
        var wakeable = RecentHostsStore.Load()
            .Where(h => !string.IsNullOrWhiteSpace(h.MacAddress))
            .OrderBy(h => h.FriendlyName ?? h.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var entry in wakeable)
        {
            wakeableHostsList.Items.Add(new ListBoxItem
            {
                Content = string.IsNullOrWhiteSpace(entry.FriendlyName) ? entry.Id : $"{entry.FriendlyName} ({entry.Id})",
                Tag = entry.Id,
            });
        }
        var any = wakeable.Count > 0;
        wakeableHostsList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        txtNoWakeableHosts.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        // Forget is disabled when the list is empty. The click handler still checks for a selected
        // item.
        btnForgetWakeHost.IsEnabled = any;
    }

    /// <summary>
    /// Clears the learned wake address of the selected computer until it connects again.
    /// </summary>
    private void BtnForgetWakeHost_Click(object sender, RoutedEventArgs e)
    {
        if ((wakeableHostsList.SelectedItem as ListBoxItem)?.Tag is not string hostId)
        {
            MessageBox.Show(this, "Select a computer in the list first.", "Forget wake address",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Clearing the address removes the host from this list until a later connection stores an
        // address again.
        RecentHostsStore.SetMacAddress(hostId, null);
        PopulateWakeableHosts();
    }

    /// <summary>
    /// The allow-list only does anything while Wake-on-LAN is permitted. Disabling rather than hiding
    /// keeps the entries visible and makes it clear they are waiting.
    /// </summary>
    private void UpdateWakeAllowListEnabled()
    {
        // The checkbox can fire while InitializeComponent has not yet connected the card.
        if (wakeAllowListCard is null)
        {
            return;
        }
        var allowed = allowWakeOnLanCheck.IsChecked ?? false;
        // Half opacity plus disabling keeps the entries readable but not editable while
        // Wake-on-LAN is off.
        wakeAllowListCard.Opacity = allowed ? 1d : 0.5d;
        wakeAllowListBox.IsEnabled = allowed;
    }

    /// <summary>
    /// Shows a prominent note when this computer's copy of its own settings is not the copy the
    /// service uses. Hosting is done by the service, so without this a changed setting would appear
    /// to be saved while nothing acted on it - above all Wake-on-LAN while nobody is signed in.
    /// </summary>
    private void ShowMachineDivergence()
    {
        // A null service, or one reporting no differences, hides the banner. It is computed after
        // the baselines are taken and after each apply.
        var divergences = _machineSettings?.FindDivergences(_settingsService.Current);
        if (divergences is null || divergences.Count == 0)
        {
            divergenceBanner.Visibility = Visibility.Collapsed;
            return;
        }

        var names = string.Join("; ", divergences.Select(d => $"{d.Setting} (the service uses {d.ServiceValue})"));
        // The apply button copies only Wake-on-LAN, so it is offered only when at least one
        // divergence names Wake. Other divergences are resolved by Save.
        var groupApplyable = divergences.Any(d => d.Setting.Contains("Wake", StringComparison.OrdinalIgnoreCase));
        divergenceBannerText.Text = (divergences.Count == 1
                ? "One setting below is not in effect yet: "
                : $"{divergences.Count} settings below are not in effect yet: ") + names +
            ". The Windows service hosts this computer and keeps its own copy of these. " +
            (groupApplyable
                ? "Click \"Apply to the service\" to copy the Wake-on-LAN settings shown here to it (needs administrator approval)."
                : "Press Save to apply what is shown here to the service as well.");
        btnApplyDivergence.Visibility = groupApplyable ? Visibility.Visible : Visibility.Collapsed;
        divergenceBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies the saved Wake-on-LAN settings to the running service. Nothing else is written:
    /// pressing Save still writes every setting on every page.
    /// </summary>
    private async void BtnApplyDivergence_Click(object sender, RoutedEventArgs e)
    {
        if (_machineSettings is not { IsServiceInstalled: true })
        {
            return;
        }
        btnApplyDivergence.IsEnabled = false;
        try
        {
            // The unattended and input flags are passed with their change flags false, so only the
            // Wake-on-LAN setting and the settings file are acted on. The value comes from the
            // saved settings, not the checkbox, so unsaved edits on the page are not applied.
            var result = await _machineSettings.TryApplyAsync(
                unattended: _initialAllowUnattended,
                inputWhenSignedOut: _initialAllowInputSignedOut,
                changeUnattended: false,
                changeInput: false,
                changePassword: false,
                password: null,
                allowWakeOnLan: _settingsService.Current.AllowWakeOnLan,
                settingsFile: _settingsService.SettingsPath);
            if (!result.Ok)
            {
                MessageBox.Show(this, MachineSettingsService.DescribeFailure(result, passwordInvolved: false),
                    "Not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Recomputed after the attempt, so the banner disappears when the service now matches,
            // or stays when the attempt failed.
            ShowMachineDivergence();
        }
        finally
        {
            btnApplyDivergence.IsEnabled = true;
        }
    }

    private void AllowWakeOnLanCheck_Changed(object sender, RoutedEventArgs e) => UpdateWakeAllowListEnabled();

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while InitializeComponent builds the list, before the panels exist.
        if (panelGeneral is null)
        {
            return; // Fires while InitializeComponent is still building the panels.
        }

        // While a search is showing, the pages follow the search rather than the navigation list.
        if (IsSearching)
        {
            return;
        }

        ShowSelectedPanel();
        var panels = Panels;
        if (navList.SelectedIndex >= 0 && navList.SelectedIndex < panels.Length)
        {
            CrashLog.LogInformation("Settings page opened: {Page} (3.6.6)", panels[navList.SelectedIndex].Name);
        }
    }

    /// <summary>Shows only the page selected in the navigation list.</summary>
    private void ShowSelectedPanel()
    {
        var selected = navList.SelectedIndex;
        var panels = Panels;
        for (var i = 0; i < panels.Length; i++)
        {
            panels[i].Panel.Visibility = i == selected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The settings pages, in navigation order, with their names.</summary>
    private (Panel Panel, string Name)[] Panels => new (Panel Panel, string Name)[]
    {
        (panelGeneral, "General"),
        (panelHosting, "Hosting"),
        (panelPermissions, "Permissions"),
        (panelUnattended, "Unattended Access"),
        (panelViewing, "Viewing"),
        (panelClipboard, "Clipboard & Files"),
        (panelRecording, "Recording & Screenshots"),
        (panelTools, "Troubleshooting"),
    };

    // ------------------------------------------------------------------ search

    /// <summary>True while the search box holds a query.</summary>
    private bool IsSearching => searchBox is not null && searchBox.Text.Trim().Length > 0;

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (panelGeneral is null)
        {
            return; // Fires while InitializeComponent is still building the panels.
        }
        // Filtering is applied on every keystroke; only the logging below is delayed.
        ApplySearch(searchBox.Text.Trim());

        // Debounced on purpose: logging every keystroke would record each partial word as a search
        // of its own. Logging waits until typing pauses, so the event carries the settled query.
        if (_searchLogTimer is null)
        {
            // The timer and the Closed hook are created once, on the first change, so repeated
            // typing never adds handlers.
            _searchLogTimer = new DispatcherTimer { Interval = SearchLogPause };
            _searchLogTimer.Tick += (_, _) =>
            {
                _searchLogTimer.Stop();
                LogSearch();
            };

            // A search still waiting for its pause is logged when the window closes.
            Closed += (_, _) =>
            {
                _searchLogTimer?.Stop();
                LogSearch();
            };
        }
        // Stop then Start restarts the 1.5 second pause, so only a pause that long after the last
        // keystroke logs.
        _searchLogTimer.Stop();
        _searchLogTimer.Start();
    }

    /// <summary>Pause between the last keystroke and the log entry recording the finished search.</summary>
    internal static readonly TimeSpan SearchLogPause = TimeSpan.FromSeconds(1.5);

    private DispatcherTimer? _searchLogTimer;
    private string _loggedSearch = string.Empty;
    private int _searchTotal;

    /// <summary>Writes the settled query and its result count to the crash log, once per distinct query.</summary>
    private void LogSearch()
    {
        var query = searchBox.Text.Trim();
        // An empty query, or the same query as the last one logged, is skipped. Clearing and
        // retyping the same words logs nothing new.
        if (query.Length == 0 || query == _loggedSearch)
        {
            return;
        }
        _loggedSearch = query;
        CrashLog.LogInformation("{Search}", DescribeSearch(query, _searchTotal, _searchPages));
    }

    /// <summary>
    /// The one line that follows a settled search: the query, how many settings it found and on
    /// which pages.
    ///
    /// <para>Pure formatting: no logger, no UI, no clock.</para>
    /// </summary>
    internal static string DescribeSearch(string query, int total, IReadOnlyList<string> pages) =>
        total == 0
            ? $"Settings search “{query}” found nothing (3.6.6)"
            : $"Settings search “{query}” found {total} setting(s) on {string.Join(", ", pages)} (3.6.6)";

    /// <summary>The pages that contained the last search's results, in navigation order.</summary>
    private readonly List<string> _searchPages = new List<string>();

    /// <summary>The elements the current search has hidden, restored before the next search.</summary>
    private readonly List<UIElement> _hiddenBySearch = new List<UIElement>();

    /// <summary>Escape dismisses the search, as it does in most Windows search boxes.</summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && searchBox.Text.Length > 0)
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e) => ClearSearch();

    /// <summary>Empties the search box and sends the caret back to it.</summary>
    private void ClearSearch()
    {
        searchBox.Text = string.Empty;
        searchBox.Focus();
    }

    /// <summary>
    /// Keeps only the rows belonging to settings that match, hiding the sections and pages they do
    /// not appear in. A page with no matching row — and a section whose rows all miss — is hidden
    /// entirely, so each one's heading and explanation leave with it.
    ///
    /// Rows, not whole pages: a page holds many settings and most searches want the one.
    /// </summary>
    private void ApplySearch(string query)
    {
        // Everything hidden by the previous search is shown again before filtering. This matters
        // because FilterRows skips elements that are already collapsed.
        foreach (var element in _hiddenBySearch)
        {
            element.Visibility = Visibility.Visible;
        }
        _hiddenBySearch.Clear();

        btnClearSearch.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // While a query is showing, the watermark gives way to the clear button, so the two do not
        // overlap at the box's right edge. Watermark-style prompt: gone the instant a letter lands.
        searchWatermark.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Searching everything makes the pages shown following the navigation list pointless, so it
        // is inert while a search is showing.
        navList.IsEnabled = query.Length == 0;

        if (query.Length == 0)
        {
            searchNoResults.Visibility = Visibility.Collapsed;
            ShowSelectedPanel();
            return;
        }

        var total = 0;
        _searchPages.Clear();
        // Panels is rebuilt on each read, in navigation order, so _searchPages lists pages in that
        // same order.
        foreach (var (panel, name) in Panels)
        {
            // The page itself matched, so every row on it stays: "Unattended" should show the whole
            // Unattended Access page rather than its single password box.
            var matched = name.Contains(query, StringComparison.OrdinalIgnoreCase)
                ? CountRows(panel)
                : FilterRows(panel, query);
            total += matched;
            // Page visibility is set here directly rather than through Hide. Clearing the search
            // restores it through ShowSelectedPanel.
            panel.Visibility = matched > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (matched > 0)
            {
                _searchPages.Add(name);
            }
        }
        _searchTotal = total;

        searchNoResults.Text = total > 0
            ? string.Empty
            : "No settings match “" + query + "”. Try a word from the setting's description, or clear the search to browse by section.";
        searchNoResults.Visibility = total > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The rows a panel shows: its visible children.</summary>
    private static int CountRows(Panel panel) =>
        panel.Children.OfType<UIElement>().Count(child => child.Visibility == Visibility.Visible);

    /// <summary>
    /// Filters a page down to its matching rows, hiding each text block that introduces a section
    /// unless one of that section's rows matched — so an emptied section leaves nothing behind.
    /// </summary>
    private int FilterRows(Panel panel, string query)
    {
        var total = 0;
        TextBlock? pendingSection = null;
        var matchesUnderSection = 0;

        // Children already collapsed, such as a hidden note, are neither matched nor recorded, so
        // the restore step does not reveal them.
        foreach (var child in panel.Children.OfType<FrameworkElement>())
        {
            if (child.Visibility != Visibility.Visible)
            {
                continue;
            }
            // Any TextBlock is treated as a section heading. A visible note TextBlock therefore
            // also opens a new section and is hidden when nothing follows it.
            if (child is TextBlock text)
            {
                // A new text block closes the previous section.
                if (pendingSection is not null && matchesUnderSection == 0)
                {
                    Hide(pendingSection);
                }
                pendingSection = text;
                matchesUnderSection = 0;
                continue;
            }
            if (CollectText(child).Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                total++;
                matchesUnderSection++;
            }
            else
            {
                Hide(child);
            }
        }
        // Closes the last section, which no further heading ends.
        if (pendingSection is not null && matchesUnderSection == 0)
        {
            Hide(pendingSection);
        }
        return total;
    }

    /// <summary>
    /// Every element collapsed by search is recorded, so that ApplySearch can restore exactly these
    /// and nothing else.
    /// </summary>
    private void Hide(UIElement element)
    {
        element.Visibility = Visibility.Collapsed;
        _hiddenBySearch.Add(element);
    }

    /// <summary>
    /// Every word a row displays, including its help popup: the text under a help icon lives in a
    /// <see cref="ToolTip"/>, which is neither rendered inline nor part of the logical tree, yet it is
    /// exactly how you learn a setting's name when you do not already know it.
    /// </summary>
    private static string CollectText(DependencyObject root)
    {
        var builder = new System.Text.StringBuilder();
        Collect(root, builder);
        return builder.ToString();
    }

    internal static void Collect(DependencyObject node, System.Text.StringBuilder sb)
    {
        switch (node)
        {
            case TextBlock text:
                sb.Append(text.Text).Append(' ');
                break;
            case TextBox box:
                sb.Append(box.Text).Append(' ');
                break;
            // Only string content is read. A control whose content is another element is reached
            // through the logical-tree walk below.
            case ContentControl control when control.Content is string label:
                sb.Append(label).Append(' ');
                break;
        }
        if (node is FrameworkElement element)
        {
            switch (element.ToolTip)
            {
                case string tip:
                    sb.Append(tip).Append(' ');
                    break;
                case ToolTip tip when tip.Content is string tipText:
                    sb.Append(tipText).Append(' ');
                    break;
            }
        }
        // The logical tree is walked rather than the visual tree, so template parts are skipped,
        // and items added in code, such as swatches, are included.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dependencyChild)
            {
                Collect(dependencyChild, sb);
            }
        }
    }

    /// <summary>
    /// Shows the diagnostics only a developer reads when the tool visibility allows them, and
    /// otherwise keeps the page to the support actions.
    /// </summary>
    private void ApplyDiagnosticToolVisibility()
    {
        // Each tool flag maps directly to a row's visibility. Check components and Export logs are
        // never hidden here.
        Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        btnWebRtcLog.Visibility = Show(_tools.ShowWebRtcLog);
        btnDebugLog.Visibility = Show(_tools.ShowDebugLog);
        btnFrameLog.Visibility = Show(_tools.ShowFrameLog);
        frameTraceRow.Visibility = Show(_tools.ShowFrameTrace);
        btnOpenLogsFolder.Visibility = Show(_tools.ShowLogsFolder);

        var developer = _tools.DeveloperToolsEnabled;
        toolsHeader.Text = developer ? "DIAGNOSTIC TOOLS (DEVELOPER)" : "SUPPORT";
        toolsDevNote.Visibility = Show(developer);
        if (developer)
        {
            // Source is shown verbatim so a developer can see why the tools are enabled.
            toolsDevNoteText.Text = "Developer tools are visible because of " + _tools.Source +
                ". A customer sees only the two actions below them, Check components and Export logs for support.";
        }
    }

    private void BtnWebRtcLog_Click(object sender, RoutedEventArgs e)
        => LogWindows.WebRtcLogWindow.ShowOrActivate();

    private void BtnDebugLog_Click(object sender, RoutedEventArgs e)
        => LogWindows.DebugLogWindow.ShowOrActivate(Owner ?? this);

    private void BtnFrameLog_Click(object sender, RoutedEventArgs e)
        => LogWindows.FrameLogWindow.ShowOrActivate();

    /// <summary>Raised when the customer asks to switch a settings-only install to full control.</summary>
    public event Action? EnableFullControlRequested;

    private void BtnEnableFullControl_Click(object sender, RoutedEventArgs e)
    {
        EnableFullControlRequested?.Invoke();
        // The window closes after raising the event, through the normal Closing check, so unsaved
        // edits still prompt.
        Close();
    }

    /// <summary>Raised when a customer asks to check for missing or outdated components.</summary>
    public event Action? CheckComponentsRequested;

    private void BtnCheckComponents_Click(object sender, RoutedEventArgs e)
    {
        CheckComponentsRequested?.Invoke();
    }

    private void BtnOpenBoard_Click(object sender, RoutedEventArgs e)
    {
        SessionFeedbackWindow.OpenBoard(Composition.ClientServices.Current?.CreateLogger<SettingsWindow>());
    }

    private void BtnOpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldeVia", "logs");
        // CreateDirectory makes sure Explorer opens an existing folder even before any log was
        // written.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = folder, UseShellExecute = true });
    }

    /// <summary>
    /// Saves the logs into one zip, so a customer can attach a single file for a support person.
    /// </summary>
    private async void BtnExportLogs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export VeldeVia logs",
            Filter = "Zip archive (*.zip)|*.zip",
            FileName = LogBundleExporter.SuggestedFileName(DateTime.Now),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        // A cancelled or closed dialog returns false or null; both end the export without touching
        // the button.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        btnExportLogs.IsEnabled = false;
        var logger = Composition.ClientServices.Current?.LoggerFactory.CreateLogger<SettingsWindow>();
        try
        {
            // Zip creation reads every log file; off the UI thread keeps the window responsive.
            var destination = dlg.FileName;
            var result = await Task.Run(() => LogBundleExporter.Create(destination));
            logger?.LogInformation(
                "Logs exported: {Files} file(s) to {Path} ({Warnings} warning(s), {Skipped} skipped)",
                result.FilesAdded, result.ZipPath, result.Warnings.Count, result.Skipped.Count);
            var message = $"Exported {result.FilesAdded} file(s) to:\n{result.ZipPath}";
            if (result.Warnings.Count > 0)
            {
                message += $"\n\n{result.Warnings.Count} item(s) could not be included — see bundle-info.txt inside the zip.";
            }
            if (result.Skipped.Count > 0)
            {
                // Not an error: not every log file belongs to this account. Worth saying because a
                // missing file otherwise reads as one that never existed.
                message += $"\n\n{result.Skipped.Count} protected file(s) were skipped because this account " +
                    "may not read them (listed in bundle-info.txt).";
            }
            MessageBox.Show(this, message, "Logs exported", MessageBoxButton.OK, MessageBoxImage.Information);
            // Explorer opens with the zip selected. The path is quoted for spaces.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{result.ZipPath}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // The button is re-enabled in finally whatever the outcome, including a failure raised
            // by MessageBox or Explorer.
            logger?.LogWarning(ex, "Could not write the log bundle to {Path}", dlg.FileName);
            MessageBox.Show(this, "Could not write the log bundle.\n\n" + ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnExportLogs.IsEnabled = true;
        }
    }

    private void BtnBrowseRecordingPath_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Choose where session recordings are saved",
            UseDescriptionForTitle = true,
        };
        // An empty box falls back to the Videos folder. Either way, the dialog is seeded only when
        // the folder exists.
        var current = recordingPathBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(current))
        {
            current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "VeldeVia");
        }
        if (Directory.Exists(current))
        {
            dialog.SelectedPath = current;
        }
        // The folder dialog is parented to this window so it opens over it.
        var owner = new WindowInteropHelperWrapper(this);
        if (dialog.ShowDialog(owner) == WinForms.DialogResult.OK)
        {
            recordingPathBox.Text = dialog.SelectedPath;
        }
    }

    private void ChkShowCurrent_Changed(object sender, RoutedEventArgs e)
    {
        UpdateCurrentPasswordDisplay();
    }

    /// <summary>
    /// Reads the computer-wide values from the service and explains when they do not match this
    /// account's page, which matters most while nobody is signed in.
    /// </summary>
    private void LoadMachineSettings()
    {
        var defaults = new VeldeViaSettings();
        // Set where the condition is actually reached; a rebuild must not leave it visible.
        btnApplyUnattendedToMachine.Visibility = Visibility.Collapsed;

        // Without an installed service the machine-wide checkboxes are forced off and disabled,
        // because there is no recorded value to show.
        if (_machineSettings is not { IsServiceInstalled: true })
        {
            // There is no reference value to compare against; never display the defaults as if they
            // were the recorded machine configuration.
            allowUnattendedAccessCheck.IsChecked = false;
            allowInputWhenSignedOutCheck.IsChecked = false;
            allowUnattendedAccessCheck.IsEnabled = false;
            allowInputWhenSignedOutCheck.IsEnabled = false;
            txtMachineSettingsNote.Text =
                "The VeldeVia Windows service is not installed on this computer, so it cannot be reached " +
                "while nobody is signed in.";
            txtMachineSettingsNote.Visibility = Visibility.Visible;
            // Without the service a viewer cannot reach the computer while nobody is signed in.
            if (InstallLayout.IsPerUser)
            {
                txtMachineSettingsNote.Text +=
                    " Enable full control to add it - this installs VeldeVia for all users with its service, " +
                    "and asks for administrator approval once.";
                btnEnableFullControl.Visibility = Visibility.Visible;
            }
            return;
        }

        allowUnattendedAccessCheck.IsChecked = _machineSettings.Read(nameof(VeldeViaSettings.AllowUnattendedAccess), defaults.AllowUnattendedAccess);
        allowInputWhenSignedOutCheck.IsChecked = _machineSettings.Read(nameof(VeldeViaSettings.AllowInputWhenSignedOut), defaults.AllowInputWhenSignedOut);

        // The password is machine-wide, so a password the service already holds must never be invisible.
        // Saying nothing here while the control below is empty is indistinguishable from "no password
        // exists", and then one user's password silently becomes every user's.
        if (_machineSettings.IsUnattendedPasswordSet && string.IsNullOrEmpty(_settingsService.Current.UnattendedPassword))
        {
            txtMachineSettingsNote.Text =
                "This computer already has an unattended password, set by another user. Entering one below replaces it for the whole computer.";
            txtMachineSettingsNote.Visibility = Visibility.Visible;
        }
        else if (!_machineSettings.IsUnattendedPasswordSet && !string.IsNullOrEmpty(_settingsService.Current.UnattendedPassword))
        {
            // Otherwise saying nothing here reads as the password being applied, which is what the
            // top of this page asserts: "viewers can connect any time using it". They cannot, until
            // the machine's copy is set.
            txtMachineSettingsNote.Text =
                "Your unattended password has not been applied to this computer yet, so it cannot be " +
                "reached while nobody is signed in. Click \"Apply to this computer\" to apply it — this needs administrator approval.";
            txtMachineSettingsNote.Visibility = Visibility.Visible;
            btnApplyUnattendedToMachine.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Updates are applied by the service, which runs before anyone signs in, so this can only live
    /// in the computer's settings - switching it here would change nothing the running copies use.
    /// </summary>
    private void LoadAutoInstallUpdates()
    {
        // With no service the checkbox is shown off and disabled, because this copy never installs
        // updates by itself.
        if (_machineSettings is not { IsServiceInstalled: true })
        {
            autoInstallUpdatesCheck.IsChecked = false;
            autoInstallUpdatesCheck.IsEnabled = false;
            txtAutoInstallUpdatesNote.Text =
                "This copy of VeldeVia has no background service, so it never installs updates by itself: " +
                "you are told when one is ready and choose when to install it.";
            txtAutoInstallUpdatesNote.Visibility = Visibility.Visible;
            return;
        }

        autoInstallUpdatesCheck.IsChecked = _machineSettings.Read(
            nameof(VeldeViaSettings.AutoInstallUpdates), new VeldeViaSettings().AutoInstallUpdates);
    }

    /// <summary>
    /// Applies the password already saved in the settings to this computer, without changing either
    /// of the machine policies: the button must not move them.
    /// </summary>
    private async void BtnApplyUnattendedToMachine_Click(object sender, RoutedEventArgs e)
    {
        if (_machineSettings is not { IsServiceInstalled: true })
        {
            return;
        }
        var password = _settingsService.Current.UnattendedPassword;
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        btnApplyUnattendedToMachine.IsEnabled = false;
        try
        {
            // Both policy change flags are false and no settings file is passed, so only the
            // password reaches the service. The policy values are still required arguments, so the
            // current baselines are passed.
            var result = await _machineSettings.TryApplyAsync(
                unattended: _initialAllowUnattended,
                inputWhenSignedOut: _initialAllowInputSignedOut,
                changeUnattended: false,
                changeInput: false,
                changePassword: true, password: password,
                allowWakeOnLan: false, settingsFile: null);
            if (result.Ok)
            {
                // The button is hidden only on success. On failure it is re-enabled in finally so
                // the user can retry.
                btnApplyUnattendedToMachine.Visibility = Visibility.Collapsed;
                txtMachineSettingsNote.Text = "Your unattended password now applies to this computer.";
                return;
            }

            MessageBox.Show(this, MachineSettingsService.DescribeFailure(result, passwordInvolved: true),
                "Not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnApplyUnattendedToMachine.IsEnabled = true;
        }
    }

    /// <summary>
    /// Writes every setting that has a machine-wide copy, and only those that changed: a value the
    /// user never touched must keep following the service's default, not be pinned forever.
    ///
    /// Every one of these is a setting a live session reads from the current user's file - if it
    /// were the only copy, a live session would take the new value and the computer while the user
    /// is away would keep the old one.
    /// </summary>
    private async Task SaveMachineSettingsAsync()
    {
        if (_machineSettings is not { IsServiceInstalled: true })
        {
            return;
        }

        // The host settings the service keeps its own copy of, as just saved for this account.
        var current = _settingsService.Current;
        var hostValues = new Dictionary<string, bool>
        {
            [nameof(VeldeViaSettings.ShowSharedPointers)] = current.ShowSharedPointers,
            [nameof(VeldeViaSettings.AllowViewerRecording)] = current.AllowViewerRecording,
            [nameof(VeldeViaSettings.AllowRemoteKeyboardInput)] = current.AllowRemoteKeyboardInput,
            [nameof(VeldeViaSettings.AllowRemoteMouseInput)] = current.AllowRemoteMouseInput,
            [nameof(VeldeViaSettings.AllowRemoteAppControl)] = current.AllowRemoteAppControl,
            [nameof(VeldeViaSettings.AllowRemoteViewerPanelControl)] = current.AllowRemoteViewerPanelControl,
            [nameof(VeldeViaSettings.AllowViewerMonitorSwitch)] = current.AllowViewerMonitorSwitch,
        };
        // Only host settings whose new value differs from what the service reads back are sent, so
        // an untouched value keeps following the service default. The dictionary lookup throws if
        // MachineSettingsService.HostSettings names a setting that is missing from hostValues
        // above, so the two lists must be kept in step.
        var changedHostValues = MachineSettingsService.HostSettings
            .Where(s => hostValues[s.Item1] != _machineSettings.Read(s.Item1, s.Item3))
            .Select(s => (s.Item1, hostValues[s.Item1]))
            .ToList();

        if (changedHostValues.Count > 0)
        {
            if (!await _machineSettings.TryApplyHostSettingsAsync(changedHostValues))
            {
                MessageBox.Show(this,
                    "The permissions you changed also apply to the whole computer and need administrator approval, " +
                    "so the service still uses the previous values. They were saved for this account only.",
                    "Not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Written separately, and only when changed: a value the user never touched must keep
        // following the service's default rather than be pinned forever.
        var autoInstall = autoInstallUpdatesCheck.IsChecked ?? false;
        if (autoInstall != _initialAutoInstallUpdates)
        {
            // The update setting is sent on its own, after the host settings. A refused elevation
            // here then leaves the host settings already written.
            var stored = await _machineSettings.TryApplyHostSettingsAsync(new[]
            {
                (nameof(VeldeViaSettings.AutoInstallUpdates), autoInstall),
            });
            if (stored)
            {
                _initialAutoInstallUpdates = autoInstall;
            }
            else
            {
                // The page is still open, so this choice would otherwise appear to have been saved
                // while the service kept its update behaviour. Put the control back first: the next
                // Save attempt then considers it changed again, which is the retry the user expects.
                LoadAutoInstallUpdates();
                MessageBox.Show(this,
                    "\"Install updates automatically\" applies to the whole computer and needs administrator approval, so it was not changed.",
                    "Not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        var unattended = allowUnattendedAccessCheck.IsChecked ?? false;
        var inputSignedOut = allowInputWhenSignedOutCheck.IsChecked ?? false;
        var allowWol = allowWakeOnLanCheck.IsChecked ?? false;

        // The password is machine-wide in the same way: an account can only reach a computer's
        // protected copy by elevating, so this is where it becomes effective while nobody is signed in.
        var plan = MachineSettingsSavePlan.Compute(
            new MachineSettingsSnapshot(_initialAllowUnattended, _initialAllowInputSignedOut, _initialAllowWakeOnLan, _initialWakeAllowList),
            new MachineSettingsSnapshot(unattended, inputSignedOut, allowWol, wakeAllowListBox.Text ?? string.Empty),
            _unattendedPasswordChanged);
        if (!plan.Any)
        {
            return;
        }

        // The settings file is only handed to the service when the Wake-on-LAN settings changed.
        var result = await _machineSettings.TryApplyAsync(unattended, inputSignedOut,
            plan.UnattendedChanged, plan.InputChanged,
            plan.PasswordChanged, _settingsService.Current.UnattendedPassword, allowWol,
            plan.WakeOnLanChanged ? _settingsService.SettingsPath : null);
        // On success the baseline moves to the written values. A later Save in the same window
        // then treats them as unchanged and does not ask for elevation again.
        if (result.Ok)
        {
            _initialAllowUnattended = unattended;
            _initialAllowInputSignedOut = inputSignedOut;
            _initialAllowWakeOnLan = allowWol;
            _initialWakeAllowList = wakeAllowListBox.Text ?? string.Empty;
            _unattendedPasswordChanged = false;

            // This checks the service's view of the password, not this account's. A password saved
            // here but never applied still leaves unattended connections refused.
            if (unattended && !_machineSettings.IsUnattendedPasswordSet)
            {
                // Unattended connections are refused without a password, so say so rather than
                // appear to have enabled them.
                MessageBox.Show(this,
                    "This computer will not accept unattended connections until an unattended password is set — " +
                    "viewers have no other way to authenticate when nobody is signed in.\n\n" +
                    "Set one under Settings → Unattended Access.",
                    "Unattended password required", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        else
        {
            // On failure the machine controls are reloaded from the service, so the page shows
            // what is actually in effect rather than the refused choice. The account-level
            // settings were already saved before this method ran.
            LoadMachineSettings();
            MessageBox.Show(this,
                MachineSettingsService.DescribeFailure(result, plan.PasswordChanged) +
                "Everything else you changed has been saved.",
                "Not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateCurrentPasswordDisplay()
    {
        var current = _settingsService.Current.UnattendedPassword;
        if (string.IsNullOrEmpty(current))
        {
            return;
        }

        // The masked form shows one dot per character, for example "abc12" becomes five dots. With
        // no password set, the text is left as it was.
        txtCurrentUnattended.Text = chkShowCurrent.IsChecked == true ? current : new string('●', current.Length);
    }

    private void LoadViewerBorder(VeldeViaSettings settings)
    {
        // Parsing then re-formatting gives the stored colour a single hex form, so the
        // case-insensitive comparisons with presets and with the baseline match.
        _viewerBorderColor = ViewerBorderStyle.ToHex(ViewerBorderStyle.ParseColor(settings.ViewerBorderColor));
        var thickness = ViewerBorderStyle.ClampThickness(settings.ViewerBorderThickness);
        // Thickness is clamped first, so index = thickness - 1 fits the four items, from 1 px at
        // index 0 to 4 px at index 3.
        viewerBorderThicknessCombo.SelectedIndex = thickness - 1;
        BuildBorderSwatches();
        // Setting the check after the swatches exist means its Checked handler finds them when it
        // refreshes.
        viewerBorderCheck.IsChecked = settings.ViewerBorderEnabled;
        ApplyViewerBorderOptions();
    }

    /// <summary>
    /// The chosen border thickness in screen pixels, available regardless of whether the border option
    /// is switched on so the saved value can be read even while the option is hidden.
    /// </summary>
    private int SelectedBorderThickness()
    {
        // The pixel value comes from the item's Tag string. An unselected or unparsable item reads
        // as 1 px.
        if (viewerBorderThicknessCombo.SelectedItem is ComboBoxItem item
            && item.Tag is string tag && int.TryParse(tag, out var parsed))
        {
            return ViewerBorderStyle.ClampThickness(parsed);
        }
        return 1;
    }

    /// <summary>
    /// Builds the row of preset colour swatches from <see cref="ViewerBorderStyle.Presets"/>, then a
    /// trailing button that opens the full colour picker for anything not in the list.
    /// </summary>
    private void BuildBorderSwatches()
    {
        viewerBorderSwatches.Children.Clear();
        foreach (var (name, hex) in ViewerBorderStyle.Presets)
        {
            var swatch = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 2, 6, 2),
                BorderThickness = new Thickness(2),
                Background = Frozen(ViewerBorderStyle.ParseColor(hex)),
                Cursor = Cursors.Hand,
                ToolTip = name,
                Tag = hex,
            };
            swatch.MouseLeftButtonUp += (_, _) => SetViewerBorderColor(hex);
            viewerBorderSwatches.Children.Add(swatch);
        }

        var custom = new Button
        {
            Content = "Custom…",
            Height = 24,
            FontSize = 11,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 2, 0, 2),
            Cursor = Cursors.Hand,
            ToolTip = "Choose any colour",
        };
        custom.Click += CustomBorderColor_Click;
        viewerBorderSwatches.Children.Add(custom);
    }

    private void SetViewerBorderColor(string hex)
    {
        _viewerBorderColor = ViewerBorderStyle.ToHex(ViewerBorderStyle.ParseColor(hex));
        ApplyViewerBorderOptions();
    }

    /// <summary>
    /// Refreshes every border widget from the current colour and thickness: which preset is selected,
    /// and the preview at the right thickness and colour.
    /// </summary>
    private void ApplyViewerBorderOptions()
    {
        viewerBorderOptions.Visibility = viewerBorderCheck.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Select the preset swatch matching the current colour; if it matches none, the trailing
        // "Custom…" button names the colour instead so the control always shows which colour is live.
        var matchedPreset = false;
        // A swatch is recognised by its hex Tag; the Custom button has no Tag and is skipped here.
        foreach (var child in viewerBorderSwatches.Children)
        {
            if (child is Border swatch && swatch.Tag is string hex)
            {
                var selected = string.Equals(hex, _viewerBorderColor, StringComparison.OrdinalIgnoreCase);
                matchedPreset |= selected;
                swatch.BorderBrush = Frozen(selected ? Color.FromRgb(0x11, 0x18, 0x27) : Color.FromRgb(0xE5, 0xE7, 0xEB));
            }
        }
        foreach (var child in viewerBorderSwatches.Children)
        {
            if (child is Button custom)
            {
                custom.ToolTip = matchedPreset ? "Choose any colour" : "Choose any colour (now " + _viewerBorderColor + ")";
            }
        }

        // The preview is scaled to this window's DPI, so a thickness in pixels looks the same here
        // as in a session.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        viewerBorderPreview.BorderBrush = Frozen(ViewerBorderStyle.ParseColor(_viewerBorderColor));
        viewerBorderPreview.BorderThickness = new Thickness(
            ViewerBorderStyle.ToDips(SelectedBorderThickness(), scale));
    }

    private void ViewerBorderCheck_Changed(object sender, RoutedEventArgs e) => ApplyViewerBorderOptions();

    private void ViewerBorderThickness_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored before Loaded, because setting the index in LoadViewerBorder fires this before
        // the swatches are built.
        if (IsLoaded)
        {
            ApplyViewerBorderOptions();
        }
    }

    /// <summary>Opens the standard Windows colour picker, seeded with the current border colour.</summary>
    private void CustomBorderColor_Click(object sender, RoutedEventArgs e)
    {
        var current = ViewerBorderStyle.ParseColor(_viewerBorderColor);
        // WinForms' ColorDialog is used because WPF has none; it parents to this window through the
        // native handle so it opens over the settings rather than behind.
        using var dialog = new WinForms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = DrawingColor.FromArgb(current.R, current.G, current.B),
        };
        // The native wrapper only borrows this window's handle. ReleaseHandle in finally detaches
        // it without destroying the WPF window.
        var owner = new WinForms.NativeWindow();
        owner.AssignHandle(new WindowInteropHelper(this).Handle);
        try
        {
            if (dialog.ShowDialog(owner) == WinForms.DialogResult.OK)
            {
                // Only RGB is taken; alpha from the dialog is dropped.
                SetViewerBorderColor(ViewerBorderStyle.ToHex(Color.FromRgb(
                    dialog.Color.R, dialog.Color.G, dialog.Color.B)));
            }
        }
        finally
        {
            owner.ReleaseHandle();
        }
    }

    private static System.Windows.Media.SolidColorBrush Frozen(Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the brush read-only, so WPF need not track changes to it.
        brush.Freeze();
        return brush;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Validation runs before any field is copied into Current. A rejected password therefore
        // leaves the settings object untouched, and the window stays open.
        if (!TryApplyUnattendedPassword())
        {
            // Shows the Unattended Access page, where the field-level error is displayed.
            navList.SelectedIndex = 3;
            return;
        }

        _settingsService.Current.Mode = modeListBox.SelectedIndex == 1 ? ShareMode.AutonomousRemote : ShareMode.SupportAssist;
        _settingsService.Current.LaunchOnStartup = launchOnStartupCheck.IsChecked ?? false;
        _settingsService.Current.ShowTrayNotification = showTrayNotificationCheck.IsChecked ?? false;
        // Saving from this window counts as having answered the tray prompt, whether or not the
        // box was changed.
        _settingsService.Current.TrayNotificationPrompted = true;
        _settingsService.Current.AskForSessionFeedback = askForFeedbackCheck.IsChecked ?? false;
        _settingsService.Current.ClipboardSyncEnabled = clipboardSyncCheck.IsChecked ?? false;
        _settingsService.Current.ClipboardCrossHostEnabled = clipboardCrossHostCheck.IsChecked ?? false;
                _settingsService.Current.ClipboardHistoryEnabled = clipboardHistoryCheck.IsChecked ?? false;
                _settingsService.Current.QuickPasteMenuEnabled = quickPasteMenuCheck.IsChecked ?? false;
        _settingsService.Current.ForwardSystemKeysToHost = forwardSystemKeysCheck.IsChecked ?? false;
        // Saving also marks the system-keys prompt as answered.
        _settingsService.Current.ForwardSystemKeysPrompted = true;
        _settingsService.Current.AllowRemoteKeyboardInput = allowRemoteKeyboardCheck.IsChecked ?? false;
        _settingsService.Current.AllowRemoteMouseInput = allowRemoteMouseCheck.IsChecked ?? false;
        _settingsService.Current.ShowSharedPointers = sharedPointersCheck.IsChecked ?? false;
        _settingsService.Current.ShowSharingStartedBanner = sharingStartedBannerCheck.IsChecked ?? false;
        _settingsService.Current.AllowRemoteAppControl = allowRemoteAppControlCheck.IsChecked ?? false;
        _settingsService.Current.AllowRemoteViewerPanelControl = allowRemotePanelControlCheck.IsChecked ?? false;
        _settingsService.Current.AllowViewerMonitorSwitch = allowMonitorSwitchCheck.IsChecked ?? false;
        _settingsService.Current.ShareOnlineStatus = shareOnlineStatusCheck.IsChecked ?? false;
        _settingsService.Current.RequireConnectionApproval = requireApprovalCheck.IsChecked ?? false;
        _settingsService.Current.PreferredCaptureMonitor =
            (captureMonitorCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        _settingsService.Current.PreferredNetworkAdapter =
            (networkAdapterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        // The allow-list is parsed from free text typed in the box. The baseline compares the raw
        // text, so reformatting alone counts as a change.
        _settingsService.Current.WakeOnLanAllowedViewerIds =
            WakeOnLanPolicy.ParseList(wakeAllowListBox.Text);
        _settingsService.Current.FrameTraceEnabled = frameTraceCheck.IsChecked ?? false;
        _settingsService.Current.ViewerDisplayName = viewerDisplayNameBox.Text?.Trim() ?? string.Empty;
        _settingsService.Current.ViewerBorderEnabled = viewerBorderCheck.IsChecked ?? false;
        _settingsService.Current.ViewerBorderColor = _viewerBorderColor;
        _settingsService.Current.ViewerBorderThickness = SelectedBorderThickness();
        _settingsService.Current.AllowWakeOnLan = allowWakeOnLanCheck.IsChecked ?? false;
        _settingsService.Current.AutoRecordEnabled = autoRecordCheck.IsChecked ?? false;
        _settingsService.Current.AllowViewerRecording = allowViewerRecordingCheck.IsChecked ?? false;
        _settingsService.Current.RecordingPath = recordingPathBox.Text?.Trim() ?? string.Empty;
        // The account file is written first, so the service can be handed its path for the
        // Wake-on-LAN copy. SaveMachineSettingsAsync also reads the values just stored in Current.
        _settingsService.Save();
        await SaveMachineSettingsAsync();
        // _saved is set before Close so the Closing handler does not ask about unsaved changes.
        // The controls still differ from the baselines at this point.
        _saved = true;
        SettingsSaved?.Invoke();
        Close();
    }

    /// <summary>
    /// Applies the unattended-access password fields to the settings object. Returns false (and
    /// surfaces an error) when validation fails.
    ///
    /// The rules live in <see cref="UnattendedPasswordEdit.Evaluate"/>; this method only reads
    /// the controls and shows the result.
    /// </summary>
    private bool TryApplyUnattendedPassword()
    {
        txtUnattendedError.Visibility = Visibility.Collapsed;

        // The rules and error messages come from UnattendedPasswordEdit. This method passes the
        // state of the controls and of the machine copy.
        var edit = UnattendedPasswordEdit.Evaluate(
            removeRequested: chkRemoveUnattended.IsChecked == true,
            enteredPassword: pwdUnattended.Password,
            confirmation: pwdUnattendedConfirm.Password,
            hasExistingPassword: _settingsService.Current.UnattendedPassword is not null,
            machinePasswordIsSet: _machineSettings?.IsUnattendedPasswordSet ?? false);
        if (!edit.Valid)
        {
            return ShowUnattendedError(edit.Error ?? string.Empty);
        }
        if (!edit.Changed)
        {
            // Nothing was entered and nothing asked to be removed: the saved value stands as is.
            if (chkRemoveUnattended.IsChecked != true)
            {
                return true;
            }
        }

        // NewValue may be null when removal was requested. The flag accumulates, so a password
        // change survives a failed machine write until one succeeds.
        _settingsService.Current.UnattendedPassword = edit.NewValue;
        _unattendedPasswordChanged |= edit.Changed;
        return true;
    }

    private bool ShowUnattendedError(string message)
    {
        txtUnattendedError.Text = message;
        txtUnattendedError.Visibility = Visibility.Visible;
        return false;
    }

    private bool HasUnsavedChanges()
    {
        if (modeListBox.SelectedIndex != _initialModeIndex) return true;
        if ((launchOnStartupCheck.IsChecked ?? false) != _initialLaunch) return true;
        if ((showTrayNotificationCheck.IsChecked ?? false) != _initialTray) return true;
        if ((askForFeedbackCheck.IsChecked ?? false) != _initialAskFeedback) return true;
        if ((clipboardSyncCheck.IsChecked ?? false) != _initialClipboard) return true;
        if ((clipboardCrossHostCheck.IsChecked ?? false) != _initialClipboardCrossHost) return true;
        if ((clipboardHistoryCheck.IsChecked ?? false) != _initialClipboardHistory) return true;
        if ((quickPasteMenuCheck.IsChecked ?? false) != _initialQuickPasteMenu) return true;
        if ((forwardSystemKeysCheck.IsChecked ?? false) != _initialForwardKeys) return true;
        if ((allowRemoteKeyboardCheck.IsChecked ?? false) != _initialAllowKeyboard) return true;
        if ((allowRemoteMouseCheck.IsChecked ?? false) != _initialAllowMouse) return true;
        if ((sharedPointersCheck.IsChecked ?? false) != _initialSharedPointers) return true;
        if ((sharingStartedBannerCheck.IsChecked ?? false) != _initialSharingBanner) return true;
        if ((allowRemoteAppControlCheck.IsChecked ?? false) != _initialAllowAppControl) return true;
        if ((allowRemotePanelControlCheck.IsChecked ?? false) != _initialAllowPanelControl) return true;
        if ((allowMonitorSwitchCheck.IsChecked ?? false) != _initialAllowMonitorSwitch) return true;
        if ((shareOnlineStatusCheck.IsChecked ?? false) != _initialShareStatus) return true;
        if ((requireApprovalCheck.IsChecked ?? false) != _initialRequireApproval) return true;
        if (captureMonitorCombo.SelectedIndex != _initialMonitorIndex) return true;
        if (networkAdapterCombo.SelectedIndex != _initialAdapterIndex) return true;
        if (wakeAllowListBox.Text != _initialWakeAllowList) return true;
        if ((frameTraceCheck.IsChecked ?? false) != _initialFrameTrace) return true;
        if ((allowUnattendedAccessCheck.IsChecked ?? false) != _initialAllowUnattended) return true;
        if ((allowInputWhenSignedOutCheck.IsChecked ?? false) != _initialAllowInputSignedOut) return true;
        if ((autoInstallUpdatesCheck.IsChecked ?? false) != _initialAutoInstallUpdates) return true;
        if (viewerDisplayNameBox.Text != _initialViewerName) return true;
        if ((viewerBorderCheck.IsChecked ?? false) != _initialViewerBorder) return true;
        if (!string.Equals(_viewerBorderColor, _initialViewerBorderColor, StringComparison.OrdinalIgnoreCase)) return true;
        if (SelectedBorderThickness() != _initialViewerBorderThickness) return true;
        if ((allowWakeOnLanCheck.IsChecked ?? false) != _initialAllowWakeOnLan) return true;
        if ((autoRecordCheck.IsChecked ?? false) != _initialAutoRecord) return true;
        if ((allowViewerRecordingCheck.IsChecked ?? false) != _initialAllowViewerRecording) return true;
        if (recordingPathBox.Text != _initialRecordingPath) return true;
        // Any typed password or a ticked removal counts as a change, because there is no baseline
        // to compare a secret against.
        if (pwdUnattended.Password.Length > 0 || pwdUnattendedConfirm.Password.Length > 0) return true;
        if (chkRemoveUnattended.IsChecked == true) return true;
        return false;
    }

    private void SettingsWindow_Closing(object? sender, CancelEventArgs e)
    {
        // After a successful save, or with nothing changed, the window closes without asking.
        if (_saved || !HasUnsavedChanges())
        {
            return;
        }

        if (MessageBox.Show("You have unsaved settings. Discard your changes?",
                "Unsaved Settings", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // Anything but Yes keeps the window open with the edits intact.
            e.Cancel = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
