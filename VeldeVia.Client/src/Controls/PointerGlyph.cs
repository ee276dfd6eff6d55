using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Controls;

/// <summary>
/// A remote pointer as drawn over the screen: an arrow in the pointer's palette colour with its
/// owner's name beside it.
/// </summary>
internal sealed class PointerGlyph : Canvas
{
    /// <summary>Slot 0 is the host's; viewers get 1 and up (the engine's PointerRegistry hands them out).</summary>
    public static readonly Color[] Palette =
    {
        Color.FromRgb(0xF5, 0x9E, 0x0B), Color.FromRgb(0x4F, 0xC3, 0xF7), Color.FromRgb(0xEF, 0x44, 0x44),
        Color.FromRgb(0x22, 0xC5, 0x5E), Color.FromRgb(0xA8, 0x55, 0xF7), Color.FromRgb(0xEC, 0x48, 0x99),
        Color.FromRgb(0x14, 0xB8, 0xA6), Color.FromRgb(0xF9, 0x73, 0x16),
    };

    private readonly System.Windows.Shapes.Path _arrow = new()
    {
        Data = Geometry.Parse("M0,0 L0,17 L4.5,13 L8,21 L11,20 L7.5,12 L13,12 Z"),
        Stroke = Brushes.White,
        StrokeThickness = 1.2,
    };

    private readonly TextBlock _label = new() { Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(5, 1, 5, 2) };
    private readonly Border _tag;

    public PointerGlyph()
    {
        _tag = new Border { CornerRadius = new CornerRadius(4), Child = _label };
        SetLeft(_tag, 14);
        SetTop(_tag, 18);
        Children.Add(_arrow);
        Children.Add(_tag);
    }

    /// <summary>Colours and names the pointer; a pointer its owner does not drive right now is drawn faded.</summary>
    public void Apply(int colorIndex, string name, PointerState state)
    {
        var brush = new SolidColorBrush(Palette[Math.Clamp(colorIndex, 0, Palette.Length - 1)]);
        brush.Freeze();
        _arrow.Fill = brush;
        _tag.Background = brush;
        _label.Text = name;
        _tag.Visibility = string.IsNullOrEmpty(name) ? Visibility.Collapsed : Visibility.Visible;
        Opacity = state is PointerState.Borrowed or PointerState.TakenBack ? 0.45 : 1.0;
    }
}
