/*
 * Shows the list of connected viewers and a queue of viewers waiting for approval, each with a
 * live countdown. One DispatcherTimer ticks every second while any request is pending. Each tick
 * lowers every row's SecondsLeft and declines a row automatically when it reaches zero. Button
 * clicks and timeouts both go through Answer, which removes the row and raises ApprovalAnswered.
 * SetViewers replaces the viewer list. Every change calls UpdateVisibility, which shows or hides
 * the sections and raises ContentChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VeldeVia.Engine.Models;

namespace VeldeVia.Client.Controls;

public partial class ConnectedViewersCard : UserControl
{
    /// <summary>
    /// A read-only display row; SetViewers builds a fresh set of these on every call rather than
    /// updating existing ones.
    /// </summary>
    public sealed class ViewerRow
    {
        public string ViewerId { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
    }

    public sealed class PendingRow : INotifyPropertyChanged
    {
        public required string RequestId { get; init; }
        public required string Who { get; init; }

        private int _secondsLeft;
        public int SecondsLeft
        {
            get => _secondsLeft;
            set
            {
                // Returning early on an equal value keeps the four change notifications below from
                // firing when nothing changed.
                if (_secondsLeft == value) return;
                _secondsLeft = value;
                PropertyChanged?.Invoke(this, new(nameof(SecondsLeft)));
                // CountdownText, ShortCountdown and ToolTip are all computed from SecondsLeft, so
                // they are announced too, or bound text would keep showing the old count.
                PropertyChanged?.Invoke(this, new(nameof(CountdownText)));
                PropertyChanged?.Invoke(this, new(nameof(ShortCountdown)));
                PropertyChanged?.Invoke(this, new(nameof(ToolTip)));
            }
        }

        /// <summary>
        /// With 5 seconds left this reads "Turned away in 5s if you do nothing."; at zero or below
        /// it switches to the fixed text.
        /// </summary>
        public string CountdownText => SecondsLeft > 0
            ? $"Turned away in {SecondsLeft}s if you do nothing."
            : "No longer waiting.";

        public string ShortCountdown => SecondsLeft > 0 ? $"{SecondsLeft}s" : "no longer waiting";

        public string ToolTip => Who + " has the password and is waiting to connect. " + CountdownText;

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly DispatcherTimer _countdown;
    private readonly ObservableCollection<PendingRow> _pending = new();
    private int _viewerCount;

    public event Action<string>? DisconnectViewerClicked;
    public event Action? DisconnectAllClicked;
    public event Action<string, bool>? ApprovalAnswered;

    public ConnectedViewersCard()
    {
        InitializeComponent();
        pendingList.ItemsSource = _pending;
        // The timer is only created here; AddApprovalRequest starts it when the first request
        // arrives.
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => Tick();
        UpdateVisibility();
    }

    /// <summary>"Wants to connect — answer within N seconds."</summary>
    public void AddApprovalRequest(string requestId, string who, int expiresInSeconds)
    {
        if (string.IsNullOrEmpty(requestId)) return;
        // A repeated request id is ignored, so one request never gets two rows or two countdowns.
        if (_pending.Any(r => r.RequestId == requestId)) return;
        // A negative expiry is clamped to 0; on the next tick that row drops to -1 and is
        // declined.
        _pending.Add(new PendingRow { RequestId = requestId, Who = who, SecondsLeft = Math.Max(0, expiresInSeconds) });
        // All rows share one timer, so a row added mid-interval gets its first decrement at the
        // next tick, which can be less than a second away.
        if (!_countdown.IsEnabled) _countdown.Start();
        UpdateVisibility();
    }

    /// <summary>The viewer gave up, or the server told us it timed out.</summary>
    public void RemoveApprovalRequest(string requestId)
    {
        var row = _pending.FirstOrDefault(r => r.RequestId == requestId);
        if (row is null) return;
        _pending.Remove(row);
        if (_pending.Count == 0) _countdown.Stop();
        UpdateVisibility();
    }

    private void Tick()
    {
        // A snapshot is iterated because Answer removes rows from _pending inside the loop, which
        // would break enumeration of the live collection.
        foreach (var row in _pending.ToList())
        {
            row.SecondsLeft--;
            // A row added with 3 seconds shows 2, then 1, then 0 on the third tick, where it is
            // declined.
            if (row.SecondsLeft <= 0) Answer(row.RequestId, accept: false);
        }
    }

    private void Answer(string requestId, bool accept)
    {
        var row = _pending.FirstOrDefault(r => r.RequestId == requestId);
        if (row is null) return;
        _pending.Remove(row);
        if (_pending.Count == 0) _countdown.Stop();
        UpdateVisibility();
        // The event fires after the row is gone and the view is updated, so handlers already see
        // the reduced PendingCount.
        ApprovalAnswered?.Invoke(requestId, accept);
    }

    private void BtnApprovalAccept_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must hold the request id as a string; any other Tag leaves the
        // click with no effect.
        if ((sender as FrameworkElement)?.Tag is string id) Answer(id, accept: true);
    }

    private void BtnApprovalDecline_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string id) Answer(id, accept: false);
    }

    public int ViewerCount => _viewerCount;
    public int PendingCount => _pending.Count;
    public bool HasRows => _viewerCount > 0 || _pending.Count > 0;

    public event Action? ContentChanged;

    private void UpdateVisibility()
    {
        pendingSection.Visibility = _pending.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        txtEmpty.Visibility = HasRows ? Visibility.Collapsed : Visibility.Visible;
        // Disconnect-all appears only from two viewers on; with one viewer, that viewer's own
        // button is enough.
        disconnectAllRow.Visibility = _viewerCount >= 2 ? Visibility.Visible : Visibility.Collapsed;
        ContentChanged?.Invoke();
    }

    public void SetViewers(IReadOnlyList<ConnectedViewerInfo> viewers)
    {
        // The count and visibility are updated before the new rows are assigned, so ContentChanged
        // handlers run while the old list is still shown.
        _viewerCount = viewers.Count;
        UpdateVisibility();

        var rows = viewers.Select((v, i) => new ViewerRow
        {
            ViewerId = v.ViewerId,
            Title = !string.IsNullOrWhiteSpace(v.DisplayName) ? v.DisplayName! : $"Viewer {i + 1}",
            Subtitle = $"Connection {Shorten(v.ViewerId)} · since {v.ConnectedAtUtc:HH:mm:ss}Z"
                       + (v.IsConnected ? "" : " · connecting…"),
        }).ToList();

        viewersList.ItemsSource = rows;
    }

    private static string Shorten(string id)
    {
        // A 12-character id becomes its first 8 characters followed by an ellipsis; ids of 8
        // characters or fewer are shown as they are.
        return id.Length > 8 ? id[..8] + "…" : id;
    }

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        // The viewer id comes from the button's CommandParameter, unlike the approval buttons,
        // which read Tag.
        if ((sender as Button)?.CommandParameter is string viewerId)
            DisconnectViewerClicked?.Invoke(viewerId);
    }

    private void BtnDisconnectAll_Click(object sender, RoutedEventArgs e)
    {
        DisconnectAllClicked?.Invoke();
    }
}
