using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Controls;

/// <summary>
/// A remote pointer as drawn on screen: an arrow in the pointer's palette colour with its owner's
/// name beside it.
/// </summary>
public sealed class PointerGlyph : StackPanel
{
    /// <summary>
    /// Pointer colours by index; slot 0 is the host's own, viewers get 1..7 (the engine's
    /// PointerRegistry hands out the same eight).
    /// </summary>
    public static readonly Color[] Palette =
    {
        Color.FromRgb(0x60, 0x60, 0x60),
        Color.FromRgb(0xE5, 0x39, 0x35),
        Color.FromRgb(0x1E, 0x88, 0xE5),
        Color.FromRgb(0x43, 0xA0, 0x47),
        Color.FromRgb(0xFB, 0x8C, 0x00),
        Color.FromRgb(0x8E, 0x24, 0xAA),
        Color.FromRgb(0x00, 0xAC, 0xC1),
        Color.FromRgb(0xD8, 0x1B, 0x60),
    };

    private readonly System.Windows.Shapes.Path _arrow;
    private readonly Border _tag;
    private readonly TextBlock _name;

    public PointerGlyph()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Top;
        HorizontalAlignment = HorizontalAlignment.Left;
        _arrow = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L0,18 L5,13 L9,21 L12,20 L8,12 L14,12 Z"),
            Stroke = Brushes.White,
            StrokeThickness = 1,
        };
        _name = new TextBlock { Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(6, 1, 6, 2) };
        _tag = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(2, 16, 0, 0), Child = _name };
        Children.Add(_arrow);
        Children.Add(_tag);
        Apply(0, string.Empty, PointerState.Active);
    }

    /// <summary>
    /// Colours the glyph from <see cref="Palette"/> (an index out of range wraps), names it, and dims
    /// it while its owner does not hold the cursor.
    /// </summary>
    public void Apply(int colorIndex, string name, PointerState state)
    {
        var brush = new SolidColorBrush(Palette[((colorIndex % Palette.Length) + Palette.Length) % Palette.Length]);
        brush.Freeze();
        _arrow.Fill = brush;
        _tag.Background = brush;
        _name.Text = name;
        _tag.Visibility = string.IsNullOrWhiteSpace(name) ? Visibility.Collapsed : Visibility.Visible;
        Opacity = state is PointerState.Borrowed or PointerState.TakenBack ? 0.5 : 1.0;
    }
}
