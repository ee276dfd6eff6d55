using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Composition;
using VeldeVia.Client.Services;

namespace VeldeVia.Client.Views;

/// <summary>
/// The per-session feedback card (3.7.0): up to five ticks, an optional comment, and an optional
/// diagnostics attachment — sent to the server, where it lands on the owner's feature/bug board.
/// Also announces the public board (3.7.1) so people know everyone's reports are visible there.
///
/// Shown from the ended dialog's Feedback button, and — when the owner enabled "Ask after every
/// support session" — on its own at every terminal state. The window closes as soon as Send is
/// clicked.
/// </summary>
public partial class SessionFeedbackWindow : Window
{
    /// <summary>
    /// Index 0 is unused so a rating of 1–5 indexes its word directly.
    /// </summary>
    private static readonly string[] RatingWords =
        ["", "Unusable", "Poor", "Workable", "Good", "Perfect"];

    private readonly ILogger _logger;
    private readonly string _sessionId;
    private readonly string _terminalReason;
    private readonly VeldeVia.Engine.Services.SettingsService? _settings;
    /// <summary>
    /// 0 means no rating chosen; Send treats it as "no rating".
    /// </summary>
    private int _rating;

    public SessionFeedbackWindow(
        string sessionId,
        string sessionLabel,
        string terminalReason,
        ILogger logger,
        VeldeVia.Engine.Services.SettingsService? settings = null)
    {
        InitializeComponent();
        _sessionId = sessionId;
        _terminalReason = terminalReason;
        _logger = logger;
        _settings = settings;
        txtSession.Text = sessionLabel;

        // "Don't ask again" belongs to the card shown at session end; the dialog's own Feedback
        // button passes no settings, so the toggle is hidden there rather than half-working.
        if (_settings is null)
            dontAskAgainRow.Visibility = Visibility.Collapsed;

        // Focus goes to the comment box so the user can type at once; Enter inserts a new line
        // because AcceptsReturn is set, and does not trigger Send.
        Loaded += (_, _) => txtComment.Focus();
    }

    private void Rating_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag } ||
            !int.TryParse(tag, out var value))
            return;
        _rating = value;
        txtRatingHint.Text = value > 0 && value < RatingWords.Length
            ? $"{value} — {RatingWords[value]}"
            : string.Empty;
        UpdateSendState();
    }

    private void Comment_TextChanged(object sender, TextChangedEventArgs e) => UpdateSendState();

    private void Diagnostics_Changed(object sender, RoutedEventArgs e) => UpdateSendState();

    /// <summary>
    /// Send stays disabled until there is something to send (3.7.0): a rating, a comment, or the
    /// diagnostics attachment. Explaining why it is disabled is clearer than silently inert.
    /// </summary>
    private void UpdateSendState()
    {
        // Checked and Unchecked can fire while InitializeComponent is still creating later
        // controls.
        if (btnSend is null || txtStatus is null)
            return;

        var commented = (txtComment.Text?.Trim().Length ?? 0) > 0;
        var attach = chkIncludeDiagnostics.IsChecked == true;
        // Send is disabled only when there is no rating, no non-blank comment and no diagnostics;
        // spaces alone do not count as a comment.
        var canSend = _rating > 0 || commented || attach;

        btnSend.IsEnabled = canSend;
        txtStatus.Text = canSend
            ? string.Empty
            : "Add a rating, a comment, or tick diagnostics.";
    }

    /// <summary>
    /// "Don't ask again" (3.7.2): turns off the feedback card shown automatically after each
    /// session, and closes this card at the same time with no send.
    /// </summary>
    private void DontAskAgain_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_settings is not null)
            {
                _settings.Current.AskForSessionFeedback = false;
                _settings.Save();
            }

            // Logged even when _settings is null.
            _logger.LogInformation("Session feedback turned off from the feedback card (\"Don't ask again\")");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save \"Don't ask again\" for session feedback");
        }

        // Closes even when saving failed, so the card never traps the user.
        Close();
    }

    private void OpenBoard_Click(object sender, RoutedEventArgs e) => OpenBoard(_logger);

    /// <summary>
    /// Opens the server's public feedback board (3.7.1) in the user's browser. Shared with the
    /// ended dialog's own link, which points at the same board.
    /// </summary>
    internal static void OpenBoard(ILogger? logger)
    {
        try
        {
            // Passes null when the server is unset or not configured, and BoardUrl picks the
            // address.
            var serverBase = ClientServices.Current?.ServerConfig is { IsConfigured: true } config
                ? config.BaseUrl
                : null;
            var url = SessionFeedbackPromptPolicy.BoardUrl(serverBase);
            // UseShellExecute is required on .NET to open a URL in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            logger?.LogInformation("Opened the feature/bug board at {Url}", url);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not open the feature/bug board");
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Session feedback dismissed without sending");
        Close();
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        var attachDiagnostics = chkIncludeDiagnostics.IsChecked == true;
        var comment = txtComment.Text?.Trim() ?? string.Empty;
        // Repeats the UpdateSendState check, since Send can also be reached through IsDefault.
        if (_rating == 0 && comment.Length == 0 && !attachDiagnostics)
        {
            txtStatus.Text = "Add a rating, a comment, or tick diagnostics.";
            return;
        }

        try
        {
            SessionFeedbackSender.Send(
                ClientServices.Current,
                _sessionId,
                _rating,
                comment,
                attachDiagnostics,
                _terminalReason,
                _logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sending session feedback failed");
        }

        // Closes whether or not sending succeeded; a failure is only logged.
        Close();
    }
}
