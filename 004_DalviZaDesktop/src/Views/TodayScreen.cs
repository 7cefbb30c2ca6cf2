/*
 * Builds the Today dashboard as an Avalonia control tree once, in the constructor, and keeps the
 * controls whose content changes in private fields. PostRefresh later copies the view model's
 * current state into those fields: it clears and refills each list and shows or hides the
 * empty-state hints. A SizeChanged handler on Root calls OnWidthChanged. That method moves the
 * hero and position blocks, and the week and inbox panels, between a two-column layout and a
 * single stacked column. The three ledger buckets are keyed "b0", "b1" and "b2" across several
 * dictionaries, and the expanded state in _fullBuckets persists across refreshes. Every null!
 * field is assigned by Build, so Build runs before any refresh or layout call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DalviZa.Desktop.ViewModels;
using DalviZa.Desktop.Views.Today;
using DalviZa.Domain;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Services;
using static DalviZa.Domain.Services.TodayPlanning;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Today is the dashboard surface: the featured deadline hero with the accreditation position
/// beside it, the year-ahead strip, the renewals ledger in three buckets, this week and the review
/// inbox side by side, and recent activity.
/// </summary>
public class TodayScreen
{
    /// <summary>
    /// Kept so the Show-all click handlers can read the current bucket rows long after
    /// construction, without PostRefresh passing them in.
    /// </summary>
    private readonly TodayViewModel _vm;

    // Hero.
    private TextBlock _eyebrow = null!;
    private TextBlock _greeting = null!;
    /// <summary>
    /// _heroFull and _heroEmpty share column 0 of this grid. PostRefresh makes exactly one of them
    /// visible, depending on whether a featured deadline and its tone both exist.
    /// </summary>
    private Grid _heroGrid = null!;
    private Border _heroFull = null!;
    private StackPanel _heroEmpty = null!;
    private TextBlock _heroNumeral = null!;
    /// <summary>
    /// Holds the numeral and the days word side by side. HeroQaRects falls back to the numeral's
    /// own bounds if this is null.
    /// </summary>
    private Panel _heroNumeralRow = null!;
    private TextBlock _heroDaysWord = null!;
    private TextBlock _heroDateLine = null!;
    private TextBlock _heroTitle = null!;
    private TextBlock _heroProvenance = null!;
    private TextBlock _heroConsequence = null!;
    private Border _planTag = null!;
    private TextBlock _afterLine = null!;
    /// <summary>
    /// PostRefresh sets its Start, Deadline, Today and Milestones on every refresh and then asks
    /// for a redraw.
    /// </summary>
    private RunLine _run = null!;

    // Position.
    private StackPanel _positionPanel = null!;
    /// <summary>
    /// The whole position column, which OnWidthChanged moves between grid cells. _positionPanel,
    /// inside it, holds only the leader rows, which are rebuilt each refresh.
    /// </summary>
    private StackPanel _positionBlock = null!;

    // Round.
    private Panel _roundBarHost = null!;
    /// <summary>
    /// Collapsed to zero height by PostRefresh when no indicator is settled, so the empty bar
    /// leaves no gap.
    /// </summary>
    private TextBlock _roundLead = null!;
    private TextBlock _roundNext = null!;

    // Year ahead.
    private TextBlock _yearRange = null!;
    /// <summary>
    /// Drawn from a window, a today date and a mark list, all assigned in PostRefresh before
    /// InvalidateVisual.
    /// </summary>
    private YearAheadStrip _strip = null!;

    // Ledger.
    private TextBlock _ledgerEmpty = null!;
    /// <summary>
    /// These three collections share the keys "b0" (next 30 days), "b1" (31 to 90 days) and "b2"
    /// (later this cycle). BuildRenewals creates every entry before any lookup happens.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _bucketPanels = new();
    private readonly Dictionary<string, Button> _showAllButtons = new();
    private readonly Dictionary<string, StackPanel> _bucketBlocks = new();
    /// <summary>
    /// Keys of the buckets the user has expanded. RefreshBucket reads this, so an expansion
    /// survives later PostRefresh calls.
    /// </summary>
    private readonly HashSet<string> _fullBuckets = new();
    /// <summary>
    /// Rows shown in a collapsed bucket. A bucket of 12 rows shows the first 8 and offers "Show all
    /// 12".
    /// </summary>
    private const int LedgerPeek = 8;

    // Two-column: week and inbox.
    private Grid _twoCol = null!;
    /// <summary>
    /// Rebuilt from vm.ThisWeek on each refresh. _weekEmpty shows only when that list is empty.
    /// </summary>
    private StackPanel _weekPanel = null!;
    private StackPanel _inboxPanel = null!;
    private TextBlock _weekEmpty = null!;
    private TextBlock _inboxEmpty = null!;

    // Activity.
    private StackPanel _activityBody = null!;
    private TextBlock _activityCount = null!;

    /// <summary>
    /// Builds the tree immediately, so every field is usable as soon as the constructor returns.
    /// </summary>
    public TodayScreen(TodayViewModel vm)
    {
        _vm = vm;
        // Build must run before the SizeChanged subscription can fire, because OnWidthChanged
        // dereferences the grids that Build assigns.
        Root = Build(vm);
        // Root is the ScrollViewer, so the width tested against 980 is the scroller's full width,
        // including the content's 32-pixel side margins.
        Root.SizeChanged += (_, e) => OnWidthChanged(e.NewSize.Width);
    }

    /// <summary>
    /// The ScrollViewer returned by Build, which the host places in its layout.
    /// </summary>
    public Control Root { get; }

    // ── Construction ────────────────────────────────────────────────────────

    private Control Build(TodayViewModel vm)
    {
        // Becomes Root. It scrolls the whole dashboard vertically.
        var scroller = new ScrollViewer { Padding = new Thickness(0), Background = null };
        // Centres the content and caps it at 1240 wide. On wider windows the extra space falls
        // outside the margins.
        var content = new StackPanel
        {
            Margin = new Thickness(32, 24, 32, 48),
            MaxWidth = 1240,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 30,
        };
        scroller.Content = content;

        // Eyebrow and greeting texts stay blank until PostRefresh fills them from the view model.
        var greet = new StackPanel { Spacing = 4 };
        _eyebrow = new TextBlock { Classes = { "eyebrow" } };
        _greeting = new TextBlock { Classes = { "h1" } };
        greet.Children.Add(_eyebrow);
        greet.Children.Add(_greeting);
        content.Children.Add(greet);

        // Wide layout: the hero gets 7 parts, a fixed 24-pixel gutter follows, and the position
        // column gets 5 parts. OnWidthChanged replaces these definitions when the width changes.
        _heroGrid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("7*,24,5*") };
        _heroFull = BuildHeroFull(vm);
        Grid.SetColumn(_heroFull, 0);
        _heroEmpty = BuildHeroEmpty(vm);
        Grid.SetColumn(_heroEmpty, 0);
        var position = BuildPosition(vm);
        _positionBlock = position;
        Grid.SetColumn(position, 2);
        _heroGrid.Children.Add(_heroFull);
        _heroGrid.Children.Add(_heroEmpty);
        // The empty hero starts hidden, so the full card shows until the first refresh decides.
        _heroEmpty.IsVisible = false;
        _heroGrid.Children.Add(position);
        content.Children.Add(_heroGrid);

        var year = BuildYearAhead(vm);
        content.Children.Add(year);

        content.Children.Add(BuildRenewals(vm));

        // Week ‖ inbox.
        _twoCol = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,24,*") };
        // Added in this order so OnWidthChanged can treat child 0 as the week panel and child 1 as
        // the inbox when it places them.
        var week = BuildWeek(vm);
        var inbox = BuildInbox(vm);
        Grid.SetColumn(week, 0);
        Grid.SetColumn(inbox, 2);
        _twoCol.Children.Add(week);
        _twoCol.Children.Add(inbox);
        content.Children.Add(_twoCol);

        content.Children.Add(BuildActivity(vm));

        // Applies the wide layout before the first SizeChanged arrives. 1200 is above the 980
        // threshold.
        OnWidthChanged(1200);
        return scroller;
    }

    /// <summary>QA seam: bounds of the hero's countdown row, the date line beneath it and the title
    /// below that.</summary>
    internal (Rect numeral, Rect dateLine, Rect title) HeroQaRects()
        => (_heroNumeralRow?.Bounds ?? _heroNumeral.Bounds, _heroDateLine.Bounds, _heroTitle.Bounds);

    /// <summary>
    /// The featured-deadline card. Its text blocks are filled by PostRefresh, and the whole card
    /// acts as one click target.
    /// </summary>
    private Border BuildHeroFull(TodayViewModel vm)
    {
        var pointer = new Cursor(StandardCursorType.Hand);
        var rightCol = new StackPanel { Spacing = 10 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Top };
        // Stored for HeroQaRects, which reports the bounds of this row rather than of the numeral
        // alone.
        _heroNumeralRow = row;
        _heroNumeral = new TextBlock { Classes = { "displayHero" }, VerticalAlignment = VerticalAlignment.Bottom };
        // The bottom margin lifts the smaller days word relative to the bottom-aligned numeral
        // beside it.
        _heroDaysWord = new TextBlock { Classes = { "heroDays" }, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 9) };
        row.Children.Add(_heroNumeral);
        row.Children.Add(_heroDaysWord);
        _heroDateLine = new TextBlock { Classes = { "heroDate" }, Margin = new Thickness(0, 14, 0, 0) };
        _heroTitle = new TextBlock { Classes = { "heroTitle" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0) };
        // Fixed height for the run timeline drawn between the title and the provenance line.
        _run = new RunLine { Height = 26, Margin = new Thickness(0, 12, 4, 2) };
        var identityRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _heroProvenance = new TextBlock { Classes = { "heroMeta" }, FontSize = 11.5 };
        _heroConsequence = new TextBlock { Classes = { "heroMeta" }, FontSize = 11.5,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // PostRefresh shows this tag only when the featured deadline is marked PlanningOnly.
        _planTag = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1.5),
            Background = TodayInk.Br("Brush.HeroDiv"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Classes = { "eyebrow" }, FontSize = 9,
                Foreground = TodayInk.Br("Brush.HeroFg"), Text = "PLANNING ONLY" } };
        identityRow.Children.Add(_heroProvenance);
        identityRow.Children.Add(_planTag);
        _afterLine = new TextBlock { Classes = { "heroMeta" }, FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0) };
        rightCol.Children.Add(row);
        rightCol.Children.Add(_heroDateLine);
        rightCol.Children.Add(_heroTitle);
        rightCol.Children.Add(_run);
        rightCol.Children.Add(identityRow);
        rightCol.Children.Add(_heroConsequence);
        rightCol.Children.Add(_afterLine);
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(26, 22, 26, 24),
            Background = TodayInk.Br("Brush.HeroBg"),
            Child = rightCol,
            Cursor = pointer,
        };
        // The card is a Border rather than a Button, so a pointer release anywhere on it runs
        // OpenHeroCommand, and the hand cursor signals that it is clickable.
        border.PointerReleased += (_, _) =>
        {
            vm.OpenHeroCommand.Execute(null);
        };
        return border;
    }

    /// <summary>
    /// Builds "Source: label (host) · kind". For example, Source "PPA notice (example.org)" gives
    /// label "PPA notice" and host "example.org", which yields "Source: PPA notice (example.org) ·
    /// Confirmed".
    /// </summary>
    private static string ProvenanceLine(DeadlineInfo f)
    {
        // A null Source is treated as an empty string, so the prefix tests and the regex still
        // run.
        var s = f.Source ?? "";
        // Prefix tests are case-sensitive and checked in order. The first match picks a fixed
        // label, and no match leaves the label empty for the fallback below.
        var label = s.StartsWith("PPA") ? "PPA notice"
            : s.StartsWith("Assessment provider") ? "Assessment provider"
            : s.StartsWith("T&C") ? "Terms and conditions"
            : s.StartsWith("Program Rules") ? "Program rules"
            : s.StartsWith("internal") ? "Internal planning"
            : s.StartsWith("ISSUE-") ? "Interpretation issue"
            : "";
        string? host = null;
        // Captures the first parenthesised lowercase host with a dot and a top-level part of two
        // or more letters. A host with capitals does not match and is omitted.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"\(([a-z0-9.\-]+\.[a-z]{2,})\)");
        if (m.Success) host = m.Groups[1].Value;
        if (label == "")
        {
            // Fallback label: text before the first '(', '—' or ':'. "Clinic memo: March" gives
            // "Clinic memo". If none of these appears after index 0, text longer than 50
            // characters is cut to 50 plus an ellipsis.
            var paren = s.IndexOfAny(new[] { '(', '—', ':' });
            label = paren > 0 ? s[..paren].Trim()
                : s.Length > 50 ? s[..50].TrimEnd() + "…" : s.Trim();
        }
        // The kind comes from the PlanningOnly flag, not from the source text.
        var kind = f.PlanningOnly ? "Planning only" : "Confirmed";
        return "Source: " + label + (host != null ? $" ({host})" : "") + $" · {kind}";
    }

    /// <summary>
    /// Shown instead of the card when no deadline is featured. Its button runs the same
    /// OpenHeroCommand as the card.
    /// </summary>
    private static StackPanel BuildHeroEmpty(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Top };
        panel.Children.Add(Ui.H2("No FENVAREX deadline recorded"));
        panel.Children.Add(new TextBlock
        {
            Classes = { "lead" }, MaxWidth = 520,
            Text = "When the PPA notice or a program date is recorded, the countdown appears here.",
        });
        panel.Children.Add(new Button
        {
            Content = "Open Assessments", Command = vm.OpenHeroCommand,
        });
        return panel;
    }

    /// <summary>
    /// Builds the right-hand column: leader rows, a divider, then the surveillance round lead,
    /// legend, bar and next-event text.
    /// </summary>
    private StackPanel BuildPosition(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
        panel.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "ACCREDITATION POSITION" });

        // Only this inner panel is cleared on refresh, so the heading and divider above and below
        // stay in place.
        _positionPanel = new StackPanel { Spacing = 0 };
        panel.Children.Add(_positionPanel);

        panel.Children.Add(new Border
        {
            Height = 1,
            Background = TodayInk.Br("Brush.Divider"),
            Margin = new Thickness(0, 14, 0, 12),
        });

        panel.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "SURVEILLANCE ROUND · QCPP PORTAL" });

        _roundLead = new TextBlock
        {
            Classes = { "small" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Starts at 6 pixels high. PostRefresh resets the height and margin each time, depending
        // on whether a round exists.
        _roundBarHost = new Panel { Height = 6, Margin = new Thickness(0, 8, 0, 2) };
        _roundNext = new TextBlock
        {
            Classes = { "small" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };

        panel.Children.Add(_roundLead);
        panel.Children.Add(BuildRoundLegend());
        panel.Children.Add(_roundBarHost);
        panel.Children.Add(_roundNext);

        return panel;
    }

    /// <summary>FENVAREX surveillance evidence statuses encoded on the segmented round bar.</summary>
    private static Control BuildRoundLegend()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Appends one chip-and-label pair to the row captured from the enclosing method.
        void Item(string text, IBrush chip)
        {
            row.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new Border
                    {
                        Width = 12, Height = 6, CornerRadius = new CornerRadius(3), Background = chip,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = text, FontSize = 10.5,
                        Foreground = TodayInk.Br("Brush.Muted"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            });
        }

        // These three colours must match the segments SegmentedBar draws, or the legend will
        // mislabel the bar.
        Item("with evidence", TodayInk.Br("Brush.Green"));
        Item("awaiting evidence", TodayInk.Br("Brush.Ochre"));
        Item("verified", TodayInk.Br("Brush.Ink"));

        return row;
    }

    /// <summary>
    /// The year-ahead strip plus its range caption and a static key of the mark shapes.
    /// </summary>
    private StackPanel BuildYearAhead(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 10 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        head.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "THE YEAR AHEAD" });
        _yearRange = new TextBlock { Classes = { "small" }, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_yearRange);
        panel.Children.Add(head);

        // Clicking a mark runs OpenLedgerCommand, the same command as a ledger row.
        _strip = new YearAheadStrip { Height = 64, OpenCommand = vm.OpenLedgerCommand };
        panel.Children.Add(_strip);
        panel.Children.Add(new TextBlock
        {
            Classes = { "small" },
            Text = "● people · ■ equipment · ◆ evidence · △ program · tall bar = featured deadline. Marks are clickable and open the record.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>
    /// Renewals section: an empty hint, three bucket blocks and a fixed link to the registers.
    /// </summary>
    private Control BuildRenewals(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "RENEWALS, RECALIBRATIONS AND EXPIRIES" });

        _ledgerEmpty = new TextBlock
        {
            Classes = { "lead" },
            Text = "No renewals, recalibrations or expiries are recorded. Add dates under Registers, People and Documents.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        panel.Children.Add(_ledgerEmpty);

        // Panels and buttons must exist before BucketBlock runs, because it indexes both
        // dictionaries by key.
        _bucketPanels["b0"] = new StackPanel { Spacing = 2 };
        _bucketPanels["b1"] = new StackPanel { Spacing = 2 };
        _bucketPanels["b2"] = new StackPanel { Spacing = 2 };
        _showAllButtons["b0"] = GhostShowAll("b0");
        _showAllButtons["b1"] = GhostShowAll("b1");
        _showAllButtons["b2"] = GhostShowAll("b2");
        panel.Children.Add(BucketBlock("NEXT 30 DAYS", "b0"));
        panel.Children.Add(BucketBlock("31 TO 90 DAYS", "b1"));
        // The later bucket is built like the other two; the local only names the block before it
        // is added.
        var laterBlock = BucketBlock("LATER THIS CYCLE", "b2");
        panel.Children.Add(laterBlock);

        // Static text that is always shown, whatever the bucket contents are. It runs
        // OpenRegistersCommand.
        var note = new Button
        {
            Classes = { "ghost" },
            Content = new TextBlock { Text = "No reference texts (AMH, APF, eMIMS, eTG) recorded. Add one →", FontSize = 12 },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 4),
        };
        note.Command = vm.OpenRegistersCommand;
        panel.Children.Add(note);
        return panel;
    }

    /// <summary>Per-bucket "Show all N" toggle, built once per panel and updated in place.</summary>
    private Button GhostShowAll(string bucket)
    {
        // A single button per bucket, reused across refreshes; RefreshBucket only rewrites its
        // content and visibility.
        var btn = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 2),
            FontSize = 12,
        };
        // Toggles the expanded state. Add returns false when the key is already present, and in
        // that case the key is removed.
        btn.Click += (_, _) =>
        {
            if (!_fullBuckets.Add(bucket)) _fullBuckets.Remove(bucket);
            // Maps the key back to the view model's list. Any key other than "b0" or "b1" reads
            // BucketLater.
            var rows = bucket switch
            {
                "b0" => _vm.Bucket30,
                "b1" => _vm.Bucket90,
                _ => _vm.BucketLater,
            };
            // Rebuilds only this bucket, leaving the rest of the screen as the last PostRefresh
            // left it.
            RefreshBucket(_vm, bucket, rows);
        };
        return btn;
    }

    /// <summary>
    /// Wraps a title, the bucket's row panel and its Show-all button. The button stays hidden until
    /// RefreshBucket finds more than LedgerPeek rows.
    /// </summary>
    private StackPanel BucketBlock(string title, string bucket)
    {
        var block = new StackPanel { Spacing = 4 };
        block.Children.Add(new TextBlock { Classes = { "label" }, Text = title });
        block.Children.Add(_bucketPanels[bucket]);
        _showAllButtons[bucket].IsVisible = false;
        block.Children.Add(_showAllButtons[bucket]);
        // Stored so PostRefresh can hide a whole block, title included, when its bucket is empty.
        _bucketBlocks[bucket] = block;
        return block;
    }

    /// <summary>
    /// The empty hint sits after the row panel, so it appears where the rows would be.
    /// </summary>
    private Control BuildWeek(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "THIS WEEK" });
        _weekEmpty = new TextBlock { Classes = { "small" }, Text = "Nothing due this week.", Margin = new Thickness(0, 8, 0, 0) };
        _weekPanel = new StackPanel { Spacing = 2 };
        panel.Children.Add(_weekPanel);
        panel.Children.Add(_weekEmpty);
        return panel;
    }

    /// <summary>
    /// Same shape as the week panel. Rows and the hint are toggled in PostRefresh.
    /// </summary>
    private Control BuildInbox(TodayViewModel vm)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "REVIEW INBOX" });
        _inboxEmpty = new TextBlock { Classes = { "small" }, Text = "The review inbox is clear.", Margin = new Thickness(0, 8, 0, 0) };
        _inboxPanel = new StackPanel { Spacing = 2 };
        panel.Children.Add(_inboxPanel);
        panel.Children.Add(_inboxEmpty);
        return panel;
    }

    /// <summary>
    /// Activity section with a header count and a chevron button that collapses or expands the row
    /// list.
    /// </summary>
    private Control BuildActivity(TodayViewModel vm)
    {
        _activityBody = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = "ACTIVITY" });
        _activityCount = new TextBlock { Classes = { "small" }, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_activityCount);
        var toggle = new Button
        {
            Classes = { "ghost" },
            Padding = new Thickness(0),
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The up chevron matches the initial collapsed state set below.
        var chevronPath = new Avalonia.Controls.Shapes.Path
        {
            Stroke = TodayInk.Br("Brush.Muted"),
            StrokeThickness = 1.5,
            // Up, as the list starts collapsed.
            Data = Avalonia.Media.Geometry.Parse("M 4,11 L 8,7 L 12,11"),
            Width = 14,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Re-assigns the same Path as the button content after each change.
        void SetState() => toggle.Content = chevronPath;
        // Flips visibility, then picks the matching geometry: a down chevron when expanded, an up
        // chevron when collapsed.
        toggle.Click += (_, _) =>
        {
            _activityBody.IsVisible = !_activityBody.IsVisible;
            chevronPath.Data = Avalonia.Media.Geometry.Parse(_activityBody.IsVisible
                ? "M 4,7 L 8,11 L 12,7" : "M 4,11 L 8,7 L 12,11");
            SetState();
        };
        head.Children.Add(toggle);
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(head);
        // Collapsed by default. PostRefresh still fills the rows, so expanding later shows current
        // data.
        _activityBody.IsVisible = false;
        panel.Children.Add(_activityBody);
        SetState();
        return panel;
    }

    // ── Projection ──────────────────────────────────────────────────────────

    public void PostRefresh(TodayViewModel vm)
    {
        // Overwrites every projected value. Call it after the view model has refreshed, since it
        // reads that state and keeps none of its own.
        _eyebrow.Text = vm.Eyebrow;
        _greeting.Text = vm.Greeting;

        var brief = vm.Brief;
        var f = brief.Featured;
        var state = brief.FeaturedTone;
        // The card needs both the deadline and its tone. If either is missing, the empty hero
        // shows instead.
        if (f != null && state != null)
        {
            _heroFull.IsVisible = true;
            _heroEmpty.IsVisible = false;
            // Overdue shows the absolute day count: -3 gives "3" with "days overdue". Otherwise 12
            // gives "12" with "days", and 0 shows the state's Word with "due today".
            _heroNumeral.Text = state.State == DalviZa.Domain.Services.TodayPlanning.Tone.Overdue
                ? Math.Abs(state.DaysRemaining).ToString()
                : (state.DaysRemaining > 0 ? state.DaysRemaining.ToString() : state.Word);
            _heroDaysWord.Text = state.State == DalviZa.Domain.Services.TodayPlanning.Tone.Overdue
                ? "days overdue"
                : (state.DaysRemaining == 0 ? "due today" : "days");
            _heroDateLine.Text = vm.DeadlineFullDate;
            _heroTitle.Text = vm.DeadlineTitle;
            _heroProvenance.Text = ProvenanceLine(f);
            _heroConsequence.Text = vm.DeadlineConsequence;
            _planTag.IsVisible = f.PlanningOnly;
            _afterLine.Text = vm.AfterThis;
            Ui.Ax(_heroFull, vm.HeroAutomationName, "Opens the Assessments page");
            _run.Start = vm.RunStart;
            _run.Deadline = vm.DeadlineDate;
            // Today is recomputed on each refresh via MelbourneToday, so the run line advances
            // across midnight only when the screen is refreshed.
            _run.Today = TodayPlanning.MelbourneToday(DateTime.UtcNow);
            // Milestones are replaced, not merged, then a redraw is requested so the line reflects
            // the new set.
            _run.Milestones.Clear();
            foreach (var m in brief.Milestones)
                _run.Milestones.Add(m);
            _run.InvalidateVisual();
        }
        else
        {
            _heroFull.IsVisible = false;
            _heroEmpty.IsVisible = true;
        }

        // Position.
        _positionPanel.Children.Clear();
        // Rows are rebuilt from scratch. The last argument is true only for the "Overdue tasks"
        // row when its count text is not "0".
        foreach (var p in vm.Position)
            _positionPanel.Children.Add(LeaderRow.Build(p.Label, p.Count, p.Suffix, p.Command, p.CountBrush,
                p.Label == "Overdue tasks" && p.Count != "0"));

        // Round bar.
        var (settled, paired, awaitingVerification, totalIndicators) = vm.RoundCounts;
        _roundLead.Text = vm.RoundLead;
        _roundNext.Text = vm.RoundNextEvent;
        _roundBarHost.Children.Clear();
        // With 0 settled indicators the host is hidden and its height and margin drop to 0. With 5
        // settled it reappears at 6 pixels with its margin.
        var hasRound = settled > 0;
        _roundBarHost.IsVisible = hasRound;
        _roundBarHost.Height = hasRound ? 6 : 0;
        _roundBarHost.Margin = hasRound ? new Thickness(0, 8, 0, 2) : new Thickness(0);
        if (hasRound)
            _roundBarHost.Children.Add(SegmentedBar.Build(settled, paired, awaitingVerification, totalIndicators));

        // Year ahead strip.
        _yearRange.Text = vm.YearAheadRange;
        // The strip gets the brief's window, a fresh today and the current marks before it is
        // asked to redraw.
        _strip.Window = brief.YearAhead;
        _strip.Today = TodayPlanning.MelbourneToday(DateTime.UtcNow);
        _strip.Marks.Clear();
        foreach (var m in vm.Marks)
            _strip.Marks.Add(m);
        _strip.InvalidateVisual();

        // Ledger. Show-all is a per-bucket toggle; the absence hint goes when any row exists.
        RefreshBucket(vm, "b0", vm.Bucket30);
        RefreshBucket(vm, "b1", vm.Bucket90);
        RefreshBucket(vm, "b2", vm.BucketLater);
        // The empty hint shows only when all three buckets are empty. Each block below is hidden
        // on its own when its bucket has no rows.
        var ledgerTotal = vm.Bucket30.Count + vm.Bucket90.Count + vm.BucketLater.Count;
        _ledgerEmpty.IsVisible = ledgerTotal == 0;
        _bucketBlocks["b0"].IsVisible = vm.Bucket30.Count > 0;
        _bucketBlocks["b1"].IsVisible = vm.Bucket90.Count > 0;
        _bucketBlocks["b2"].IsVisible = vm.BucketLater.Count > 0;

        // Week.
        _weekPanel.Children.Clear();
        // Week rows are rebuilt, and the hint shows only for an empty list.
        foreach (var t in vm.ThisWeek)
            _weekPanel.Children.Add(TaskRow(t, vm));
        _weekEmpty.IsVisible = vm.ThisWeek.Count == 0;

        // Inbox.
        _inboxPanel.Children.Clear();
        // The inbox follows the same clear, refill and hint pattern as the week.
        foreach (var i in vm.Inbox)
            _inboxPanel.Children.Add(InboxRow(i, vm));
        _inboxEmpty.IsVisible = vm.Inbox.Count == 0;

        // Activity.
        _activityCount.Text = $"{vm.Activity.Count} recent";
        // Rows are rebuilt even while the body is collapsed, and the count above always shows the
        // full list size.
        _activityBody.Children.Clear();
        foreach (var a in vm.Activity)
            _activityBody.Children.Add(ActivityRow(a, vm));
    }

    /// <summary>Peek at LedgerPeek rows unless the panel's Show-All affordance has been expanded.</summary>
    private void RefreshBucket(TodayViewModel vm, string bucket, IReadOnlyList<TodayViewModel.LedgerRow> rows)
    {
        // Clears the panel first, so repeated calls never duplicate rows.
        var panel = _bucketPanels[bucket];
        panel.Children.Clear();
        // With 12 rows, collapsed shows the first 8 and expanded shows all 12. With 8 or fewer
        // rows, the button stays hidden and every row shows either way.
        var shown = _fullBuckets.Contains(bucket) ? rows : rows.Take(LedgerPeek).ToList();
        foreach (var r in shown)
            panel.Children.Add(LedgerRowView(r, vm));
        var button = _showAllButtons[bucket];
        // Label text tracks the state: "Show recent 8" while expanded, "Show all N" while
        // collapsed.
        button.Content = _fullBuckets.Contains(bucket) ? "Show recent 8" : $"Show all {rows.Count}";
        button.IsVisible = rows.Count > LedgerPeek;
    }

    /// <summary>
    /// One clickable ledger line with glyph, item, optional caption, action, date, days, owner and
    /// status chip.
    /// </summary>
    private static Control LedgerRowView(TodayViewModel.LedgerRow r, TodayViewModel vm)
    {
        // Glyphs match the year-ahead key. Any category other than the three listed gets the
        // program triangle.
        var glyph = r.CategoryKey switch
        {
            "people" => "●",
            "equipment" => "■",
            "documents" => "◆",
            _ => "△",
        };
        // Overdue rows colour the glyph, item text and days column with the alert brush.
        var cat = r.Overdue ? TodayInk.Br("Brush.Alert") : TodayInk.Br("Brush.Ink");
        var mono = new TextBlock { Classes = { "monoDate" }, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
            Text = r.DateLabel };
        var daysCol = new TextBlock { Classes = { "monoSm" }, FontSize = 11, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Text = r.DaysLabel,
            Foreground = r.Overdue ? TodayInk.Br("Brush.Alert") : TodayInk.Br("Brush.Muted") };

        // Fixed columns keep rows aligned across buckets: glyph 20, item star, action 110, date
        // 92, days 70, owner 90, chip Auto. An empty owner or chip leaves its column blank.
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("20,*,110,92,70,90,Auto"), VerticalAlignment = VerticalAlignment.Center,
        };
        var stripe = new TextBlock
        {
            Text = glyph, FontSize = 10, Foreground = cat,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(stripe);

        var itemStack = new StackPanel { Spacing = 1 };
        itemStack.Children.Add(new TextBlock
        {
            Text = r.Item, FontSize = 13.5, Foreground = cat,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The caption line is added only when the caption is non-empty, so rows without one stay a
        // single line.
        if (r.Caption.Length > 0)
            itemStack.Children.Add(new TextBlock
            {
                Text = r.Caption, FontSize = 11, Foreground = TodayInk.Br("Brush.Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(itemStack, 1);
        grid.Children.Add(itemStack);

        var actionCol = new TextBlock
        {
            Text = r.Action, FontSize = 11.5, Foreground = TodayInk.Br("Brush.Muted"),
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actionCol, 2);
        grid.Children.Add(actionCol);
        Grid.SetColumn(mono, 3);
        grid.Children.Add(mono);
        Grid.SetColumn(daysCol, 4);
        grid.Children.Add(daysCol);
        if (r.Owner.Length > 0)
        {
            var owner = new TextBlock { Text = r.Owner, FontSize = 11,
                Foreground = TodayInk.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(owner, 5);
            grid.Children.Add(owner);
        }
        if (r.Chip.Length > 0)
        {
            var chip = Ui.Chip(r.Chip, r.ChipTone);
            Grid.SetColumn(chip, 6);
            grid.Children.Add(chip);
        }

        // The row itself is the command parameter, so OpenLedgerCommand knows which record was
        // clicked.
        var btn = new Button { Classes = { "ledger" }, Content = grid, Command = vm.OpenLedgerCommand, CommandParameter = r };
        // The accessible name joins item, action and date, and appends the days label only when it
        // is non-empty.
        Ui.Ax(btn, $"{r.Item}: {r.Action}, {r.DateLabel}" + (r.DaysLabel.Length > 0 ? ", " + r.DaysLabel : ""));
        return btn;
    }

    /// <summary>
    /// Overdue is inferred from the due label ending with "overdue", using a case-sensitive ordinal
    /// check.
    /// </summary>
    private static Control TaskRow(TodayViewModel.TaskRow t, TodayViewModel vm)
    {
        var overdue = t.DueLabel.EndsWith("overdue", StringComparison.Ordinal);
        var tone = overdue ? TodayInk.Br("Brush.Alert") : TodayInk.Br("Brush.Ink");
        var healthy = overdue ? TodayInk.Br("Brush.Alert") : TodayInk.Br("Brush.Muted");
        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(new TextBlock { Text = t.Title, FontSize = 13.5, Foreground = tone,
            TextTrimming = TextTrimming.CharacterEllipsis });
        col.Children.Add(new TextBlock { Text = t.MetaLine, FontSize = 11, Foreground = TodayInk.Br("Brush.Muted"),
            TextTrimming = TextTrimming.CharacterEllipsis });
        var due = new TextBlock { Classes = { "monoSm" }, FontSize = 11, Text = t.DueLabel, Foreground = healthy,
            VerticalAlignment = VerticalAlignment.Center };
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("12,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        // A 4-pixel dot in the 12-wide first column, alert-coloured for overdue tasks.
        grid.Children.Add(new Border
        {
            Width = 4, Height = 4, CornerRadius = new CornerRadius(2),
            Background = overdue ? TodayInk.Br("Brush.Alert") : TodayInk.Br("Brush.Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(col, 1);
        grid.Children.Add(col);
        Grid.SetColumn(due, 2);
        grid.Children.Add(due);
        var btn = new Button { Classes = { "ledger" }, Content = grid, Command = vm.OpenTaskCommand };
        Ui.Ax(btn, $"{t.Title}, due {t.DueLabel}");
        return btn;
    }

    /// <summary>
    /// Each inbox entry is a plain string shown trimmed in a ledger-styled button that runs
    /// OpenInboxCommand.
    /// </summary>
    private static Control InboxRow(string e, TodayViewModel vm)
    {
        var btn = new Button { Classes = { "ledger" } };
        btn.Content = new TextBlock { Classes = { "small" }, Text = e, TextTrimming = TextTrimming.CharacterEllipsis };
        btn.Command = vm.OpenInboxCommand;
        Ui.Ax(btn, e);
        return btn;
    }

    /// <summary>
    /// One activity line, with a reveal button only when the entry carries a path.
    /// </summary>
    private static Control ActivityRow(TodayViewModel.ActivityRow a, TodayViewModel vm)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var text = new TextBlock
        {
            Classes = { "small" }, Text = a.Line, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(text);
        // RevealCommand receives the path as its parameter. The accessible name uses RawTooltip
        // rather than the visible line.
        if (!string.IsNullOrEmpty(a.RevealPath))
        {
            var rev = new Button
            {
                Classes = { "ghost" }, Padding = new Thickness(4, 0), FontSize = 11,
                Content = new TextBlock { Text = "reveal →", FontSize = 11 },
            };
            rev.Command = vm.RevealCommand;
            rev.CommandParameter = a.RevealPath;
            Ui.Ax(rev, $"Reveal {a.RawTooltip} in Finder");
            row.Children.Add(rev);
        }
        Ui.Ax(row, a.Line);
        return row;
    }

    // ── Layout ──────────────────────────────────────────────────────────────

    public void OnWidthChanged(double contentWidth)
    {
        // Below 980 the position column stacks under the hero and week/inbox stack.
        var narrow = contentWidth < 980;

        // Narrow widths collapse the hero grid to one column. Wide widths restore the 7:5 split
        // with its gutter.
        _heroGrid.ColumnDefinitions = narrow
            ? ColumnDefinitions.Parse("*")
            : ColumnDefinitions.Parse("7*,24,5*");
        // When narrow, row 0 holds the hero and row 1 the position block.
        _heroGrid.RowDefinitions = narrow
            ? new RowDefinitions("*,Auto")
            : new RowDefinitions("*");
        // Both hero variants always stay in row 0. Only the position block moves.
        Grid.SetRow(_heroFull, 0);
        Grid.SetRow(_heroEmpty, 0);
        // The column is first reset to 0, then set by the branch below: 0 when narrow and 2, after
        // the gutter, when wide.
        Grid.SetColumn(_positionBlock, 0);
        Grid.SetRow(_positionBlock, narrow ? 1 : 0);
        if (narrow)
            Grid.SetColumn(_positionBlock, 0);
        else
            Grid.SetColumn(_positionBlock, 2);
        // The 24-pixel top margin separates the stacked position block from the hero. In the wide
        // layout, the gutter column does that job.
        _positionBlock.Margin = narrow ? new Thickness(0, 24, 0, 0) : new Thickness(0);

        // Week and inbox use the same narrow and wide switch as the hero grid.
        _twoCol.ColumnDefinitions = narrow
            ? ColumnDefinitions.Parse("*")
            : ColumnDefinitions.Parse("*,24,*");
        _twoCol.RowDefinitions = narrow
            ? new RowDefinitions("*,Auto")
            : new RowDefinitions("*");
        // Relies on Build's order: child 0 is the week and child 1 the inbox. When narrow they
        // stack in rows 0 and 1, and the inbox gets a 24-pixel top margin. When wide they sit in
        // columns 0 and 2.
        for (var i = 0; i < _twoCol.Children.Count; i++)
        {
            var child = _twoCol.Children[i];
            Grid.SetRow(child, narrow ? i : 0);
            Grid.SetColumn(child, 0);
            child.Margin = narrow && i > 0 ? new Thickness(0, 24, 0, 0) : new Thickness(0);
            if (!narrow) Grid.SetColumn(child, i == 0 ? 0 : 2);
        }
    }
}
