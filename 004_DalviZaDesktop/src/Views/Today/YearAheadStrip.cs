/*
 * Custom-drawn timeline of the coming months: Window fixes equal-width columns, and each mark sits
 * at its month index plus fraction within them. Render paints the labels, grid, baseline, today's
 * line and marks. Presses reuse the same MarkPoint geometry, so hit boxes match the drawing.
 * Clicking a mark hands OpenCommand a ledger row carrying the mark's record id and category key.
 */
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views.Today;

/// <summary>
/// The register's dates laid along the coming months: month labels along
/// the top, a rule between months, a baseline, a line at today and marks
/// at the due days.
/// </summary>
public class YearAheadStrip : Control
{
    public DateOnly Today { get; set; }
    public List<TodayViewModel.MonthMark> Marks { get; } = new();

    /// <summary>Months shown, left to right, as (year, month).</summary>
    public List<(int Year, int Month)> Window { get; set; } = new();
    public ICommand? OpenCommand { get; set; }

    /// <summary>
    /// Today, Marks and Window are plain properties that request no repaint when set. Asking for a
    /// redraw on each measure pass makes new data show up after layout.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        InvalidateVisual();
        return base.MeasureOverride(availableSize);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetCurrentPoint(this).Position;
        // Marks are tested in list order and the first box containing the point wins. The press is
        // marked handled even when the command cannot run.
        foreach (var m in Marks)
            if (HitRect(m).Contains(p))
            {
                if (OpenCommand?.CanExecute(null) == true)
                    OpenCommand.Execute(new TodayViewModel.LedgerRow(m.RecordId, "", m.CategoryKey, "", "", "", "", "", "", "", "", false));
                e.Handled = true; break;
            }
    }
    private Rect HitRect(TodayViewModel.MonthMark mark)
    {
        var (x, y) = MarkPoint(mark);
        // The hit box is 18 wide, centred horizontally on the mark, starting 12 above its top and
        // reaching its foot, where a tall mark's shape is drawn.
        return new Rect(x - 9, y - 12, 18, 12 + (mark.Tall ? 34 : 12));
    }
    private (double x, double y) MarkPoint(TodayViewModel.MonthMark mark)
    {
        // Column width, clamped so an empty window doesn't divide by zero. For example, 600 pixels
        // over 12 months gives 50, so MonthIndex 3 with Fraction 0.5 lands at x = 175.
        var w = Bounds.Width / Math.Max(1, Window.Count);
        var tall = mark.Tall;
        // y is the mark's top. Its foot always sits on the baseline at Height − 2, with tall marks
        // reaching 34 pixels up and others 12.
        var y = Bounds.Height - 2 - (tall ? 34 : 12);
        return (w * (mark.MonthIndex + mark.Fraction), y);
    }

    public override void Render(DrawingContext ctx)
    {
        if (Window.Count == 0) return;
        var (w, h) = (Bounds.Width, Bounds.Height);

        var ive = new CultureInfo("en-AU");
        var ink = TodayInk.Br("Brush.Ink").ToImmutable();
        var mutedBrush = TodayInk.Br("Brush.Muted").ToImmutable();
        var mutedI = TodayInk.Br("Brush.Muted").ToImmutable();
        const int mt = 26; // room for the month labels
        var baseY = h - 2;
        // Month labels across the top.
        var months = new FontFamily("SF Pro Text, SF Pro, Host Grotesk, Helvetica Neue, Helvetica, Arial");
        for (var i = 0; i < Window.Count; i++)
        {
            var name = new DateTime(Window[i].Year, Window[i].Month, 1).ToString("MMM", ive).ToUpperInvariant();
            var kt = string.Join("\u2009", name.ToCharArray()); // thin spaces stand in for letter spacing
            var ni = new FormattedText(kt, ive, FlowDirection.LeftToRight, new Typeface(months), 10.5, mutedBrush);
            ctx.DrawText(ni, new Point((i + 0.5) * w / Window.Count - ni.Width / 2, 2));
        }
        var grid = new Pen(TodayInk.Br("Brush.Divider").ToImmutable());
        // Window.Count + 1 vertical rules bound every column, running from below the label band
        // down to the baseline.
        for (var i = 0; i <= Window.Count; i++) ctx.DrawLine(grid, new Point(i * w / Window.Count, mt), new Point(i * w / Window.Count, baseY));
        ctx.DrawLine(new Pen(ink), new Point(0, baseY), new Point(Bounds.Width, baseY));
        var idx = Window.IndexOf((Today.Year, Today.Month));
        if (idx >= 0)
        {
            // Today sits at the centre of its day: the 15th of a 30-day month gives 14.5 / 30 ≈
            // 0.48 of the column. If today's month is outside the window, no line is drawn.
            var frac = (Today.Day - 1 + 0.5) / DateTime.DaysInMonth(Today.Year, Today.Month);
            var tx = (idx + frac) * w / Window.Count;
            ctx.DrawLine(new Pen(TodayInk.Br("Brush.Green").ToImmutable()), new Point(tx, mt), new Point(tx, baseY));
        }

        // A lone mark gets its label drawn beside it.
        var hover = Marks.Count == 1 ? Marks[0] : null;
        foreach (var mk in Marks)
        {
            var (mx, my) = MarkPoint(mk);
            if (hover == mk)
            {
                var txt = new FormattedText(mk.Chip.Length > 0 ? mk.Chip : mk.Tooltip,
                    ive, FlowDirection.LeftToRight, new Typeface(months), 10, ink);
                var bw = txt.Width + 14;
                // The label box goes 8 pixels right of the mark if it fits, otherwise to the left,
                // no closer than 2 pixels to the edge.
                var bx = mx + 8 + bw <= Bounds.Width ? mx + 8 : Math.Max(2, mx - 8 - bw);
                var by = my + 16;
                ctx.DrawRectangle(TodayInk.Br("Brush.Paper").ToImmutable(), grid,
                    new Rect(bx, by, bw, txt.Height + 6), 4, 4);
                ctx.DrawText(txt, new Point(bx + 7, by + 3));
            }
            // Only the bar uses the full height. The other shapes are anchored to the foot, so
            // Tall doesn't move them and only enlarges their hit box. Any unrecognised Shape
            // string falls through to the triangle.
            var th = mk.Tall ? 34 : 12;
            if (mk.Shape == "bar")
                ctx.DrawRectangle(ink, null, new Rect(mx - 1.5, my, 3, th));
            else if (mk.Shape == "circle")
                ctx.DrawEllipse(mutedI, null, new Point(mx, my + th - 6), 4, 4);
            else if (mk.Shape == "square")
                ctx.DrawRectangle(mutedI, null, new Rect(mx - 4, my + th - 9, 8, 8), 1, 1);
            else if (mk.Shape == "diamond")
                ctx.DrawGeometry(mutedI, null, DiamondGeometry(new Point(mx, my + th - 12), 4, 12));
            else
                ctx.DrawGeometry(mutedI, null, TriangleGeometry(new Point(mx, my + th - 12), 10));
        }
    }
    /// <summary>
    /// A closed isosceles triangle with its apex at the top and a base as wide as it is tall.
    /// </summary>
    private static Geometry TriangleGeometry(Point top, double height)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(top.X, top.Y), true);
            ctx.LineTo(new Point(top.X + height / 2, top.Y + height));
            ctx.LineTo(new Point(top.X - height / 2, top.Y + height));
            ctx.EndFigure(true);
        }
        return g;
    }
    /// <summary>
    /// A closed diamond whose widest point, halfWidth on each side, is at mid-height.
    /// </summary>
    private static Geometry DiamondGeometry(Point top, double halfWidth, double height)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(top.X, top.Y), true);
            ctx.LineTo(new Point(top.X + halfWidth, top.Y + height / 2));
            ctx.LineTo(new Point(top.X, top.Y + height));
            ctx.LineTo(new Point(top.X - halfWidth, top.Y + height / 2));
            ctx.EndFigure(true);
        }
        return g;
    }
}
