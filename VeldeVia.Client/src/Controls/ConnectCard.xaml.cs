using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VeldeVia.Client.Models;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The viewer side of the main window: a host's App ID or session code (typed or picked from the
/// saved hosts), its password, and the connect attempt's progress and errors.
/// </summary>
public partial class ConnectCard : UserControl
{
    public ConnectCard()
    {
        InitializeComponent();
    }

    /// <summary>The viewing status dot.</summary>
    public ConnectionStatusPanel Status => status;

    public string SessionIdText
    {
        get => cmbHost.Text;
        set => cmbHost.Text = value;
    }

    public string PasswordText
    {
        get => pwdPassword.Password;
        set => pwdPassword.Password = value;
    }

    public bool RememberPassword => chkRemember.IsChecked == true;

    /// <summary>The saved host picked from the list, or null while the box holds typed text.</summary>
    public RecentHostEntry? SelectedHostEntry => cmbHost.SelectedItem as RecentHostEntry;

    public object? SelectedItem
    {
        get => cmbHost.SelectedItem;
        set => cmbHost.SelectedItem = value;
    }

    public List<RecentHostEntry> RecentHosts
    {
        set
        {
            // Refilling the list drops the selection; the typed text stays.
            var text = cmbHost.Text;
            cmbHost.ItemsSource = value;
            if (cmbHost.SelectedItem == null) cmbHost.Text = text;
        }
    }

    public bool IsConnectEnabled
    {
        get => btnViewerConnect.IsEnabled;
        set => btnViewerConnect.IsEnabled = value;
    }

    public event RoutedEventHandler? ConnectClicked;

    /// <summary>The pencil saved a host: its id, and whether it was added (true) or renamed.</summary>
    public event Action<string, bool>? HostEdited;

    public void ClearConnectFeedback() => feedbackRow.Visibility = Visibility.Collapsed;

    public void ShowConnectProgress(string text) => ShowFeedback(text, null, Brushes.Black, true);

    public void ShowConnectError(string text, string? hint) => ShowFeedback(text, hint, Brushes.Firebrick, false);

    /// <summary>Takes down the spinner only; the last line stays.</summary>
    public void EndConnectProgress() => connectProgress.Visibility = Visibility.Collapsed;

    public void FocusPassword() => pwdPassword.Focus();

    public void FocusConnectButton() => btnViewerConnect.Focus();

    public void ReselectHost(string id) =>
        cmbHost.SelectedItem = cmbHost.Items.OfType<RecentHostEntry>().FirstOrDefault(h => h.Id == id);

    private void ShowFeedback(string text, string? hint, Brush brush, bool busy)
    {
        txtFeedback.Text = text;
        txtFeedback.Foreground = brush;
        txtFeedbackHint.Text = hint ?? string.Empty;
        txtFeedbackHint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
        connectProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        feedbackRow.Visibility = Visibility.Visible;
    }

    private void CmbHost_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A saved password fills the box, so picking the host is enough to connect.
        if (SelectedHostEntry is { } entry && !string.IsNullOrEmpty(entry.SavedPassword))
        {
            pwdPassword.Password = entry.SavedPassword;
            chkRemember.IsChecked = true;
        }
    }

    private void BtnViewerConnect_Click(object sender, RoutedEventArgs e)
        => ConnectClicked?.Invoke(this, e);

    private void BtnEditHost_Click(object sender, RoutedEventArgs e)
    {
        txtHostName.Text = SelectedHostEntry?.FriendlyName ?? string.Empty;
        nameRow.Visibility = nameRow.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (nameRow.Visibility == Visibility.Visible) txtHostName.Focus();
    }

    private void BtnSaveName_Click(object sender, RoutedEventArgs e)
    {
        var id = SelectedHostEntry?.Id ?? SessionIdParser.Normalize(SessionIdText);
        if (string.IsNullOrWhiteSpace(id)) return;
        var name = string.IsNullOrWhiteSpace(txtHostName.Text) ? null : txtHostName.Text.Trim();
        var added = !RecentHostsStore.Load().Any(h => h.Id == id);
        if (added) RecentHostsStore.Add(id, name);
        else RecentHostsStore.SetFriendlyName(id, name);
        nameRow.Visibility = Visibility.Collapsed;
        HostEdited?.Invoke(id, added);
    }
}
