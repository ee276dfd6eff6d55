using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using VeldeVia.Client.Controls;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.LogWindows;

/// <summary>
/// What the log windows share: one open copy of each window, the entry template and copying.
/// </summary>
internal static class LogWindowSupport
{
    private static readonly Dictionary<Type, Window> OpenWindows = new();

    /// <summary>A <see cref="LogEntry"/> as one line: level, category, message.</summary>
    public static DataTemplate StructuredEntryTemplate { get; } = (DataTemplate)XamlReader.Parse(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<StackPanel Orientation='Horizontal'>" +
        "<TextBlock Text='{Binding LevelLabel}' Width='50' FontWeight='SemiBold' />" +
        "<TextBlock Text='{Binding Category}' Width='240' Foreground='Gray' TextTrimming='CharacterEllipsis' />" +
        "<TextBlock Text='{Binding Message}' />" +
        "</StackPanel></DataTemplate>");

    /// <summary>
    /// Shows the window of type <typeparamref name="T"/>, creating it on first use and bringing it
    /// forward afterwards. A window that closes for good is created again next time.
    /// </summary>
    public static void ShowOrActivate<T>(Window? owner) where T : Window, new()
    {
        if (!OpenWindows.TryGetValue(typeof(T), out var window))
        {
            window = new T();
            if (owner is not null)
                window.Owner = owner;
            window.Closed += (_, _) => OpenWindows.Remove(typeof(T));
            OpenWindows[typeof(T)] = window;
        }
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public static void CopyAllToClipboard(LogViewerControl viewer) => CopyToClipboard(viewer.Items);

    public static void CopySelectedToClipboard(LogViewerControl viewer) => CopyToClipboard(viewer.SelectedItems);

    private static void CopyToClipboard(IEnumerable<object> items)
    {
        var text = string.Join(Environment.NewLine, items.Select(Format));
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException) { } // another program holds the clipboard
    }

    private static string Format(object item) =>
        item is LogEntry entry ? $"{entry.LevelLabel} {entry.Category}: {entry.Message}" : item.ToString() ?? string.Empty;
}
