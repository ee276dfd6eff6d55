using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The main window's status line: a passing note, a warning or an error with its hint, a progress
/// line, and the idle text shown when nothing else is.
/// </summary>
public partial class StatusMessages : UserControl
{
    private static readonly TimeSpan NoteShownFor = TimeSpan.FromSeconds(8);

    private readonly DispatcherTimer _noteTimer = new();
    private string _idleText = string.Empty;
    private (string Text, string? Hint)? _error;
    private string? _progress;

    public StatusMessages()
    {
        InitializeComponent();
        _noteTimer.Tick += (_, _) => { _noteTimer.Stop(); ShowSteady(); };
    }

    public void Info(string text, string? hint = null, TimeSpan? timeout = null) =>
        ShowNote(text, hint, Brushes.Black, timeout);

    public void Warning(string text, string? hint = null) => ShowNote(text, hint, Brushes.DarkOrange, null);

    /// <summary>An error stays until it is cleared or another error replaces it.</summary>
    public void Error(string text, string? hint = null)
    {
        _error = (text, hint);
        _noteTimer.Stop();
        ShowSteady();
    }

    /// <summary>Keeps an error that is already shown elsewhere (the connect card, a tile) without showing it here.</summary>
    public void RecordError(string text, string? hint) =>
        ToolTip = "Last error: " + (hint == null ? text : $"{text} ({hint})");

    public void ClearError()
    {
        _error = null;
        ToolTip = null;
        if (!_noteTimer.IsEnabled) ShowSteady();
    }

    public void Progress(string text)
    {
        _progress = text;
        _noteTimer.Stop();
        ShowSteady();
    }

    public void EndProgress()
    {
        _progress = null;
        if (!_noteTimer.IsEnabled) ShowSteady();
    }

    public void SetIdleText(string text)
    {
        _idleText = text;
        if (!_noteTimer.IsEnabled) ShowSteady();
    }

    private void ShowNote(string text, string? hint, Brush brush, TimeSpan? timeout)
    {
        Show(text, hint, brush, false);
        _noteTimer.Interval = timeout ?? NoteShownFor;
        _noteTimer.Stop();
        _noteTimer.Start();
    }

    /// <summary>An error wins over progress, progress over the idle text.</summary>
    private void ShowSteady()
    {
        if (_error is { } error) Show(error.Text, error.Hint, Brushes.Firebrick, false);
        else if (_progress != null) Show(_progress, null, Brushes.Black, true);
        else Show(_idleText, null, Brushes.Black, false);
    }

    private void Show(string text, string? hint, Brush brush, bool busy)
    {
        txtMessage.Text = text;
        txtMessage.Foreground = brush;
        txtMessage.ToolTip = string.IsNullOrEmpty(hint) ? null : hint;
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }
}
