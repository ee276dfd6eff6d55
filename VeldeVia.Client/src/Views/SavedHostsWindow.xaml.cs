using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldeVia.Client.Models;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Views;

/// <summary>
/// The Saved Hosts window (3.6.6 reintroduces it, rebuilt on this project's styling patterns). The
/// saved list lives in the Client's %LOCALAPPDATA%\VeldeVia\recent-hosts.json (3.6.6): each
/// row can be connected to, renamed, have its saved password forgotten, or be removed. Connecting
/// raises <see cref="ConnectRequested"/>; the main window prefills the ID and Password boxes and
/// connects (the password is also remembered for the next session).
/// </summary>
public partial class SavedHostsWindow : Window
{
    /// <summary>
    /// Null when no status service was passed; then LoadStatusesAsync does nothing and every dot
    /// stays grey.
    /// </summary>
    private readonly HostStatusService? _hostStatus;
    /// <summary>
    /// Last non-empty status answer, kept so a RefreshList (rename, delete, activation) repaints
    /// the dots at once instead of turning them grey until the next poll.
    /// </summary>
    private IReadOnlyDictionary<string, bool?>? _statuses;
    /// <summary>
    /// Every saved row, unfiltered; the ItemsSource holds only the rows matching the search, so
    /// counts and "no saved hosts" checks must use this list.
    /// </summary>
    private List<SavedHostRow> _allRows = new();

    public SavedHostsWindow(HostStatusService? hostStatus = null)
    {
        InitializeComponent();
        _hostStatus = hostStatus;
        RefreshList();
        // Not awaited: the window shows straight away and the dots fill in when the answer
        // arrives. LoadStatusesAsync catches its own failures.
        LoadStatusesAsync();

        // A periodic refresh while the window is open, so an online/offline dot reacts to a host
        // that came up or went down without the user closing and reopening the window (3.6.13).
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => LoadStatusesAsync();
        timer.Start();
        Closed += (_, _) => timer.Stop();

        // Re-read the saved list whenever the window is activated, so changes made elsewhere show up.
        Activated += (_, _) =>
        {
            // Don't reload while the user is renaming — that would wipe the inline edit.
            if (!Rows.Any(r => r.IsEditing))
                RefreshList();
        };
    }

    /// <summary>Raised (with the canonical ID) when the user chooses a host to connect to.</summary>
    public event Action<string>? ConnectRequested;

    /// <summary>Raised when the saved list changes (rename/forget/delete), so the main window can refresh its own combo.</summary>
    public event Action? HostsChanged;

    /// <summary>
    /// The visible (filtered) rows only, or an empty list before the first ApplySearch sets
    /// ItemsSource.
    /// </summary>
    private List<SavedHostRow> Rows => lstHosts.ItemsSource as List<SavedHostRow> ?? [];

    private void RefreshList()
    {
        // New row objects each time, so any open inline edit is dropped; callers avoid refreshing
        // while a rename is open.
        _allRows = RecentHostsStore.Load().Select(e => new SavedHostRow { Entry = e }).ToList();
        // Runs before ApplySearch so filtered-out rows also carry their status when the search is
        // cleared.
        ApplyStatuses(_allRows);
        ApplySearch();
    }

    /// <summary>
    /// Filters the list to rows matching the search box (3.6.5), and shows a "no match" note when a
    /// non-empty search matches nothing.
    /// </summary>
    private void ApplySearch()
    {
        // searchBox can still be null while InitializeComponent is building the window.
        var query = searchBox?.Text.Trim() ?? string.Empty;
        var visible = _allRows.Where(r => r.Matches(query)).ToList();
        lstHosts.ItemsSource = visible;

        // The empty-list note runs first, so "no match" only appears when there are saved hosts
        // the search excluded.
        txtEmpty.Text = _allRows.Count == 0
            ? "No saved hosts yet. Hosts you connect to appear here."
            : $"No saved host matches \"{query}\".";
        txtEmpty.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 3.6.5 — the search box's clear (✕) button and the "Search saved hosts" hint, in sync
        // with the text (the box's template is shared with name fields, so these live here).
        if (btnClearSearch != null)
            btnClearSearch.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The hint follows the raw text, so a search of only spaces hides the hint but keeps the
        // clear button hidden too.
        if (searchWatermark != null)
            searchWatermark.Visibility = searchBox?.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (lstHosts == null)
            return; // TextChanged can fire while the window is still building
        // An inline rename is resolved by clicking into the search box, which filters the list
        // mid-edit. Commit whatever was renamed first — otherwise the row leaves the Saved Hosts tab
        // and its rename box moves to the combo-box template, and the new name the user typed is
        // never applied (3.9.4).
        foreach (var row in Rows.Where(r => r.IsEditing).ToList())
            CommitRename(row);

        ApplySearch();

        // Built lazily on the first keystroke; the close handler is attached only then, so a
        // window never searched logs nothing.
        if (_searchLogTimer is null)
        {
            _searchLogTimer = new System.Windows.Threading.DispatcherTimer { Interval = SettingsWindow.SearchLogPause };
            _searchLogTimer.Tick += (_, _) =>
            {
                _searchLogTimer.Stop();
                LogSearch();
            };
            Closed += (_, _) =>
            {
                _searchLogTimer?.Stop();
                LogSearch();
            };
        }
        // Stop then Start restarts the pause, so the search is logged once the user has stopped
        // typing for SearchLogPause.
        _searchLogTimer.Stop();
        _searchLogTimer.Start();
    }

    // 3.6.14 — long-lived diagnostic for the field "the Saved Hosts search bar stops accepting
    // input". Search keystrokes never reach the log otherwise, so a freeze mid-session is hard to
    // correlate with the search box. Deliberately logs a SUMMARY, never the full string: what the
    // user types in this box can be a person's name or similar, and the log is uploaded on crash
    // and by "Report a bug" — logging raw keystrokes would push personal data into the log-analysis
    // tool. A timer, restarted on each keystroke, logs the search once the user pauses or closes
    // the window.
    private string _loggedSearch = string.Empty;

    // The timer that logs a search once typing pauses: the first keystroke in this window builds it,
    // together with a close handler that flushes a still-pending search — retyping just the last
    // character of a long search could otherwise re-trigger the timer forever and lose it.
    private System.Windows.Threading.DispatcherTimer? _searchLogTimer;

    private void LogSearch()
    {
        var query = searchBox.Text.Trim();
        // Skips an empty query and a repeat of the last logged query, so the pause timer and the
        // close handler never log the same search twice.
        if (query.Length == 0 || query == _loggedSearch)
            return;
        _loggedSearch = query;
        // Only the query's length goes to the log; Found is the visible row count at the moment of
        // logging.
        CrashLog.LogInformation(
            "Saved Hosts search of {Length} character(s) found {Found} of {Total} host(s) (3.6.6)",
            query.Length, Rows.Count, _allRows.Count);
    }

    /// <summary>Escape clears the search box and keeps focus there (3.6.5) — ready for the next query.</summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With an empty box Escape is left unhandled, so it reaches IsCancel on Close and shuts
        // the window.
        if (e.Key != Key.Escape || searchBox.Text.Length == 0)
            return;
        ClearSearch();
        e.Handled = true;
    }

    /// <summary>The (✕) button inside the search box clears it (3.6.5), keeping focus there.</summary>
    private void BtnClearSearch_Click(object sender, RoutedEventArgs e) => ClearSearch();

    private void ClearSearch()
    {
        // Setting the text raises TextChanged, which commits any open rename and re-filters the
        // list.
        searchBox.Text = string.Empty; // TextChanged re-applies the (now unfiltered) list
        searchBox.Focus();
    }

    /// <summary>Rebuild the list and tell the main window its Home combo may be stale.</summary>
    private void Changed()
    {
        RefreshList();
        HostsChanged?.Invoke();
    }

    /// <summary>
    /// Looks up which saved hosts are online (owner's ID-only presence, 3.6.12) and repaints each
    /// row's dot: green online, red offline, grey unknown (hosts saved before presence existed).
    /// Best-effort — if the server is out of reach the dots simply stay as they are.
    /// </summary>
    private async Task LoadStatusesAsync()
    {
        if (_hostStatus is null)
            return;
        // Captures the list being asked about; a RefreshList during the await replaces _allRows,
        // so results are applied to the current rows instead.
        var rows = _allRows;
        if (rows.Count == 0)
            return;

        try
        {
            var statuses = await _hostStatus.GetStatusesAsync(rows.Select(r => r.Entry.Id).ToList());
            // An empty answer (e.g. the server had nothing) keeps the previous dots rather than
            // clearing them to grey.
            if (statuses.Count == 0)
                return;

            _statuses = statuses;
            ApplyStatuses(_allRows);
        }
        catch
        {
            // Status is cosmetic — never let it disturb the list.
        }
    }

    private void ApplyStatuses(List<SavedHostRow> rows)
    {
        if (_statuses is null)
            return;
        foreach (var row in rows)
            row.Entry.OnlineStatus = _statuses.TryGetValue(row.Entry.Id, out var online) ? online : null;
    }

    private static SavedHostRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as SavedHostRow;

    private void BtnRename_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        // Only one row is edited at a time — committing any other open rename makes the intent
        // explicit instead of relying on LostKeyboardFocus firing at exactly the right moment.
        foreach (var other in Rows.Where(r => r.IsEditing && r != row))
            CommitRename(other);

        // The box starts from the friendly name, never from the display text, so an unnamed host
        // opens an empty box.
        row.EditText = row.Entry.FriendlyName ?? string.Empty;
        row.IsEditing = true;
    }

    private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus the box the moment it appears.
        if (sender is TextBox box && box.IsVisible)
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.SelectAll();
            });
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        if (e.Key == Key.Enter)
        {
            CommitRename(row);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Cancel leaves EditText dirty but unused; the next Rename resets it from the entry.
            row.IsEditing = false;
            e.Handled = true;
        }
    }

    private void RenameBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Clicking away commits the rename (only while it's still being edited — Enter/Escape
        // have already moved focus out and closed it).
        if (RowOf(sender) is { IsEditing: true } row)
            CommitRename(row);
    }

    private void CommitRename(SavedHostRow row)
    {
        if (!row.IsEditing)
            return;
        // Cleared first so the LostKeyboardFocus raised as the box collapses finds IsEditing false
        // and does not commit a second time.
        row.IsEditing = false;
        var name = row.EditText.Trim();
        // Ordinal comparison: a change of letter case alone still counts as a rename. An unchanged
        // name writes nothing.
        if (string.Equals(name, row.Entry.FriendlyName ?? string.Empty, StringComparison.Ordinal))
            return;

        RecentHostsStore.SetFriendlyName(row.Entry.Id, name);
        // Deferred because RefreshList replaces the rows whose box is still raising focus and key
        // events.
        Dispatcher.BeginInvoke(new Action(Changed));
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        LogConnect(row, "its Connect button");
        ConnectRequested?.Invoke(row.Entry.Id);
    }

    /// <summary>
    /// Connecting to a saved host, in the log. A session that goes wrong must be diagnosable from
    /// the Client log without the user watching the UI (3.9.4) — whether the remembered password
    /// went along is recorded, never the password itself.
    /// </summary>
    private static void LogConnect(SavedHostRow row, string how) => CrashLog.LogInformation(
        "Saved Hosts: connecting to {HostId} from {How}, {Password} (3.6.6)",
        row.Entry.Id,
        how,
        string.IsNullOrEmpty(row.Entry.SavedPassword) ? "no saved password" : "with the saved password");

    private void Row_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Double-click connects; single clicks elsewhere do nothing (clicking a button inside the
        // row still fires that button's own handler).
        if (e.ClickCount != 2 || RowOf(sender) is not { IsEditing: false } row)
            return;
        e.Handled = true;
        LogConnect(row, "a double-click");
        ConnectRequested?.Invoke(row.Entry.Id);
    }

    private void BtnForgetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        RecentHostsStore.SetSavedPassword(row.Entry.Id, null);
        Changed();
    }

    /// <summary>
    /// Sends a Wake-on-LAN magic packet to the host's saved adapter MAC (3.6.6). This is
    /// best-effort by design: WoL gets no acknowledgement, works only on the same subnet, and
    /// needs WoL enabled in the host's BIOS/NIC. A saved entry without a MAC sends nothing.
    /// </summary>
    private void BtnWake_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        var mac = row.Entry.MacAddress;
        if (string.IsNullOrEmpty(mac))
            return;

        // Port 9 is the conventional discard port used for Wake-on-LAN packets.
        var result = WakeOnLan.Send(mac, 9);
        // Suppress this machine's own status poll on the packet's target for a while — most
        // computers shut off the NIC when they sleep, so a "offline" reply just after Wake would
        // override the dot with stale information.
        if (result.AnySent)
            WakeOnLan.NoteWakeSent(row.Entry.Id, Environment.TickCount64);
        CrashLog.LogInformation(
            "Saved Hosts: Wake-on-LAN for {HostId} to {Mac} - {Outcome} (3.6.6)",
            row.Entry.Id, mac,
            !result.AnySent ? "no network interface accepted it"
            : result.DirectedBroadcasts > 0 ? $"broadcast on {result.DirectedBroadcasts} network(s): {string.Join(", ", result.Targets)}"
            : $"general broadcast only: {string.Join(", ", result.Targets)}");

        if (!result.AnySent)
        {
            MessageBox.Show(
                this,
                "Could not send the Wake-on-LAN signal — no network interface accepted it.\n\n" +
                "Check that this computer is connected to a network.",
                "Wake-on-LAN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Directed-vs-general tells the user what actually went out: a general-only send (no NIC
        // offered a subnet broadcast) can be discarded by the router/driver in practice (3.6.6).
        var coverage = result.DirectedBroadcasts > 0
            ? $"Broadcast on {result.DirectedBroadcasts} network(s) to {mac}."
            : $"Sent to {mac}, but only as a general broadcast — no network interface offered a " +
              "subnet broadcast address, and many routers and network drivers discard those. " +
              "If nothing happens, check this computer's network connection.";

        MessageBox.Show(
            this,
            $"Wake-on-LAN signal sent to {row.Entry.DisplayText}.\n\n{coverage}\n\n" +
            "Wake-on-LAN is not acknowledged by the target, so there is no way to confirm it arrived. " +
            "It only works when this computer is on the SAME local network as the remote one (it " +
            "cannot travel over the internet), and when Wake-on-LAN is enabled in the remote " +
            "computer's BIOS/UEFI and network adapter settings. Give it a moment before connecting.\n\n" +
            $"Targets: {string.Join(", ", result.Targets)}",
            "Wake-on-LAN",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
            return;
        if (MessageBox.Show(
                this,
                $"Remove \"{row.Entry.DisplayText}\" from your saved hosts?",
                "Delete Saved Host",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Reloads from disk rather than using _allRows, so entries saved elsewhere since the last
        // refresh survive the delete.
        var hosts = RecentHostsStore.Load();
        // Removes every entry with that ID, including duplicates.
        hosts.RemoveAll(h => h.Id == row.Entry.Id);
        RecentHostsStore.SaveList(hosts);
        Changed();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
