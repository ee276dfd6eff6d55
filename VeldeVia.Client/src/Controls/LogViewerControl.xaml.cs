using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The shared body of the log windows: a title, pause and copy buttons, an optional level and
/// text filter, the entry list and a status bar. The window owning it decides what is listed.
/// </summary>
public partial class LogViewerControl : UserControl
{
    public event EventHandler? CopyAllClicked;
    public event EventHandler? CopySelectedClicked;
    public event EventHandler? ClearClicked;
    /// <summary>0 all, 1 information and up, 2 warning and up, 3 errors.</summary>
    public event EventHandler<int>? LevelFilterChanged;
    public event EventHandler<string>? SearchTextChanged;
    /// <summary>True when the list was paused, false when it resumed.</summary>
    public event EventHandler<bool>? PauseResumeToggled;

    public LogViewerControl()
    {
        InitializeComponent();
    }

    public bool ShowFilterBar
    {
        get => filterBar.Visibility == Visibility.Visible;
        set => filterBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public DataTemplate? ItemTemplate
    {
        get => list.ItemTemplate;
        set => list.ItemTemplate = value;
    }

    public bool IsPaused => btnPause.IsChecked == true;
    public int ItemCount => list.Items.Count;
    public int SelectedLevelIndex => levelCombo.SelectedIndex;
    public IEnumerable<object> Items => list.Items.Cast<object>();
    /// <summary>The selected entries, in list order rather than the order they were clicked.</summary>
    public IEnumerable<object> SelectedItems => list.Items.Cast<object>().Where(list.SelectedItems.Contains);

    public void ConfigureTitle(string glyph, string title, string accent)
    {
        titleGlyph.Text = glyph;
        titleText.Text = title;
        titleBar.Background = Brush(accent);
    }

    public void ConfigureStatusBar(string background, string foreground)
    {
        statusBar.Background = Brush(background);
        statusText.Foreground = entryCountText.Foreground = Brush(foreground);
    }

    public void AddItem(object item)
    {
        list.Items.Add(item);
        if (chkAutoScroll.IsChecked == true)
            list.ScrollIntoView(item);
    }

    public void ClearItems() => list.Items.Clear();

    public void SetEntryCount(string text) => entryCountText.Text = text;

    public void SetStatusBar(string text) => statusText.Text = text;

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private void BtnPause_Toggled(object sender, RoutedEventArgs e)
    {
        btnPause.Content = IsPaused ? "Resume" : "Pause";
        PauseResumeToggled?.Invoke(this, IsPaused);
    }

    private void BtnCopyAll_Click(object sender, RoutedEventArgs e) => CopyAllClicked?.Invoke(this, EventArgs.Empty);

    private void BtnCopySelected_Click(object sender, RoutedEventArgs e) => CopySelectedClicked?.Invoke(this, EventArgs.Empty);

    private void BtnClear_Click(object sender, RoutedEventArgs e) => ClearClicked?.Invoke(this, EventArgs.Empty);

    private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fires while InitializeComponent sets the first item, before anyone listens.
        LevelFilterChanged?.Invoke(this, levelCombo.SelectedIndex);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) =>
        SearchTextChanged?.Invoke(this, searchBox.Text);
}
