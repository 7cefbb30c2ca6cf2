/*
 * Draws a compact status bar of up to three rounded 6-pixel segments: green for evidence, ochre
 * for in progress and ink for verified. Each segment is sized against the item total and sits
 * inside a horizontal panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviZa.Desktop.Views.Today;

/// <summary>
/// Breakdown of items by status: one segment per status, each as wide
/// as its share of the items.
/// </summary>
public static class SegmentedBar
{
    public static Control Build(int items, int withEvidence, int inProgress, int verified)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        // Clamping to 1 keeps the widths finite when items is zero.
        var total = Math.Max(1, items);
        var green = TodayInk.Br("Brush.Green").ToImmutable();
        var ochre = TodayInk.Br("Brush.Ochre").ToImmutable();
        var ink = TodayInk.Br("Brush.Ink").ToImmutable();
        void Seg(int count, IBrush chip)
        {
            // A zero or negative count adds no segment, so no stray 2-pixel spacing gap appears.
            // Width is 26 × count / total, so 5 of 10 items gives 13 pixels.
            if (count <= 0) return;
            bar.Children.Add(new Border
            {
                Width = 26.0 * count / total,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = chip,
            });
        }
        Seg(withEvidence, green);
        Seg(inProgress, ochre);
        Seg(verified, ink);
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { bar } };
    }
}
