using System.Windows;
using System.Windows.Controls;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Controls;

/// <summary>
/// The session's file transfers, newest on top: name, direction, progress and how each ended, with
/// a Cancel button while one runs. Hidden until the first transfer starts.
/// </summary>
public sealed class TransfersPanel : UserControl
{
    private readonly StackPanel _rows = new();

    public TransfersPanel()
    {
        Visibility = Visibility.Collapsed;
        Content = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 180 };
    }

    public void Bind(TransferManager transfers)
    {
        foreach (var item in transfers.Items)
            AddRow(item);
        transfers.TransferStarted += item => Dispatcher.InvokeAsync(() => AddRow(item));
    }

    private void AddRow(TransferItem item)
    {
        var name = new TextBlock { Text = (item.Direction == TransferDirection.Incoming ? "↓ " : "↑ ") + item.Name, TextTrimming = TextTrimming.CharacterEllipsis };
        var status = new TextBlock { Opacity = 0.7 };
        var progress = new ProgressBar { Height = 4, Maximum = Math.Max(1, item.TotalBytes), Margin = new Thickness(0, 2, 0, 2) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        cancel.Click += (_, _) => item.Cancel(FilePullCancelReasons.UserHere);

        var text = new StackPanel();
        text.Children.Add(name);
        text.Children.Add(progress);
        text.Children.Add(status);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(cancel, Dock.Right);
        row.Children.Add(cancel);
        row.Children.Add(text);

        void Refresh()
        {
            progress.Value = item.BytesDone;
            status.Text = item.State switch
            {
                TransferState.Active => $"{Size(item.BytesDone)} of {Size(item.TotalBytes)}",
                TransferState.Completed => $"Done, {Size(item.TotalBytes)}",
                TransferState.Canceled => "Cancelled" + (item.Outcome == TransferOutcome.CanceledByRemote ? " by the other side" : string.Empty),
                _ => "Failed: " + item.Reason,
            };
            cancel.Visibility = item.State == TransferState.Active ? Visibility.Visible : Visibility.Collapsed;
        }

        item.Changed += _ => Dispatcher.InvokeAsync(Refresh);
        Refresh();
        _rows.Children.Insert(0, row);
        Visibility = Visibility.Visible;
    }

    private static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        >= 1024 => $"{bytes / 1024.0:F0} KB",
        _ => $"{bytes} bytes",
    };
}
