/*
 * Builds one clickable ledger row and wraps it in a flat button that runs the supplied command.
 * The row is a grid holding the label, a hairline rule that stretches to fill the gap, the count
 * in the given brush, and an optional muted suffix. Brushes come through TodayInk.Br, so an
 * unknown key paints gray rather than failing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views.Today;

/// <summary>
/// Row grammar shared with the register ledger: label · leader rule
/// · count. Rows are buttons, so clicking runs the row's command.
/// </summary>
public static class LeaderRow
{
    public static Control Build(string label, string count, string suffix, System.Windows.Input.ICommand command, string brushKey, bool emphasized = false)
    {
        // The columns are label, rule, count and suffix. Only the star column grows, so the rule
        // takes all the spare width and pushes the count to the right edge.
        var leader = new Grid { ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("Auto,*,Auto,Auto"), VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        if (emphasized) name.FontWeight = FontWeight.Medium;
        leader.Children.Add(name);
        var dots = new Border
        {
            Height = 1, Margin = new Thickness(10, 2), Background = TodayInk.Br("Brush.Divider"), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dots, 1);
        leader.Children.Add(dots);
        var num = new TextBlock { Classes = { "stat" }, Text = count, Foreground = TodayInk.Br(brushKey), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(num, 2);
        leader.Children.Add(num);
        // An empty suffix adds nothing, which leaves the last Auto column at zero width.
        if (suffix.Length > 0)
        {
            var unit = new TextBlock { Classes = { "small" }, Text = suffix, Foreground = TodayInk.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(5, 0, 0, 2) };
            Grid.SetColumn(unit, 3);
            leader.Children.Add(unit);
        }
        // Stretching the content lets the grid span the whole button width, which the rule's star
        // column depends on.
        var btn = new Button { Content = leader, Command = command, Padding = new Thickness(0, 6), Background = null, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4), HorizontalContentAlignment = HorizontalAlignment.Stretch, Classes = { "ledger" } };
        Ui.Ax(btn, label, null);
        return btn;
    }
}
