using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The main window's left column: account, saved computers, clipboard history, settings, full
/// control, help, and the version with its update status. Collapsed, only the icons show.
/// </summary>
public partial class Sidebar : UserControl
{
    private const double ExpandedWidth = 180;
    private const double CollapsedWidth = 40;

    private bool _expanded = true;

    public Sidebar()
    {
        InitializeComponent();
        txtVersion.Text = "Version " + UpdateService.CurrentVersion;
    }

    public event Action<bool>? ExpandedChanged;
    public event RoutedEventHandler? SignInClicked;
    public event RoutedEventHandler? SignOutClicked;
    public event RoutedEventHandler? SavedHostsClicked;
    public event RoutedEventHandler? ClipboardHistoryClicked;
    public event RoutedEventHandler? SettingsClicked;
    public event RoutedEventHandler? CheckUpdatesClicked;
    public event RoutedEventHandler? EnableFullControlClicked;
    /// <summary>Raised with the help button as sender, so the help menu can open beside it.</summary>
    public event RoutedEventHandler? HelpClicked;
    public event RoutedEventHandler? AboutClicked;

    /// <summary>Setting it only changes the width; ExpandedChanged is for the user's toggle.</summary>
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            _expanded = value;
            Width = value ? ExpandedWidth : CollapsedWidth;
            versionPanel.Visibility = txtAccount.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void SetAuthState(bool signedIn, string? email)
    {
        txtAccount.Text = signedIn ? email ?? "Signed in" : "Not signed in";
        btnSignIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        btnSignOut.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A machine-wide install already has full control, so the shield is offered only without it.</summary>
    public void SetInstallKind(bool machineWide) =>
        btnEnableFullControl.Visibility = machineWide ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// A quiet check (startup, timer) keeps the last result on screen while it runs; one the user asked
    /// for shows that it is checking.
    /// </summary>
    public void ShowUpdateStatus(UpdateIndicator indicator, bool quiet)
    {
        if (quiet && indicator == UpdateIndicator.Checking && txtUpdateStatus.Text.Length > 0)
            return;
        txtUpdateStatus.Text = indicator.Text;
        txtUpdateStatus.ToolTip = string.IsNullOrEmpty(indicator.Detail) ? null : indicator.Detail;
        txtUpdateStatus.Foreground = indicator.NeedsAttention ? Brushes.DarkOrange : Brushes.Gray;
    }

    private void BtnExpand_Click(object sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;
        ExpandedChanged?.Invoke(IsExpanded);
    }

    private void BtnSignIn_Click(object sender, RoutedEventArgs e) => SignInClicked?.Invoke(this, e);
    private void BtnSignOut_Click(object sender, RoutedEventArgs e) => SignOutClicked?.Invoke(this, e);
    private void BtnSavedHosts_Click(object sender, RoutedEventArgs e) => SavedHostsClicked?.Invoke(this, e);
    private void BtnClipboardHistory_Click(object sender, RoutedEventArgs e) => ClipboardHistoryClicked?.Invoke(this, e);
    private void BtnSettings_Click(object sender, RoutedEventArgs e) => SettingsClicked?.Invoke(this, e);
    private void BtnCheckUpdates_Click(object sender, RoutedEventArgs e) => CheckUpdatesClicked?.Invoke(this, e);
    private void BtnEnableFullControl_Click(object sender, RoutedEventArgs e) => EnableFullControlClicked?.Invoke(this, e);
    private void BtnHelp_Click(object sender, RoutedEventArgs e) => HelpClicked?.Invoke(btnHelp, e);
    private void BtnAbout_Click(object sender, RoutedEventArgs e) => AboutClicked?.Invoke(this, e);
}
