/*
 * Draws a status line with two parts, hosting and viewing, each made of a colored dot and a text.
 * Part selects which parts may appear. The viewing part also needs non-null text from SetViewing.
 * Both setters store a detail string that RenderToolTip adds under the text in each part's
 * tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VeldeVia.Client.Controls;

public partial class ConnectionStatusPanel : UserControl
{
    private const string IdleText = "Ready";

    private string? _hostingDetail;
    private string? _viewingDetail;
    private ConnectionStatusPart _part;
    private bool _viewingShown;

    public ConnectionStatusPanel()
    {
        InitializeComponent();
        // A fresh, idle panel.
        SetHosting(IdleText, Colors.Gray, "Start hosting or connect to a remote screen.");
    }

    public ConnectionStatusPart Part
    {
        get => _part;
        // Setting Part reapplies visibility at once; SetHosting never touches visibility, and only
        // this setter and SetViewing do.
        set { _part = value; ApplyVisibility(); }
    }

    public string HostingText => hostingText.Text;
    /// <summary>
    /// Returns null once SetViewing has been called with null text, even though the text block
    /// still holds an empty string.
    /// </summary>
    public string? ViewingText => _viewingShown ? viewingText.Text : null;

    public void SetHosting(string text, Color dot, string? detail = null)
    {
        hostingText.Text = text;
        hostingDot.Fill = Frozen(dot);
        _hostingDetail = detail;
        RenderToolTip();
    }

    public void SetViewing(string? text, Color dot, string? detail = null)
    {
        // Passing null text is how the viewing part is hidden.
        _viewingShown = text is not null;
        viewingText.Text = text ?? string.Empty;
        viewingDot.Fill = Frozen(dot);
        _viewingDetail = detail;
        ApplyVisibility();
        RenderToolTip();
    }

    private void ApplyVisibility()
    {
        // Hosting is hidden only in Viewing mode, so Both and Hosting show it.
        hostingPart.Visibility = _part == ConnectionStatusPart.Viewing ? Visibility.Collapsed : Visibility.Visible;
        viewingPart.Visibility = _part != ConnectionStatusPart.Hosting && _viewingShown
            ? Visibility.Visible : Visibility.Collapsed;

        // With both parts shown, the viewing part keeps some distance from the hosting part.
        viewingPart.Margin = _part == ConnectionStatusPart.Both ? new Thickness(16, 0, 0, 0) : new Thickness(0);
    }

    private void RenderToolTip()
    {
        // Each tooltip is the status text, plus the detail on a new line when the detail is
        // non-empty.
        var hostTip = hostingText.Text + (string.IsNullOrEmpty(_hostingDetail) ? "" : "\n" + _hostingDetail);
        hostingPart.ToolTip = hostTip;
        viewingPart.ToolTip = viewingText.Text + (string.IsNullOrEmpty(_viewingDetail) ? "" : "\n" + _viewingDetail);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be changed afterwards and can be shared across threads.
        brush.Freeze();
        return brush;
    }
}
