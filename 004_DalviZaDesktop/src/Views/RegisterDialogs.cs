/*
 * Four modal forms built on RegisterDialogBase, each collecting one register entry: a recurring
 * schedule, an incident report, a potency test or a set of training dates. Each class lays out its
 * controls in BuildBody. In OnSave it checks the input where needed, writes any problem into the
 * supplied message block and returns false, or copies the values into public fields and returns
 * true. Until a save succeeds, those fields keep their initializer defaults. The potency form
 * reads the staff list from App.Workspace and maps the chosen list position back to a staff Id.
 */
using Avalonia.Controls;
using DalviZa.Domain.Entities;

namespace DalviZa.Desktop.Views;

/// <summary>Recurring schedule definition.</summary>
public sealed class ScheduleDialog : RegisterDialogBase
{
    private readonly TextBox _title = new()
    { Watermark = "e.g. Fridge temperature checks, cleaning log" };
    private readonly TextBox _details = new()
    { Watermark = "Carried onto every occurrence", AcceptsReturn = true, MinHeight = 60, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Index 2 is "Monthly", which matches the Cadence field default. The item order matters
    /// because OnSave maps indexes to RecurrenceCadence values, and index 5 means custom days.
    /// </summary>
    private readonly ComboBox _cadence = new()
    { SelectedIndex = 2, MinWidth = 170, ItemsSource = new[] { "Weekly", "Fortnightly", "Monthly", "Quarterly", "Yearly", "Custom days" } };
    /// <summary>
    /// This box is shown for every cadence, but its text is only read when the cadence index is 5.
    /// </summary>
    private readonly TextBox _custom = new() { Text = "30", MinWidth = 90 };
    private readonly DatePicker _anchor = new() { SelectedDate = DateTimeOffset.Now };

    /// <summary>
    /// These result fields keep their defaults until OnSave succeeds, so a reader before then sees
    /// an empty title and today's date.
    /// </summary>
    public string TitleText = "";
    public string Details = "";
    public RecurrenceCadence Cadence = RecurrenceCadence.Monthly;
    public int CustomDays = 30;
    public DateOnly Anchor = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// This stays Guid.Empty until a successful save sets it from the current session.
    /// </summary>
    public Guid AssignedTo;

    /// <summary>
    /// 640 is passed to RegisterDialogBase along with the title, so the first-due date fits beside
    /// the cadence.
    /// </summary>
    public ScheduleDialog() : base("New recurring schedule", 640) { }

    protected override Control BuildBody()
    {
        var outer = new StackPanel { Spacing = 12 };
        outer.Children.Add(Ui.FormField("SCHEDULE TITLE", _title));
        outer.Children.Add(Ui.FormField("WHAT TO DO EACH TIME", _details));
        // Cadence, custom days and first due sit on one horizontal row, which is why the dialog
        // needs the wider 640 size.
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(Ui.FormField("CADENCE", _cadence));
        row.Children.Add(Ui.FormField("CUSTOM DAYS", _custom));
        row.Children.Add(Ui.FormField("FIRST DUE", _anchor));
        outer.Children.Add(row);
        outer.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Occurrence dates keep the anchor day through shorter months (31 Jan monthly → 28/29 Feb → 31 Mar). "
                 + "The task is assigned to you; reassign in Tasks. Generation is idempotent: reopening the app never duplicates."
        });
        return outer;
    }

    protected override bool OnSave(TextBlock message)
    {
        // The title is checked first, so a blank title and a bad interval together report only the
        // title message.
        if (string.IsNullOrWhiteSpace(_title.Text)) { message.Text = "The schedule needs a title."; return false; }
        int custom = 0;
        // The interval is validated only for "Custom days". For example, "0" or "abc" is rejected
        // and "14" is accepted. For any other cadence the custom text is ignored even if it is
        // invalid.
        if (_cadence.SelectedIndex == 5 && (!int.TryParse(_custom.Text, out custom) || custom < 1))
        {
            message.Text = "Custom cadence needs an interval of at least 1 day."; return false;
        }
        // This cannot be null here, because the whitespace check above returned on null.
        TitleText = _title.Text!;
        Details = _details.Text ?? "";
        // The mapping is 0 Weekly, 1 Fortnightly, 3 Quarterly, 4 PerAnnum (shown as "Yearly") and
        // 5 CustomDays. Index 2, and any other value including -1 for no selection, falls through
        // to Monthly.
        Cadence = _cadence.SelectedIndex switch
        {
            0 => RecurrenceCadence.Weekly, 1 => RecurrenceCadence.Fortnightly, 3 => RecurrenceCadence.Quarterly,
            4 => RecurrenceCadence.PerAnnum, 5 => RecurrenceCadence.CustomDays, _ => RecurrenceCadence.Monthly
        };
        // The text is parsed again because the earlier parse ran only inside the condition.
        // Validation already guaranteed a value of at least 1. For other cadences CustomDays keeps
        // its prior value, initially 30.
        if (Cadence == RecurrenceCadence.CustomDays) { int.TryParse(_custom.Text, out var c); CustomDays = Math.Max(1, c); }
        // A cleared picker leaves Anchor at today's date. DateTimeOffset.DateTime keeps the
        // picker's clock date, and FromDateTime drops the time.
        if (_anchor.SelectedDate is { } a) Anchor = DateOnly.FromDateTime(a.DateTime);
        // The person saving becomes the assignee, as the help text states.
        AssignedTo = App.Session.UserId;
        return true;
    }
}

/// <summary>Incident report. Severity is free text.</summary>
public sealed class IncidentDialog : RegisterDialogBase
{
    private readonly DatePicker _date = new() { SelectedDate = DateTimeOffset.Now };
    private readonly TextBox _severity = new() { Watermark = "Severity, free text. The register does not invent a taxonomy." };
    private readonly TextBox _desc = new()
    { Watermark = "Describe what happened as it occurred", AcceptsReturn = true, MinHeight = 90, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBox _action = new()
    { Watermark = "Optional now (required to close)", AcceptsReturn = true, MinHeight = 60, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    public DateOnly Date = DateOnly.FromDateTime(DateTime.Today);
    public string Severity = "";
    public string Description = "";
    public string ImmediateAction = "";

    public IncidentDialog() : base("Report incident", 560) { }

    protected override Control BuildBody()
    {
        var o = new StackPanel { Spacing = 12 };
        // The date sits alone in a horizontal row, so it takes its own width rather than the full
        // dialog width.
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(Ui.FormField("DATE", _date));
        o.Children.Add(row);
        o.Children.Add(Ui.FormField("SEVERITY (FREE TEXT)", _severity));
        o.Children.Add(Ui.FormField("WHAT HAPPENED", _desc));
        o.Children.Add(Ui.FormField("IMMEDIATE ACTION TAKEN", _action));
        o.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "The record links to requirement 1.1.2.4 (incidents reported to a person responsible). Closing requires a corrective action."
        });
        return o;
    }

    protected override bool OnSave(TextBlock message)
    {
        // Only the description is required. A blank severity or action is stored as an empty
        // string.
        if (string.IsNullOrWhiteSpace(_desc.Text)) { message.Text = "Describe the incident; the register is the evidence that reporting happened."; return false; }
        // If the picker is cleared, Date keeps today's date from its initializer.
        if (_date.SelectedDate is { } d) Date = DateOnly.FromDateTime(d.DateTime);
        Severity = _severity.Text ?? "";
        Description = _desc.Text!;
        ImmediateAction = _action.Text ?? "";
        return true;
    }
}

/// <summary>Potency testing record for one person, drug and dosage form.</summary>
public sealed class PotencyDialog : RegisterDialogBase
{
    private readonly ComboBox _staff = new() { MinWidth = 240 };
    private readonly ComboBox _role = new()
    { SelectedIndex = 0, MinWidth = 220, ItemsSource = new[] { "Compounding technician", "Compounding pharmacist" } };
    private readonly TextBox _drug = new() { Watermark = "Drug tested (e.g. hydrocortisone)" };
    private readonly TextBox _form = new() { Watermark = "Dosage form (e.g. cream, suspension, ointment)" };
    private readonly DatePicker _date = new() { SelectedDate = DateTimeOffset.Now };
    private readonly TextBox _outcome = new() { Watermark = "pass, fail + what was done" };
    /// <summary>
    /// This holds the staff in the same order as the combo items, so _staff.SelectedIndex indexes
    /// straight into it.
    /// </summary>
    private List<StaffMember>? _staffMembers;

    public Guid StaffId;
    public string Role = "Compounding technician";
    public string Drug = "";
    public string Form = "";
    public string Outcome = "";
    public DateOnly TestedOn = DateOnly.FromDateTime(DateTime.Today);

    public PotencyDialog() : base("Record potency testing", 660) { }

    protected override Control BuildBody()
    {
        // Staff are re-read each time the body is built, and the order of this list defines the
        // index-to-Id mapping.
        _staffMembers = App.Workspace.Staff().ToList();
        _staff.ItemsSource = _staffMembers.Select(s => s.Name).ToList();
        var o = new StackPanel { Spacing = 12 };
        var staffRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        staffRow.Children.Add(Ui.FormField("PERSON", _staff));
        staffRow.Children.Add(Ui.FormField("ROLE", _role));
        o.Children.Add(staffRow);
        var detailRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        detailRow.Children.Add(Ui.FormField("DRUG", _drug));
        detailRow.Children.Add(Ui.FormField("DOSAGE FORM", _form));
        o.Children.Add(detailRow);
        o.Children.Add(Ui.FormField("TESTED ON", _date));
        o.Children.Add(Ui.FormField("OUTCOME / ACTION", _outcome));
        o.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Add staff first under People & training. The cadence interpretation stays open (ISSUE-POTENCY): "
                 + "the app tracks per-person coverage; two different drugs across two different dosage forms per year "
                 + "is the conservative planning reading, not a settled rule."
        });
        return o;
    }

    protected override bool OnSave(TextBlock message)
    {
        // If BuildBody has not run, the list is loaded here so the index mapping below still has
        // data.
        if (_staffMembers is null)
        {
            _staffMembers = App.Workspace.Staff().ToList();
            _staff.ItemsSource = _staffMembers.Select(s => s.Name).ToList();
        }
        var staff = _staffMembers;
        // With staff present but no person picked, the first person is chosen. For example, with
        // three staff and nothing selected, the test is recorded against staff[0].
        if (_staff.SelectedIndex < 0 && staff.Count > 0) _staff.SelectedIndex = 0;
        // This can only be reached when the staff list is empty.
        if (_staff.SelectedIndex < 0) { message.Text = "No staff recorded yet; add people under People & training first."; return false; }
        if (string.IsNullOrWhiteSpace(_drug.Text) || string.IsNullOrWhiteSpace(_form.Text))
        {
            message.Text = "Record WHICH drug and WHICH dosage form were tested."; return false;
        }
        // The combo position selects the matching entry in the cached list, whose Id is stored.
        StaffId = staff[_staff.SelectedIndex].Id;
        // If no role is selected, the previous Role value is kept, initially "Compounding
        // technician".
        Role = _role.SelectedItem as string ?? Role;
        Drug = _drug.Text!;
        Form = _form.Text!;
        if (_date.SelectedDate is { } d) TestedOn = DateOnly.FromDateTime(d.DateTime);
        Outcome = _outcome.Text ?? "";
        return true;
    }
}

/// <summary>S2/S3 training evidence. Any subset of the three dates can be recorded.</summary>
public sealed class TrainingDialog : RegisterDialogBase
{
    /// <summary>
    /// Unlike the other dialogs, these pickers start with no date, so the user fills only the dates
    /// they hold.
    /// </summary>
    private readonly DatePicker _supply = new();
    private readonly DatePicker _initial = new();
    private readonly DatePicker _refresher = new();

    public DateOnly? FirstSupply;
    public DateOnly? Initial;
    public DateOnly? Refresher;

    public TrainingDialog() : base("Record S2/S3 training", 560) { }

    protected override Control BuildBody()
    {
        var o = new StackPanel { Spacing = 12 };
        o.Children.Add(Ui.FormField("FIRST SCHEDULE 2/3 SUPPLY DATE", _supply));
        o.Children.Add(Ui.FormField("INITIAL TRAINING COMPLETED", _initial));
        o.Children.Add(Ui.FormField("REFRESHER COMPLETED", _refresher));
        o.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Fill only dates you hold evidence for; a picker left untouched keeps its current value. Status lines update immediately."
        });
        return o;
    }

    protected override bool OnSave(TextBlock message)
    {
        // Every field is reassigned on each save, so a picker with no date yields null. The .Date
        // call strips the time part before conversion.
        FirstSupply = _supply.SelectedDate is { } a ? DateOnly.FromDateTime(a.DateTime.Date) : null;
        Initial = _initial.SelectedDate is { } b ? DateOnly.FromDateTime(b.DateTime.Date) : null;
        Refresher = _refresher.SelectedDate is { } c ? DateOnly.FromDateTime(c.DateTime.Date) : null;
        // There is no validation, so saving an untouched form returns true with all three dates
        // null.
        return true;
    }
}
