/*
 * Wraps the host panel's ID and password text, the host start button and the status panel as
 * properties. Each button click is passed on as its own event, with the card as sender. The card
 * holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace VeldeVia.Client.Controls;

public partial class HostCard : UserControl
{
    public HostCard()
    {
        InitializeComponent();
    }

    /// <summary>The host/viewing status dots.</summary>
    public ConnectionStatusPanel Status => status;

    /// <summary>
    /// Reads and writes the txtSessionId text block, which ShareMessage also quotes.
    /// </summary>
    public string AppIdText
    {
        get => txtSessionId.Text;
        set => txtSessionId.Text = value;
    }

    public string PasswordText
    {
        get => txtPassword.Text;
        set => txtPassword.Text = value;
    }

    /// <summary>
    /// The message the share button puts on the clipboard: the ID and the password, each with its label.
    /// </summary>
    public string ShareMessage => string.Join(Environment.NewLine,
        "Here are my VeldeVia ID and connection password.",
        "VeldeVia ID: " + AppIdText,
        "Password: " + PasswordText);

    /// <summary>
    /// Holds any content object, so callers can put text or other elements on the host button.
    /// </summary>
    public object? HostButtonContent
    {
        get => btnHostStart.Content;
        set => btnHostStart.Content = value;
    }

    public bool IsHostEnabled
    {
        get => btnHostStart.IsEnabled;
        set => btnHostStart.IsEnabled = value;
    }

    public event RoutedEventHandler? CopyAppIdClicked;
    public event RoutedEventHandler? HostStartClicked;
    public event RoutedEventHandler? CopyPasswordClicked;
    public event RoutedEventHandler? RefreshPasswordClicked;
    public event RoutedEventHandler? CopyBothClicked;

    /// <summary>
    /// Handlers receive the card, not the inner button, as sender; the original event args are
    /// passed through unchanged.
    /// </summary>
    private void BtnCopyAppId_Click(object sender, RoutedEventArgs e)
        => CopyAppIdClicked?.Invoke(this, e);

    private void BtnHostStart_Click(object sender, RoutedEventArgs e)
        => HostStartClicked?.Invoke(this, e);

    private void BtnCopyPassword_Click(object sender, RoutedEventArgs e)
        => CopyPasswordClicked?.Invoke(this, e);

    private void BtnRefreshPassword_Click(object sender, RoutedEventArgs e)
        => RefreshPasswordClicked?.Invoke(this, e);

    private void BtnCopyBoth_Click(object sender, RoutedEventArgs e)
        => CopyBothClicked?.Invoke(this, e);
}
