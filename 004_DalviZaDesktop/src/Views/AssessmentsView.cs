/*
 * Builds the assessments page in code. The page has a strip of live counts, a seven-step
 * preparation journey, a timeline of assessment events with their findings, and an assessor pack
 * export. The constructor first runs Refresh, which reads one Journey snapshot and lays out the
 * counts and phase rows. BuildEvents then adds the timeline, findings and export sections, and
 * LoadEvents fills the grids. Each button passes its input to App.Workspace and reports the
 * returned Ok/Error on one shared notice bar. It then reloads the events, which reloads the
 * findings of the still-selected event. The phase rows share a static flag that Refresh clears
 * before laying them out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DalviZa.Application;
using DalviZa.Desktop.ViewModels;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Backup;

namespace DalviZa.Desktop.Views;

/// <summary>
/// The ShellViewModel is used only to build the navigation commands of the phase rows; all data
/// comes from App.Workspace.
/// </summary>
public class AssessmentsView : UserControl
{
    /// <summary>
    /// Field initializers have already created both grids and the notice bar, so BuildEvents can
    /// fill them. Only after every section is added is the panel wrapped in a ScrollViewer.
    /// </summary>
    public AssessmentsView(ShellViewModel shell)
    {
        var sp = new StackPanel { Margin = new Thickness(32, 28), Spacing = 14, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        sp.Children.Add(Ui.PageTitle(ShellPage.Assessments,
            "The preparation journey from first reading to the cycle's end.",
            "FENVAREX accreditation is awarded by the Guild's assessment process; this screen helps you arrive ready and keep the records that show it. Counts are live database values; what to do next is stated plainly."));
        // The notice bar sits just under the title, so actions from every section below report in
        // one place.
        sp.Children.Add(_resultBar);

        // STATUS — the real counts
        Refresh(sp, shell);

        // BuildEvents must run before LoadEvents. The grids get their columns only in BuildEvents,
        // and with AutoGenerateColumns off they would otherwise show nothing.
        BuildEvents(sp);
        LoadEvents();
        Content = new ScrollViewer { Content = sp };
    }

    /// <summary>
    /// Read-only grids, so every change goes through the buttons and the Workspace; the columns are
    /// added explicitly in BuildEvents.
    /// </summary>
    private readonly DataGrid _events = new() { Height = 140, AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 32 };
    private readonly DataGrid _findings = new() { Height = 150, AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 32 };
    private readonly NoticeHost _resultBar = new();

    private void BuildEvents(StackPanel sp)
    {
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Record each planned assessment and the outcome when it actually arrives; an outcome can never be marked received without the report or letter reference. Findings carry corrective actions; a finding cannot close empty.",
        });
        // The second argument matches an EvRow property name, for example Outcome, which carries
        // the event's OutcomeRef.
        _events.Columns.Add(Ui.Col("Kind", "Kind", 130));
        _events.Columns.Add(Ui.Col("Date", "Date", 110));
        _events.Columns.Add(Ui.Col("State", "State", 140));
        _events.Columns.Add(Ui.Col("Outcome reference", "Outcome", 260));
        _events.Columns.Add(Ui.Col("Note", "Note", 400));
        Ui.Ax(_events, "Assessment events", "Timeline of planned and completed accreditation assessment events");
        body.Children.Add(_events);
        // Each change of event re-queries the findings, so the lower grid always belongs to the
        // event picked above.
        _events.SelectionChanged += (_, _) => LoadFindings();

        body.Children.Add(Ui.BtnRow(
            Ui.PrimaryBtn("New event…").With(b => b.Click += async (_, _) =>
            {
                // Kind is free text; checking it against the four suggested values is left to
                // AddAssessmentEvent. A cancelled or blank answer ends the action before anything
                // is saved.
                var kind = await Dialogs.Prompt(this, "New assessment event", "Onsite, MidCycle, ReAccreditation or Other", "Onsite");
                if (string.IsNullOrWhiteSpace(kind)) return;
                // Only the date half of the returned pair is used; a null date from a cancelled
                // dialog aborts.
                var (_, date) = await Dialogs.PromptDate(this, "New assessment event", "Scheduled date");
                if (date == null) return;
                // The note is optional: a cancelled prompt becomes an empty string instead of
                // aborting.
                var note = await Dialogs.Prompt(this, "New assessment event", "Note (provider, booking ref…)", "") ?? "";
                var res = App.Workspace.AddAssessmentEvent(kind.Trim(), date.Value, note, App.Session);
                // Show takes the Ok flag and displays either the success text or the returned
                // Error.
                _resultBar.Show(res.Ok, "Event recorded on the timeline.", res.Error);
                LoadEvents();
            }),
            Ui.Btn("Mark completed").With(b => b.Click += (_, _) =>
            {
                if (_events.SelectedItem is not EvRow row) { _resultBar.Show(NoticeTone.Info, "Select an event first."); return; }
                // Completed needs no reference, so an empty string fills the reference argument.
                var res = App.Workspace.SetAssessmentEventState(row.Id, "Completed", "", App.Session);
                _resultBar.Show(res.Ok, "Marked completed.", res.Error); LoadEvents();
            }),
            Ui.Btn("Outcome received…").With(b => b.Click += async (_, _) =>
            {
                if (_events.SelectedItem is not EvRow row) { _resultBar.Show(NoticeTone.Info, "Select an event first."); return; }
                var reference = await Dialogs.Prompt(this, "Outcome received", "Report or letter reference (required)", "");
                // A cancelled prompt is sent as an empty reference instead of stopping here.
                // SetAssessmentEventState decides whether to refuse it, and any refusal arrives as
                // res.Error.
                var res = App.Workspace.SetAssessmentEventState(row.Id, "OutcomeReceived", reference ?? "", App.Session);
                _resultBar.Show(res.Ok, "Outcome recorded with its reference, the closure evidence the program expects.", res.Error);
                LoadEvents();
            })));

        body.Children.Add(new TextBlock { Text = "Findings (selected event)", Classes = { "h3" } });
        _findings.Columns.Add(Ui.Col("Requirement", "ReqRef", 120));
        _findings.Columns.Add(Ui.Col("Severity", "Severity", 100));
        _findings.Columns.Add(Ui.Col("Description", "Desc", 430));
        _findings.Columns.Add(Ui.Col("State", "State", 90));
        _findings.Columns.Add(Ui.Col("Corrective action", "Action", 280));
        Ui.Ax(_findings, "Findings", "Assessment findings attached to the selected event");
        body.Children.Add(_findings);

        body.Children.Add(Ui.BtnRow(
            Ui.PrimaryBtn("Record finding…").With(b => b.Click += async (_, _) =>
            {
                // A finding hangs off an event, so the parent Id comes from the event grid's
                // selection, not from the findings grid.
                if (_events.SelectedItem is not EvRow ev) { _resultBar.Show(NoticeTone.Info, "Select an event first."); return; }
                var desc = await Dialogs.Prompt(this, "Record finding", "What was found", "");
                // Only the description is required; the requirement ref and severity below fall
                // back to empty strings.
                if (string.IsNullOrWhiteSpace(desc)) return;
                var reqRef = await Dialogs.Prompt(this, "Record finding", "Related requirement ref (optional, e.g. 2.2.3.8)", "") ?? "";
                var severity = await Dialogs.Prompt(this, "Record finding", "Severity (free text; the program defines no taxonomy)", "") ?? "";
                var res = App.Workspace.AddFinding(ev.Id, reqRef, desc, severity, App.Session.UserId, App.Session);
                _resultBar.Show(res.Ok, "Finding recorded; it stays open until a corrective action closes it.", res.Error);
                // Reloads events rather than findings alone; LoadEvents keeps the selected event and
                // ends by calling LoadFindings for it.
                LoadEvents();
            }),
            Ui.Btn("Close finding…").With(b => b.Click += async (_, _) =>
            {
                // Closing needs only the finding row's Id; the event selection plays no part.
                if (_findings.SelectedItem is not FRow f) { _resultBar.Show(NoticeTone.Info, "Select a finding first."); return; }
                var action = await Dialogs.Prompt(this, "Close finding", "Corrective action (required to close)", "");
                // As with outcomes, a cancelled prompt sends an empty action, and the Workspace
                // decides whether the finding may close.
                var res = App.Workspace.SetFindingState(f.Id, "Closed", action ?? "", App.Session);
                _resultBar.Show(res.Ok, "Finding closed with its corrective action on record.", res.Error);
                LoadEvents();
            })));

        sp.Children.Add(Ui.Section("Assessment events timeline & findings", body, vPad: 16));

        // assessor pack export
        var pack = new StackPanel { Spacing = 10 };
        pack.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "One checklist per manager-verified/applicable requirement plus the verified evidence that passes the redaction review, with a tamper-evident manifest (per-file sha256). Patient-data evidence without a redaction attestation is excluded and the exclusion is recorded in the manifest; decide with the manager whether to redact and re-import instead.",
        });
        pack.Children.Add(Ui.PrimaryBtn("Export assessor pack…", null, 200)
            .With(b => b.Click += async (_, _) =>
            {
                var label = await Dialogs.Prompt(this, "Assessor pack", "Label for this export (optional)", "") ?? "";
                // Export returns a success flag, the output directory, error text, the number of
                // requirement checklists, the number of evidence files, and the list of excluded
                // items.
                var (ok, dir, err, nReq, nEv, excluded) = new AssessorPackService(
                    App.Workspace, App.Db, App.Composer, App.Store, DalviZa.Infrastructure.Runtime.AppData.PackDir).Export(App.Session, label);
                // On failure the method stops here, so no summary is shown and no folder is
                // opened.
                if (!ok) { _resultBar.Show(NoticeTone.Error, "Assessor pack failed: " + err); return; }
                // At most six exclusions are listed, but the header carries the full count. With 9
                // exclusions it reads REDACTION EXCLUSIONS (9), followed by six dash-prefixed
                // lines.
                var ex = excluded.Count > 0 ? $"\nREDACTION EXCLUSIONS ({excluded.Count}):\n- " + string.Join("\n- ", excluded.Take(6)) : "\nNo redaction exclusions.";
                _resultBar.Show(NoticeTone.Info, $"Pack exported: {dir}\n{nReq} requirement checklist(s), {nEv} evidence file(s).{ex}");
                Helpers.OpenWithSystemViewer(dir);
            }));
        sp.Children.Add(Ui.Section("Assessor pack export", pack, vPad: 16));
    }

    /// <summary>
    /// Flat display rows for the two grids. Dates are preformatted text, and Id is kept so the
    /// buttons and the reselection in LoadEvents can find the record again.
    /// </summary>
    public record EvRow(Guid Id, string Kind, string Date, string State, string Outcome, string Note);
    public record FRow(Guid Id, string ReqRef, string Severity, string Desc, string State, string Action);

    private void LoadEvents()
    {
        // Dates are formatted with the current culture's month names, so the column is display
        // text only and sorts as a string.
        // Replacing ItemsSource clears the selection, so the selected event is found again by Id.
        var selected = (_events.SelectedItem as EvRow)?.Id;
        var rows = App.Workspace.AssessmentEvents().Select(e => new EvRow(e.Id, e.Kind, e.ScheduledDate.ToString("dd MMM yyyy"), e.State, e.OutcomeRef, e.Note)).ToList();
        _events.ItemsSource = rows;
        // If nothing was selected, or the selected event no longer exists, FirstOrDefault yields
        // null and the grid ends with no selection.
        _events.SelectedItem = rows.FirstOrDefault(r => r.Id == selected);
        // Called directly so the findings follow the restored selection even if no
        // SelectionChanged is raised.
        LoadFindings();
    }

    private void LoadFindings()
    {
        // With no selected event, the findings grid gets an empty list rather than keeping another
        // event's rows.
        if (_events.SelectedItem is EvRow ev)
            _findings.ItemsSource = App.Workspace.FindingsFor(ev.Id).Select(f => new FRow(f.Id, f.RequirementRef, f.Severity, f.Description, f.State, f.CorrectiveAction)).ToList();
        else
            _findings.ItemsSource = new List<FRow>();
    }

    private void Refresh(StackPanel sp, ShellViewModel shell)
    {
        // One Journey snapshot feeds every count and phase below. Nothing in this class calls
        // Refresh again, so the figures stay as read when the view was built.
        var j = App.Workspace.Journey();
        // A missing date selects the "book" and "after the assessment" versions of phases 6 and 7.
        bool needsOnsite = j.OnsiteAssessmentDate == null;
        bool needsExpiry = j.AccreditationExpiryDate == null;
        // Cleared before the first Phase call. Because the flag is static, a true left over from
        // building an earlier page would otherwise turn every phase here into "later".
        _currentAssigned = false;

        // count row (real numbers only)
        var counts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 34, Margin = new Thickness(0, 2, 0, 4) };
        // A count gets its colour brush only above zero. At zero the "none" marker makes StatCount
        // use the muted brush.
        counts.Children.Add(StatCount("Overdue tasks", j.OverdueTasks, j.OverdueTasks > 0 ? "Brush.Red" : "Brush.Muted", j.OverdueTasks > 0 ? "" : "none"));
        counts.Children.Add(StatCount("Awaiting review", j.EvidenceAwaitingReview, j.EvidenceAwaitingReview > 0 ? "Brush.Violet" : "Brush.Muted", j.EvidenceAwaitingReview > 0 ? "" : "none"));
        counts.Children.Add(StatCount("Open interpretations", j.UnresolvedIssues, j.UnresolvedIssues > 0 ? "Brush.Ochre" : "Brush.Muted", j.UnresolvedIssues > 0 ? "" : "none"));
        counts.Children.Add(StatCount("Accreditation verified", j.ManagerVerified, j.ManagerVerified > 0 ? "Brush.Green" : "Brush.Muted", j.ManagerVerified > 0 ? "" : "none"));
        sp.Children.Add(counts);

        // Done once the corpus holds any requirement; with zero requirements this is the current
        // phase.
        Phase(sp, shell, 1, "Understand the program", j.RequirementsTotal > 0,
            $"The corpus holds {j.RequirementsTotal} verified records from the Standard, UAG, Program Rules, T&Cs, policies and the readiness hitlist. {j.TotalIssues} interpretation questions are tracked; {j.UnresolvedIssues} remain open and {j.AcknowledgedIssues} are acknowledged.",
            "Read the Knowledge Hub and the UAG. Where sources disagree, the app uses the conservative reading for planning; settle them in the Library with a recorded resolution.",
            ("Open Library", ShellPage.Library));
        // Done when the decisions reach the total: with 120 requirements and 118 decided it stays
        // open.
        Phase(sp, shell, 2, "Decide applicability", j.ApplicabilityDecided >= j.RequirementsTotal,
            $"{j.ApplicabilityDecided} of {j.RequirementsTotal} requirements have a recorded applicability decision (with the reason you gave).",
            "Work through Requirements and set Applicable / Not applicable with a reason for each; future staff and assessors will rely on it.",
            ("Open Requirements", ShellPage.Requirements));
        // Owners must cover every decided requirement, and at least one decision must exist: 40
        // decided with 38 owned stays open.
        Phase(sp, shell, 3, "Assign owners", j.OwnedCount >= j.ApplicabilityDecided && j.ApplicabilityDecided > 0,
            $"{j.OwnedCount} requirements have a named owner. Blank owners are how responsibilities silently vanish.",
            "Assign a person to every applicable requirement, and give each one a live 'next action'.",
            ("Open Requirements", ShellPage.Requirements));
        // Needs at least one manager-verified requirement and an empty review queue; a single item
        // awaiting review keeps it open.
        Phase(sp, shell, 4, "Gather evidence", j.ManagerVerified > 0 && j.EvidenceAwaitingReview == 0,
            $"{j.RequirementsWithEvidence} requirements currently have at least one active or proposed evidence link. {j.EvidenceAwaitingReview} evidence items are waiting for review; manager verification is what activates links.",
            "Attach documents in Evidence & documents, link each to the requirement it supports, and let the manager verify them.",
            ("Open Evidence & documents", ShellPage.Documents));
        // Passed done = false every time, so this row becomes current whenever phases 1 to 4 are
        // all done.
        Phase(sp, shell, 5, "Internal readiness", false,
            $"{j.ManagerVerified} requirements are manager-verified, {j.InProgress} in progress, {j.NotStarted} started but not advanced. The readiness report (M4) will print the full picture; the print centre already produces per-requirement evidence checklists.",
            "Run your own internal review before the Guild sees it: print checklists in the Print centre and walk the pharmacy.",
            ("Open Print centre", ShellPage.PrintCentre));

        // Phases 6 and 7 each have two versions, chosen by whether the date exists. By this point
        // phase 5 or an earlier row has always claimed "current", so both render as "later"
        // whatever their done flag.
        if (needsOnsite)
            Phase(sp, shell, 6, "Book the onsite assessment", false,
                "No assessment date recorded yet. Book with the assessment services provider (EY), then record the date under Settings; the app derives the conservative cancellation cutoff (10 business days, planning-only while the sources disagree).",
                "After booking, enter the date in Settings; deadlines appears on Today immediately.",
                ("Open Settings", ShellPage.Settings));
        else
            Phase(sp, shell, 6, "Onsite assessment booked", true,
                $"Assessment recorded for {j.OnsiteAssessmentDate:dd MMM yyyy}. The conservative cancellation cutoff and the planning-only mid-cycle window are on Today. Changes or cancellations are made with the provider; the 10-day fee window applies under their rules.",
                "Keep evidence current until the assessor arrives; the audit trail is your activity log.",
                ("Open Today", ShellPage.Today));

        if (needsExpiry)
            Phase(sp, shell, 7, "After the assessment", false,
                "No accreditation expiry recorded. When the outcome arrives, record assessor-accepted status per requirement (with the report reference) under Requirements, and set the expiry + cycle start dates in Settings.",
                "The three-year cycle, mid-cycle review window and annual attestation dates follow from the dates you record.",
                ("Open Settings", ShellPage.Settings));
        else
            Phase(sp, shell, 7, "Cycle in progress", true,
                $"Accreditation expires {j.AccreditationExpiryDate:dd MMM yyyy}. Rule 5 requires re-accreditation assessment to occur within the 3 calendar months BEFORE expiry; Today shows the derived preparation date.",
                "Keep the cycle clocks honest: update Settings if dates change.",
                ("Open Today", ShellPage.Today));

        sp.Children.Add(new TextBlock { Classes = { "small" }, Margin = new Thickness(0, 8, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Counts are live database queries; they never claim more than recorded, and the app never claims to award accreditation." });
    }

    /// <summary>
    /// Draws the number above its label. The none argument is not displayed; when it equals "none"
    /// it switches the number to the muted brush.
    /// </summary>
    private static Control StatCount(string label, int value, string hueBrush, string none)
    {
        var sp = new StackPanel { Spacing = 2 };
        sp.Children.Add(new TextBlock { Classes = { "stat" }, Text = value.ToString(), Foreground = Ui.Br(none == "none" ? "Brush.Muted" : hueBrush) });
        sp.Children.Add(new TextBlock { Classes = { "callout" }, Text = label });
        return sp;
    }

    private static void Phase(StackPanel sp, ShellViewModel shell, int num, string title, bool done, string status, string advice, (string ButtonText, ShellPage Page) button)
    {
        string kind;
        // The first not-done row becomes current and sets the flag. Done rows before it show as
        // done, and every row after it shows as later even if its own done is true. Example: done
        // flags true, false, true give done, current, later.
        if (!_currentAssigned)
        {
            kind = done ? "done" : "current";
            if (!done) _currentAssigned = true;
        }
        else
        {
            kind = "later";
        }

        // A round 24-pixel marker. Done rows get a green fill with a drawn glyph. Current and
        // later rows get an outline with the step number, and current uses the violet accent.
        var dot = new Avalonia.Controls.Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        if (kind == "done")
        {
            dot.Background = Ui.Br("Brush.Green");
            dot.Child = new Avalonia.Controls.Shapes.Path { Stroke = Ui.Br("Brush.Paper"), StrokeThickness = 2, Data = Avalonia.Media.Geometry.Parse("M 7,12.5 L 10.5,16 L 17,9.5") };
        }
        else if (kind == "current")
        {
            dot.Background = Avalonia.Media.Brushes.Transparent;
            dot.BorderBrush = Ui.Br("Brush.Violet");
            dot.BorderThickness = new Thickness(1.6);
            dot.Child = new TextBlock { Text = num.ToString(), FontSize = 11, FontWeight = Avalonia.Media.FontWeight.Medium, Foreground = Ui.Br("Brush.Violet"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        else
        {
            dot.Background = Avalonia.Media.Brushes.Transparent;
            dot.BorderBrush = Ui.Br("Brush.Divider");
            dot.BorderThickness = new Thickness(1);
            dot.Child = new TextBlock { Text = num.ToString(), FontSize = 11, Foreground = Ui.Br("Brush.Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        var col = new StackPanel { Spacing = 4 };
        var name = new TextBlock { Text = title, Classes = { "h3" } };
        // Only the current phase's title takes the violet accent, matching its marker.
        name.Foreground = kind == "current" ? Ui.Br("Brush.Violet") : Ui.Br("Brush.Ink");
        col.Children.Add(name);
        col.Children.Add(new TextBlock { Text = status, Classes = { "body" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // The advice starts hidden; only the toggle below shows it.
        var advText = new TextBlock { Text = advice, Classes = { "callout" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        // "why this step?" chevron toggle, collapsed by default. Must not interfere with the
        // phase button beside it; a separate glyph button, not a whole-row click target.
        var chev = new Avalonia.Controls.Shapes.Path { Stroke = Ui.Br("Brush.Muted"), StrokeThickness = 1.5,
            Data = Avalonia.Media.Geometry.Parse("M 4,11 L 8,7 L 12,11"), Width = 14, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        var toggle = new Button { Classes = { "ghost" }, Padding = new Thickness(0), Height = 22, HorizontalAlignment = HorizontalAlignment.Left, Content = chev };
        toggle.Click += (_, _) =>
        {
            // Flips the advice visibility and swaps the chevron between its two shapes, so the
            // glyph always matches whether the advice is shown.
            advText.IsVisible = !advText.IsVisible;
            chev.Data = advText.IsVisible ? Avalonia.Media.Geometry.Parse("M 4,7 L 8,11 L 12,7") : Avalonia.Media.Geometry.Parse("M 4,11 L 8,7 L 12,11");
        };
        col.Children.Add(toggle);
        col.Children.Add(advText);

        var navBtn = new Button { Classes = { "ghost" }, Padding = new Thickness(0), Height = 24 };
        navBtn.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children =
        {
            new TextBlock { Text = button.ButtonText, Classes = { "body" }, Foreground = Ui.Br("Brush.Green") },
            new Avalonia.Controls.Shapes.Path { Stroke = Ui.Br("Brush.Green"), StrokeThickness = 1.6, Data = Avalonia.Media.Geometry.Parse("M 7,4 L 11,8 L 7,12"), Width = 14, Height = 16, VerticalAlignment = VerticalAlignment.Center }
        }};
        // Navigation runs through a command rather than a Click handler; executing it selects the
        // shell's nav entry for the target page.
        navBtn.Command = new SimpleNav(shell, button.Page);

        // Three columns: the marker sized to its content, the text taking the remaining width, and
        // the navigation button in a fixed 220-pixel column. The dot stays in column 0 by default.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,220"), ColumnSpacing = 12 };
        row.Children.Add(dot);
        Grid.SetColumn(col, 1);        row.Children.Add(col);
        Grid.SetColumn(navBtn, 2);     row.Children.Add(navBtn);
        navBtn.VerticalAlignment = VerticalAlignment.Top;
        // A bottom-only border draws a divider under each phase row.
        sp.Children.Add(new Avalonia.Controls.Border { BorderBrush = Ui.Br("Brush.Divider"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0,10), Child = row });
    }

    /// <summary>
    /// A minimal ICommand that can always execute, so its CanExecuteChanged accessors need not
    /// store handlers.
    /// </summary>
    private sealed class SimpleNav(ShellViewModel shell, ShellPage page) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            // Takes the first nav entry for the page; if the shell has none, Execute changes
            // nothing.
            var item = shell.NavItems.FirstOrDefault(n => n.Page == page);
            if (item != null) shell.SelectedNav = item;
        }
    }

    // Lets exactly one phase row own the "current" state; reset on each refresh.
    private static bool _currentAssigned;
}
