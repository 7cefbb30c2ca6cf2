/*
 * Builds the Today page's text and lists from data the workspace, auth service, audit table and
 * attachment store supply. The constructor seeds a placeholder Brief that carries only the
 * year-ahead months, so bindings and Mark have something to read before the first Refresh. Refresh
 * then rebuilds every property in one pass: Melbourne date and hour, deadline hero, position
 * counts, remote round, year-ahead marks, bucketed ledger rows, this week's tasks, inbox and
 * recent audit activity. It ends with one change notice for all properties. Every command sends
 * the user to another page through ShellViewModel.Navigate.
 */
using System.Globalization;
using System.Windows.Input;
using DalviZa.Desktop.Views;
using DalviZa.Domain;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Desktop.ViewModels;

/// <summary>
/// The Today page as one read model, built from what FenvarexWorkspace already computes. Refresh
/// never throws and never writes; the commands navigate through the shell.
/// </summary>
public class TodayViewModel : ViewModelBase
{
    public record PositionRow(string Label, string Count, string Suffix, ICommand Command, string CountBrush);

    public record MonthMark(Guid RecordId, string CategoryKey, int MonthIndex, double Fraction, bool Tall,
        string Shape, string Tooltip, string Chip);

    public record LedgerRow(Guid RecordId, string Category, string CategoryKey, string Item, string Caption,
        string Action, string DateLabel, string DaysLabel, string Owner, string Chip, string ChipTone, bool Overdue);

    public record TaskRow(string Title, string MetaLine, string DueLabel);

    public record ActivityRow(string Line, string? RevealPath, string RawTooltip);

    /// <summary>
    /// One fixed culture for every date string, so day and month names and their order do not
    /// follow the machine's culture.
    /// </summary>
    private static readonly CultureInfo AU = new("en-AU");
    private readonly ShellViewModel _shell;

    public TodayViewModel(ShellViewModel shell, TodayView? view = null)
    {
        _shell = shell;
        var today = TodayPlanning.MelbourneToday(DateTime.UtcNow);
        // Only the year-ahead months carry data here; the other fields stay empty until Refresh
        // replaces the whole Brief.
        Brief = new FenvarexWorkspace.TodayScreenBrief(null, null!, null, null, new(), new(), TodayPlanning.YearAheadMonths(today));
        OpenHeroCommand = new RelayCommand(_ => Go(ShellPage.Assessments));
        OpenRegistersCommand = new RelayCommand(_ => Go(ShellPage.Registers));
        OpenTaskCommand = new RelayCommand(_ => Go(ShellPage.Tasks));
        OpenInboxCommand = new RelayCommand(_ => Go(ShellPage.Documents));
        // A parameter that is not a LedgerRow arrives as null, and OpenLedger's switch then falls
        // to the Assessments page.
        OpenLedgerCommand = new RelayCommand(p => OpenLedger(p as LedgerRow));
        // ActivityRow.RevealPath is null for anything that is not stored evidence, so those rows
        // pass through this command and do nothing.
        RevealCommand = new RelayCommand(p => { if (p is string path) Helpers.RevealInFileManager(path); });
    }

    public string Eyebrow { get; private set; } = "";
    public string Greeting { get; private set; } = "";
    public FenvarexWorkspace.TodayScreenBrief Brief { get; private set; }
    public string DeadlineFullDate { get; private set; } = "";
    public string DeadlineTitle { get; private set; } = "";
    public string DeadlineConsequence { get; private set; } = "";
    public string AfterThis { get; private set; } = "";
    public string HeroAutomationName { get; private set; } = "";
    public DateOnly? RunStart { get; private set; }
    public DateOnly? DeadlineDate { get; private set; }
    public List<PositionRow> Position { get; private set; } = new();
    public (int Items, int WithEvidence, int InProgress, int Verified) RoundCounts { get; private set; }
    public string RoundLead { get; private set; } = "";
    public string RoundNextEvent { get; private set; } = "";
    public string YearAheadRange { get; private set; } = "";
    public List<MonthMark> Marks { get; private set; } = new();
    public List<LedgerRow> Bucket30 { get; private set; } = new();
    public List<LedgerRow> Bucket90 { get; private set; } = new();
    public List<LedgerRow> BucketLater { get; private set; } = new();
    public List<TaskRow> ThisWeek { get; private set; } = new();
    public List<string> Inbox { get; private set; } = new();
    public List<ActivityRow> Activity { get; private set; } = new();

    public ICommand OpenHeroCommand { get; }
    public ICommand OpenLedgerCommand { get; }
    public ICommand OpenRegistersCommand { get; }
    public ICommand OpenTaskCommand { get; }
    public ICommand OpenInboxCommand { get; }
    public ICommand RevealCommand { get; }

    public void Refresh()
    {
        var today = TodayPlanning.MelbourneToday(DateTime.UtcNow);
        try
        {
            var name = App.Session?.DisplayName ?? "";
            // The greeting follows the Melbourne hour, not the machine's: 11 gives morning, 12 to
            // 17 give afternoon, and 18 gives evening.
            var hour = TimeZoneInfo.ConvertTime(DateTime.UtcNow, MelbourneZone()).Hour;
            Greeting = (hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening")
                + (name.Length > 0 ? ", " + name.Split(' ')[0] : "");
            Eyebrow = today.ToString("dddd d MMMM yyyy", AU).ToUpperInvariant() + " · " + App.Workspace.EnsurePharmacy().Name.ToUpperInvariant();

            Brief = App.Workspace.TodayBrief(today);
            var f = Brief.Featured;
            DeadlineDate = f?.Date;
            RunStart = Brief.RunStart;
            (DeadlineTitle, DeadlineConsequence) = f is null ? ("", "") : Split(f);
            DeadlineFullDate = f is null ? "" : f.Date.ToString("dddd d MMMM yyyy", AU);
            HeroAutomationName = f is null ? "" : $"{DeadlineTitle}: {Brief.FeaturedTone?.Word}, {DeadlineFullDate}";
            AfterThis = Brief.NextAfter is { } n ? $"After this: {Split(n).Title} · {n.Date.ToString("d MMM yyyy", AU)}" : "Nothing else is scheduled after this.";

            var (achieved, total) = App.Workspace.ReadinessSummary();
            var open = App.Workspace.OpenTasks();
            // A task with no due date compares false here, so undated tasks are never counted as
            // overdue.
            var overdue = open.Count(t => t.DueDate < today);
            var inbox = App.Workspace.EvidenceAwaitingReview();
            // Any status other than exactly "resolved" counts as open; the comparison is
            // case-sensitive.
            var issues = App.Workspace.Issues().Count(i => i.Status != "resolved");
            var toRequirements = new RelayCommand(_ => Go(ShellPage.Requirements));
            Position = new()
            {
                new("Requirements verified", achieved.ToString(), $"of {total}", toRequirements, "Brush.Ink"),
                new("Evidence awaiting review", inbox.Count.ToString(), "", OpenInboxCommand, "Brush.Ink"),
                new("Open tasks", open.Count.ToString(), "", OpenTaskCommand, "Brush.Ink"),
                new("Overdue tasks", overdue.ToString(), "", OpenTaskCommand, overdue > 0 ? "Brush.Alert" : "Brush.Ink"),
                new("Open interpretation issues", issues.ToString(), "", new RelayCommand(_ => Go(ShellPage.Library)), "Brush.Ink"),
            };

            var round = App.Workspace.SurveillanceRound();
            RoundCounts = (round.Items, round.WithEvidence, round.InProgress, round.Verified);
            RoundLead = round.Items == 0
                ? "No remote assessment items are imported yet."
                : $"{round.Items} items · {round.WithEvidence} with evidence · {round.InProgress} awaiting evidence · {round.Verified} verified";
            // A null or empty NextEvent both produce the prompt to add an event.
            RoundNextEvent = round.NextEvent is { Length: > 0 } next ? "Next: " + next : "No assessment event planned. Add one under Assessments.";

            var months = Brief.YearAhead;
            // The second item of each YearAhead pair is passed as the month, and the range runs
            // from the first pair to the last.
            YearAheadRange = months.Count == 0 ? "" :
                $"{new DateTime(months[0].year, months[0].count, 1).ToString("MMM yyyy", AU)} – {new DateTime(months[^1].year, months[^1].count, 1).ToString("MMM yyyy", AU)}";
            var rows = Brief.Obligations.Select(o => Ledger(o, today)).ToList();
            Marks = Brief.Obligations.Where(o => o.Due is not null)
                .Select(o => Mark(o.RecordId, o.CategoryKey, o.Due!.Value, false, o.Item, o.EvidenceState)).OfType<MonthMark>().ToList();
            // The featured deadline is added as a tall bar with Guid.Empty, which OpenLedger never
            // passes to OpenEvidence.
            if (f is not null && Mark(Guid.Empty, "program", f.Date, true, DeadlineTitle, "") is { } hero) Marks.Add(hero);
            // Rows go by the number TodayPlanning.Bucket returns; a number other than 0, 1 or 2
            // would put a row in no list.
            Bucket30 = rows.Where(r => r.b == 0).Select(r => r.row).ToList();
            Bucket90 = rows.Where(r => r.b == 1).Select(r => r.row).ToList();
            BucketLater = rows.Where(r => r.b == 2).Select(r => r.row).ToList();

            // A duplicate user Id makes ToDictionary throw; the catch below logs it, and the lists
            // after this point keep their old contents.
            var users = App.Auth.ListUsers().ToDictionary(u => u.Id, u => u.DisplayName);
            // There is only an upper bound, so overdue tasks are listed too, along with those due
            // up to seven days after today.
            ThisWeek = open.Where(t => t.DueDate is { } d && d <= today.AddDays(7)).OrderBy(t => t.DueDate)
                .Select(t => new TaskRow(t.Title,
                    (users.TryGetValue(t.AssignedToUserId, out var u) ? u : "Unassigned") + " · " + t.Priority,
                    DueLabel(t.DueDate!.Value, today))).ToList();
            Inbox = inbox.Select(e => $"{e.EvidenceTitle} · {e.Kind} · awaiting review").ToList();
            // ToList runs the query before Select, so RevealPathFor runs in memory. Each time uses
            // the machine's local zone, not Melbourne.
            Activity = App.Db.AuditEvents.AsNoTracking().OrderByDescending(a => a.Id).Take(8).ToList()
                .Select(a => new ActivityRow(
                    $"{a.AtUtc.ToLocalTime().ToString("d MMM HH:mm", AU)} · {a.ActorName} · {a.Action}" + (a.Details.Length > 0 ? " · " + a.Details : ""),
                    RevealPathFor(a.EntityType, a.EntityId), a.EntityType + " " + a.EntityId)).ToList();
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Today refresh failed"); }
        // An empty property name signals that every property changed. It runs even after a
        // failure, so bindings pick up whatever was set before the exception.
        OnPropertyChanged(string.Empty);
    }

    private static TimeZoneInfo MelbourneZone()
    {
        // The fallback is a fixed +10 hours with no daylight saving, so in summer the hour is one
        // behind; 18:30 would still greet with afternoon.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Australia/Melbourne"); }
        catch (Exception) { return TimeZoneInfo.CreateCustomTimeZone("vic-fallback", TimeSpan.FromHours(10), "VIC", "VIC"); }
    }

    /// <summary>Title and consequence of a deadline: a confirmed date's source names it, a
    /// calculated one's explanation does; the text after " — " is the consequence.</summary>
    private static (string Title, string Consequence) Split(DeadlineInfo d)
    {
        var text = d.Kind == DeadlineKind.ProviderConfirmed ? d.Source : d.Explanation;
        var at = text.IndexOf(" — ", StringComparison.Ordinal);
        // at > 0 means a separator at position 0 does not split the text, and + 3 skips the space,
        // dash and space. Without a separator, a confirmed date takes Explanation as its
        // consequence.
        return at > 0 ? (text[..at], text[(at + 3)..]) : (text, d.Kind == DeadlineKind.ProviderConfirmed ? d.Explanation : "");
    }

    private (int b, LedgerRow row) Ledger(FenvarexWorkspace.TodayObligation o, DateOnly today)
    {
        var overdue = o.Due is { } d && d < today;
        // DayNumber difference: due three days ago gives -3 and "3 d overdue", 0 gives "today", 5
        // gives "in 5 d", and no date gives an empty label.
        var days = o.Due is { } due ? due.DayNumber - today.DayNumber : (int?)null;
        var row = new LedgerRow(o.RecordId, o.Category, o.CategoryKey, o.Item, o.Caption, o.Action,
            o.Due?.ToString("dd MMM yyyy", AU) ?? "no date",
            days is null ? "" : days < 0 ? $"{-days} d overdue" : days == 0 ? "today" : $"in {days} d",
            o.Owner, o.EvidenceState, overdue ? "alert" : "neutral", overdue);
        return (TodayPlanning.Bucket(o.Due, today), row);
    }

    private MonthMark? Mark(Guid id, string categoryKey, DateOnly date, bool tall, string tooltip, string chip)
    {
        // The (Year, Month) pair is matched by tuple value equality; -1 means the month is not in
        // the year ahead.
        var index = Brief.YearAhead.IndexOf((date.Year, date.Month));
        if (index < 0) return null;
        var shape = tall ? "bar" : categoryKey switch { "people" => "circle", "equipment" => "square", "documents" => "diamond", _ => "triangle" };
        // Fraction puts the mark at the middle of its day: day 15 of a 30-day month gives (15 −
        // 0.5) / 30 ≈ 0.483.
        return new MonthMark(id, categoryKey, index, (date.Day - 0.5) / DateTime.DaysInMonth(date.Year, date.Month), tall, shape,
            $"{tooltip} · {date.ToString("d MMM yyyy", AU)}", chip);
    }

    private static string DueLabel(DateOnly due, DateOnly today)
    {
        var days = due.DayNumber - today.DayNumber;
        // Unlike a ledger row, a future due date shows a weekday and date here, not "in n d".
        return days < 0 ? $"{-days} d overdue" : days == 0 ? "today" : due.ToString("ddd d MMM", AU);
    }

    private static string? RevealPathFor(string entityType, string entityId)
    {
        // Only "evidence" entries whose EntityId parses as a Guid can be revealed; an id that no
        // longer resolves also yields null.
        if (entityType != "evidence" || !Guid.TryParse(entityId, out var id)) return null;
        var e = App.Workspace.EvidenceById(id);
        return e is null ? null : App.Store.AbsolutePath(e.StoredRelativePath);
    }

    private void Go(ShellPage page) => _shell.Navigate(page);

    private void OpenLedger(LedgerRow? row)
    {
        switch (row?.CategoryKey)
        {
            case "people": Go(ShellPage.People); break;
            case "equipment": Go(ShellPage.Registers); break;
            case "documents":
                Go(ShellPage.Documents);
                // OpenEvidence is called only if Navigate has already made a DocumentsView the
                // current page; otherwise the user just lands on Documents.
                if (_shell.CurrentPage is DocumentsView dv && row.RecordId != Guid.Empty) dv.OpenEvidence(row.RecordId);
                break;
            default: Go(ShellPage.Assessments); break;
        }
    }
}
