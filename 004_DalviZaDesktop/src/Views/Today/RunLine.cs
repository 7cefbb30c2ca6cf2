using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DalviZa.Desktop.Views.Today;

/// <summary>
/// Days elapsed between the start (or today) and the deadline, as a
/// single rule. Elapsed is a heavier stroke ending at a dot where today
/// sits; remaining is the hairline underneath.
/// </summary>
public class RunLine : Control
{
    public DateOnly? Start { get; set; }
    public DateOnly? Deadline { get; set; }
    public DateOnly Today { get; set; }

    /// <summary>Dates marked along the run as small squares; done ones
    /// are drawn hollow in the muted ink.</summary>
    public List<(DateOnly Date, string Tooltip, bool Done)> Milestones { get; } = new();

    public override void Render(DrawingContext ctx)
    {
        var deadline = Deadline;
        // Nothing is drawn without a deadline or once the deadline is today or past.
        if (deadline is null || deadline <= Today) return;
        // A start in the future is ignored, so the run begins today.
        var from = Start is { } s && s <= Today ? s : Today;
        var span = deadline.Value.DayNumber - from.DayNumber;
        if (span <= 0) return;
        // This is days from the start of the run to today; e.g. start 10 days ago, deadline in 20
        // gives 10 of 30, a third.
        var elapsed = span - (deadline.Value.DayNumber - Today.DayNumber);
        var frac = (double)elapsed / span;
        var w = Bounds.Width;
        var y = Bounds.Height / 2 - 4;
        var ink = TodayInk.Br("Brush.HeroDiv").ToImmutable();
        var muted = TodayInk.Br("Brush.HeroMuted").ToImmutable();
        var acid = TodayInk.Br("Brush.Acid").ToImmutable();
        var pen = new Pen(ink);
        ctx.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
        var au = new CultureInfo("en-AU");
        var labelFace = new Typeface("SF Pro Text, SF Pro, Host Grotesk, Helvetica Neue, Helvetica, Arial");
        FormattedText Label(string text) => new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, labelFace, 9, muted);
        // The left label shows the Start value whenever it is set, even if drawing began at today.
        var here = Start?.ToString("d MMM", au) ?? "today";
        var left = Label(here);
        var right = Label(deadline.Value.ToString("d MMM yyyy", au));
        var labelY = y + 10;
        ctx.DrawText(left, new Point(0, labelY));
        ctx.DrawText(right, new Point(Bounds.Width - right.Width, labelY));
        // The heavy stroke is skipped when under a pixel, leaving only the dot.
        if (frac * w > 1)
            ctx.DrawLine(new Pen(acid, 2), new Point(0, y), new Point(frac * w, y));
        foreach (var (ms, _, done) in Milestones)
        {
            // Milestones on or outside the run's ends are skipped so they never overlap the end
            // labels or spill past the rule.
            if (ms <= from || ms >= deadline) continue;
            var mx = (double)(ms.DayNumber - from.DayNumber) / span * w;
            var fill = done ? muted : acid;
            ctx.DrawRectangle(done ? null : fill, new Pen(fill, 1), new Rect(mx - 2.5, y - 4, 5, 8), 1, 1);
        }
        ctx.DrawEllipse(acid, null, new Point(frac * w, y), 3.5, 3.5);
    }
}
