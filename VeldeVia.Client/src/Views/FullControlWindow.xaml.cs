/*
 * A WPF dialog that asks for consent, raises InstallRequested when the install button is clicked,
 * and then shows progress driven by its caller through ShowWorking, SetStatus or SetProgress, and
 * ShowInstalled or ShowFailure. The _working flag, set by ShowWorking and cleared by ShowFailure
 * or CloseForHandOver, makes OnClosing cancel every close attempt while it is true.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace VeldeVia.Client.Views;

/// <summary>
/// Asks the visible user for permission, then shows installation progress.
/// </summary>
public partial class FullControlWindow : Window
{
    private bool _working;

    /// <summary>
    /// Raised on every install click, including the retry offered after a failure, so a handler may
    /// run more than once.
    /// </summary>
    public event Action? InstallRequested;

    /// <summary>True once the user has asked for the install.</summary>
    public bool InstallWasRequested { get; private set; }

    public FullControlWindow(string? reason, int viewers)
    {
        InitializeComponent();

        if (!string.IsNullOrWhiteSpace(reason))
        {
            txtReason.Text = reason;
            reasonPanel.Visibility = Visibility.Visible;
        }
        // A count of zero or below leaves the viewer notice hidden; for example, 1 gives the
        // singular sentence and 3 gives "The 3 viewers connected now...".
        if (viewers > 0)
        {
            txtViewers.Text = viewers == 1
                ? "The viewer connected now is disconnected while it installs, and can connect again straight after."
                : $"The {viewers} viewers connected now are disconnected while it installs, and can connect again straight after.";
            txtViewers.Visibility = Visibility.Visible;
        }
    }

    public void ShowWorking(string status)
    {
        _working = true;
        introPanel.Visibility = Visibility.Collapsed;
        reasonPanel.Visibility = Visibility.Collapsed;
        txtResult.Visibility = Visibility.Collapsed;
        workingPanel.Visibility = Visibility.Visible;
        // Both buttons are hidden so no second install or close can be started from the dialog
        // while the work runs.
        btnInstall.Visibility = Visibility.Collapsed;
        btnClose.Visibility = Visibility.Collapsed;
        txtHeading.Text = "Installing full control";
        SetStatus(status);
    }

    public void SetStatus(string status)
    {
        txtStatus.Text = status;
        progress.IsIndeterminate = true;
    }

    public void SetProgress(string status, double fraction)
    {
        txtStatus.Text = status;
        progress.IsIndeterminate = false;
        // The fraction is clamped and then scaled to the bar's percent range, so 0.42 shows 42,
        // 1.7 shows 100 and -0.2 shows 0.
        progress.Value = Math.Clamp(fraction, 0, 1) * 100;
    }

    /// <summary>
    /// _working is left set here, so after success only CloseForHandOver can close the window.
    /// </summary>
    public void ShowInstalled()
    {
        txtHeading.Text = "Full control is enabled";
        txtStatus.Text = "VeldeVia is restarting...";
        progress.IsIndeterminate = false;
        progress.Value = 100;
    }

    public void ShowFailure(string message, bool retryAllowed)
    {
        _working = false;
        workingPanel.Visibility = Visibility.Collapsed;
        txtHeading.Text = "Full control was not enabled";
        txtResult.Text = message;
        txtResult.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B));
        txtResult.Visibility = Visibility.Visible;
        btnClose.Content = "Close";
        btnClose.Visibility = Visibility.Visible;
        txtInstall.Text = "Try again";
        // Retrying reuses the install button, and the caller must call ShowWorking again to switch
        // back to the progress view.
        btnInstall.Visibility = retryAllowed ? Visibility.Visible : Visibility.Collapsed;
        Activate();
    }

    /// <summary>Closes the window even while work is in progress.</summary>
    public void CloseForHandOver()
    {
        // Cleared first so OnClosing does not cancel the Close call that follows.
        _working = false;
        Close();
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        InstallWasRequested = true;
        InstallRequested?.Invoke();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While the install runs the window cannot be closed. (ShowFailure stops the work first, so this stops there.)
        if (_working) e.Cancel = true;
        base.OnClosing(e);
    }
}
