/*
 * Builds a page of six operational registers (recurring schedules, equipment, incidents,
 * suppliers, recalls, potency coverage), of which only one is visible at a time. Build creates
 * each section in a fixed order, and that order is recorded three times by index: in _sections, in
 * _regButtons through the label array, and in _headerCounts through HeaderTrailing. SetRegister
 * and UpdateHeaderCounts depend on those indexes lining up. Load is the single refresh path: it
 * triggers recurring generation, rebuilds every grid from App.Workspace, then updates the empty
 * hints and header counts. Every action reports through the shared result bar and then calls Load.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Services;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Registers hub: the operational registers (recurring schedules, equipment, incidents,
/// compounding suppliers, product recalls and potency coverage). Schedules generate ordinary tasks on open,
/// the equipment register drives calibration schedules, and incidents link to the reporting requirement (1.1.2.4).
/// </summary>
public class RegistersView : UserControl
{
    /// <summary>
    /// Columns are added by hand in each section builder and bound by nameof to the row record
    /// properties. Every grid is read-only because edits go through the action buttons.
    /// </summary>
    private readonly DataGrid _defs = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 34 };
    private readonly DataGrid _equipment = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 34 };
    private readonly DataGrid _incidents = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 34 };
    private readonly DataGrid _suppliers = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 32 };
    private readonly DataGrid _recalls = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 32 };
    private readonly DataGrid _potency = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 32 };
    /// <summary>
    /// Created in the constructor before Build because PotencySection places it in the layout. Load
    /// replaces its text with the coverage reading on every refresh.
    /// </summary>
    private readonly TextBlock _potencyNote;
    /// <summary>
    /// Shared notice area for every register's action results, placed above the switch so messages
    /// show whichever pane is open.
    /// </summary>
    private readonly NoticeHost _resultBar = new();
    /// <summary>
    /// Assigned by the section builders during Build. The null! means Load or Refresh would throw
    /// if called before Build.
    /// </summary>
    private OneLineHost _defsHost = null!, _equipmentHost = null!, _incidentsHost = null!,
        _suppliersHost = null!, _recallsHost = null!, _potencyHost = null!;

    /// <summary>
    /// Index k here matches _registerLabels[k] and _regButtons[k]; Build appends sections in the
    /// same order as the labels.
    /// </summary>
    private readonly List<Control> _sections = new();
    private readonly List<Button> _regButtons = new();
    /// <summary>
    /// Filled by HeaderTrailing in Build order. UpdateHeaderCounts pairs entry i with grid i of a
    /// fixed array, so each section must call HeaderTrailing exactly once, in that array's order.
    /// </summary>
    private readonly List<(TextBlock Count, string Noun)> _headerCounts = new();

    /// <summary>
    /// The order matters. The note must exist before Build, Build must fill the hosts and sections
    /// before Load uses them, and SetRegister(0) then hides every pane but Schedules.
    /// </summary>
    public RegistersView()
    {
        // Wrapped small text so a long coverage reading flows under the potency grid instead of
        // widening the page.
        _potencyNote = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };
        Content = Build();
        Load();
        SetRegister(0);
    }

    /// <summary>
    /// The order must match the section order in Build: label k selects _sections[k].
    /// </summary>
    private static readonly string[] _registerLabels =
        { "Schedules", "Equipment", "Incidents", "Suppliers", "Recalls", "Potency" };

    /// <summary>
    /// Index of the visible register; only SetRegister writes it.
    /// </summary>
    private int _segment;

    /// <summary>A segmented switch with one cell per register, separated by thin dividers.</summary>
    private Control SegmentedRegisterSwitch()
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(6), BorderBrush = Ui.Br("Brush.ControlBorder"), BorderThickness = new Thickness(1),
            Background = Ui.Br("Brush.Surface"), Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left,
        };
        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        // One cell per label. A divider precedes every cell except the first, so six labels give
        // six buttons and five dividers.
        for (int i = 0; i < _registerLabels.Length; i++)
        {
            if (i > 0)
                cells.Children.Add(new Border
                {
                    Width = 1, Margin = new Thickness(1, 5), VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Ui.Br("Brush.Divider"),
                });
            // Copies the loop variable for the closure. Capturing i directly would give every
            // handler the final value 6, and SetRegister(6) would hide all panes.
            int index = i;
            var cell = new Button
            {
                Height = 24, FontSize = 12, FontWeight = FontWeight.Medium, Padding = new Thickness(9, 0),
                Content = _registerLabels[i],
            };
            cell.Classes.Add("segcell");
            cell.Click += (_, _) => SetRegister(index);
            // The button's position in _regButtons equals its label index, which SetRegister
            // relies on.
            _regButtons.Add(cell);
            cells.Children.Add(cell);
        }
        frame.Child = cells;
        return frame;
    }

    /// <summary>Selects one register pane and marks its segmented cell, so a long page reads one section at a time.</summary>
    private void SetRegister(int i)
    {
        // Marks the chosen cell with the "on" class and strips it from the rest. An out-of-range
        // index highlights nothing.
        _segment = i;
        for (int k = 0; k < _regButtons.Count; k++)
            if (k == _segment) _regButtons[k].Classes.Add("on");
            else _regButtons[k].Classes.Remove("on");
        // Exactly one pane stays visible for a valid index. Any other value hides them all.
        for (int k = 0; k < _sections.Count; k++) _sections[k].IsVisible = k == _segment;
    }

    // One-line grid host: a height-capped scroll area around the grid, with a quiet hint shown only when empty.
    private sealed record OneLineHost(Control Scroll, Control Empty, Panel Panel)
    {
        /// <summary>
        /// Shows the scroll area when there are rows and the hint when there are none; exactly one
        /// of the two is visible after each call.
        /// </summary>
        public void Refresh(int rowCount) { Scroll.IsVisible = rowCount > 0; Empty.IsVisible = rowCount == 0; }
    }

    /// <summary>
    /// Wraps a grid and its empty hint in one Panel so they share the same cell. Until the first
    /// Refresh the hint is hidden and the grid is shown.
    /// </summary>
    private static OneLineHost Host(DataGrid grid, string line)
    {
        // Quiet state: a muted dot marks the empty state as quiet, not broken.
        var empty = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 6), IsVisible = false };
        empty.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            { Width = 6, Height = 6, Fill = Ui.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center });
        empty.Children.Add(new TextBlock
        {
            Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"),
            Text = line, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        // Caps the grid at 420 pixels tall; beyond that a vertical scroll bar appears inside the
        // section rather than stretching the page.
        var scroll = new ScrollViewer
        {
            Content = grid, MaxHeight = 420,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        return new OneLineHost(scroll, empty, new Panel { Children = { scroll, empty } });
    }

    private Control Build()
    {
        // Centred column capped at 1040 wide; the outer ScrollViewer at the end scrolls the whole
        // page.
        var root = new StackPanel { Margin = new Thickness(32, 28), Spacing = 12, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Center };
        root.Children.Add(Ui.PageTitle(ShellPage.Registers, "Recurring obligations, the equipment register and the incident register.",
            "Schedules materialise as ordinary tasks with due dates; missed occurrences stay visible until " +
            "someone does them, and generation never duplicates. Equipment calibration dates automatically get " +
            "a monthly check schedule."));
        root.Children.Add(_resultBar);
        root.Children.Add(SegmentedRegisterSwitch());
        // These six lines fix the section indexes. Reordering them without reordering
        // _registerLabels and the grid array in UpdateHeaderCounts would misalign panes and
        // counts.
        var sRec = RecurringSection(); root.Children.Add(sRec); _sections.Add(sRec);
        var sEq = EquipmentSection(); root.Children.Add(sEq); _sections.Add(sEq);
        var sInc = IncidentSection(); root.Children.Add(sInc); _sections.Add(sInc);
        var sSup = SuppliersSection(); root.Children.Add(sSup); _sections.Add(sSup);
        var sRcl = RecallsSection(); root.Children.Add(sRcl); _sections.Add(sRcl);
        var sPot = PotencySection(); root.Children.Add(sPot); _sections.Add(sPot);
        return new ScrollViewer { Content = root };
    }

    // ---------- Recurring schedules ----------

    private Control RecurringSection()
    {
        // Binding by nameof keeps the column in step if a DefRow property is renamed.
        _defs.Columns.Add(Ui.Col("Schedule", nameof(DefRow.Title), 340));
        _defs.Columns.Add(Ui.Col("Cadence", nameof(DefRow.Cadence), 100));
        _defs.Columns.Add(Ui.Col("From", nameof(DefRow.Anchor), 110));
        _defs.Columns.Add(Ui.Col("Owner", nameof(DefRow.Owner), 150));
        _defs.Columns.Add(Ui.Col("Equipment", nameof(DefRow.EquipmentName), 180));
        _defs.Columns.Add(Ui.Col("Status", nameof(DefRow.Status), 90));
        Ui.Ax(_defs, "Recurring schedules", "Pause, resume or generate occurrences for recurring work");
        _defsHost = Host(_defs, "No recurring schedules yet. Add schedule… creates the first; occurrences appear as ordinary tasks with due dates.");
        // Pause and Resume share ToggleDef and differ only in the active flag passed.
        var actions = Strip(
            Ui.Btn("Pause").With(b => b.Click += (_, _) => ToggleDef(false)),
            Ui.Btn("Resume").With(b => b.Click += (_, _) => ToggleDef(true)));
        // The action strip appears only while a schedule row is selected.
        _defs.SelectionChanged += (_, _) => actions.IsVisible = _defs.SelectedItem is not null;
        // This HeaderTrailing call is the first, so its count pairs with _defs. Add schedule
        // reloads after the dialog whether or not anything was created.
        return Ui.Section("Recurring schedules",
            Ui.Col(10, _defsHost.Panel, actions),
            HeaderTrailing("schedules",
                Ui.Btn("Generate occurrences").With(b => b.Click += (_, _) => GenerateOccurrences()),
                Ui.Btn("Add schedule…").With(b => b.Click += async (_, _) => { await NewScheduleAsync(); Load(); })), 16);
    }

    private void GenerateOccurrences()
    {
        // Returns how many occurrences were created. A positive count gives an Ok notice, for
        // example 3 gives "3 occurrence(s) generated…"; zero gives an Info notice.
        var n = App.Workspace.GenerateRecurringOccurrences(null, App.Session);
        _resultBar.Show(n > 0 ? NoticeTone.Ok : NoticeTone.Info,
            n > 0 ? $"{n} occurrence(s) generated (idempotent: reopening never duplicates)." : "Nothing new to generate.");
        // Reload so new occurrences and any changed schedule state show in the grids.
        Load();
    }

    /// <summary>
    /// Section header trailing: a muted row count for the register followed by its buttons,
    /// all vertically centred in one horizontal row.
    /// </summary>
    private Control HeaderTrailing(string noun, params Control[] buttons)
    {
        // Starts empty; UpdateHeaderCounts fills it after each Load.
        var count = new TextBlock { Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center };
        // Registration order here decides which grid's count this text block shows.
        _headerCounts.Add((count, noun));
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { count } };
        foreach (var b in buttons)
        {
            // Each button is forced to vertical centre so buttons of different heights line up
            // with the count text.
            b.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(b);
        }
        return panel;
    }

    private StackPanel Strip(params Control[] actions)
    {
        // Actions sit in a WrapPanel with an 8-pixel right margin each, so narrow widths wrap them
        // onto new rows.
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var a in actions) { a.Margin = new Thickness(0, 0, 8, 0); a.VerticalAlignment = VerticalAlignment.Center; wrap.Children.Add(a); }
        // Returns the outer StackPanel so callers can append extra controls below the wrap row, as
        // the equipment section does with its More… button.
        var panel = new StackPanel { Children = { wrap }, IsVisible = false };  // shown on row selection
        return panel;
    }

    /// <summary>
    /// All display columns are preformatted strings built in Load; Id is carried so actions can
    /// target the selected record.
    /// </summary>
    public record DefRow(System.Guid Id, string Title, string Cadence, string Anchor,
        string Owner, string EquipmentName, string Status);

    // ---------- Equipment ----------

    private Control EquipmentSection()
    {
        _equipment.Columns.Add(Ui.Col("Name", nameof(EqRow.Name), 260));
        _equipment.Columns.Add(Ui.Col("Model", nameof(EqRow.Model), 150));
        _equipment.Columns.Add(Ui.Col("Serial", nameof(EqRow.Serial), 140));
        _equipment.Columns.Add(Ui.Col("Location", nameof(EqRow.Location), 160));
        _equipment.Columns.Add(Ui.Col("State", nameof(EqRow.State), 110));
        _equipment.Columns.Add(Ui.Col("Calibration due", nameof(EqRow.Calibration), 130));
        Ui.Ax(_equipment, "Equipment register", "Calibration dates and service state for each instrument");
        _equipmentHost = Host(_equipment, "No equipment recorded. Add equipment…; calibration dates create their monthly check schedules.");
        // State changes pass literal state names straight to SetEquipmentState; the same strings
        // appear in the success message.
        var strip = Strip(
            Ui.Btn("Set calibration due…").With(b => b.Click += async (_, _) => await CalibrationAsync()),
            Ui.Btn("Send to maintenance").With(b => b.Click += (_, _) => SetState("Maintenance")),
            Ui.Btn("Back in service").With(b => b.Click += (_, _) => SetState("InService")));
        // Retire sits in a More… flyout: it takes the instrument out of service and deserves to be a step further from the one-click actions.
        var more = new Button { Classes = { "ghost" }, MinWidth = 32, Content = "…" };
        // Gives the bare "…" button a stable automation id, since its content alone does not
        // identify it.
        AutomationProperties.SetAutomationId(more, "EquipmentMoreMenu");
        var retire = new MenuItem { Header = "Retire…" };
        // Retire runs only after the confirmation returns true. Declining leaves the instrument's
        // state untouched.
        retire.Click += async (_, _) =>
        {
            // The flyout closes on click; confirm the register decision for the selected instrument.
            if (!await Dialogs.Confirm(this, "Retire",
                    "Retire this equipment? Retired instruments stop contributing to readiness until brought back into service."))
                return;
            SetState("Retired");
        };
        more.Flyout = new Flyout { Content = new StackPanel { Children = { retire } } };
        // Added to the StackPanel, not the WrapPanel, so the More… button sits on its own row
        // below the one-click actions.
        strip.Children.Add(more);
        // Action strip hides until an instrument is selected.
        _equipment.SelectionChanged += (_, _) => strip.IsVisible = _equipment.SelectedItem is not null;
        return Ui.Section("Equipment register",
            Ui.Col(10, _equipmentHost.Panel, strip),
            HeaderTrailing("instruments",
                Ui.Btn("Add equipment…").With(b => b.Click += async (_, _) => await AddEquipmentAsync())), 16);
    }

    /// <summary>
    /// Calibration holds the formatted due date, or "—" when none is set.
    /// </summary>
    public record EqRow(System.Guid Id, string Name, string Model, string Serial,
        string Location, string State, string Calibration);

    private async Task AddEquipmentAsync()
    {
        // A null or blank name cancels the whole add. The later prompts coerce null to "", so
        // cancelling any of them still adds the equipment with that field empty.
        var name = await Dialogs.Prompt(this, "Equipment name", "Name", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var model = await Dialogs.Prompt(this, "Model", "Model", "") ?? "";
        var serial = await Dialogs.Prompt(this, "Serial number", "Serial", "") ?? "";
        var location = await Dialogs.Prompt(this, "Location in the pharmacy", "Location", "") ?? "";
        // The fifth argument is passed as an empty string.
        var r = App.Workspace.AddEquipment(name, model, serial, location, "", App.Session);
        // Shows the success text when r.Ok is true, otherwise the workspace's error.
        _resultBar.Show(r.Ok, "Equipment added to the register.", r.Error);
        Load();
    }

    private async Task CalibrationAsync()
    {
        // Without a selected EqRow, nothing is prompted and an Info notice asks for a selection.
        if (_equipment.SelectedItem is not EqRow row) { _resultBar.Show(NoticeTone.Info, "Select equipment first."); return; }
        // Only the date from the returned tuple is used; a null date returns without recording
        // anything.
        var (_, date) = await Dialogs.PromptDate(this, "Calibration due · " + row.Name, "Due date", true);
        if (date is null) return;
        var r = App.Workspace.SetCalibrationDue(row.Id, date.Value, App.Session);
        // The success text relies on the workspace creating the monthly check schedule as part of
        // SetCalibrationDue.
        _resultBar.Show(r.Ok, "Calibration date recorded; a monthly check schedule now exists for this equipment.", r.Error);
        Load();
    }

    private void SetState(string state)
    {
        // Same selection guard as CalibrationAsync; every equipment action acts on the selected
        // row's Id.
        if (_equipment.SelectedItem is not EqRow row) { _resultBar.Show(NoticeTone.Info, "Select equipment first."); return; }
        var r = App.Workspace.SetEquipmentState(row.Id, state, App.Session);
        _resultBar.Show(r.Ok, $"Equipment marked {state}.", r.Error);
        Load();
    }

    // ---------- Incidents ----------

    private Control IncidentSection()
    {
        // Date shows DateLabel, which Load formats in local time.
        _incidents.Columns.Add(Ui.Col("Date", nameof(IncRow.DateLabel), 110));
        _incidents.Columns.Add(Ui.Col("Severity", nameof(IncRow.Severity), 90));
        _incidents.Columns.Add(Ui.Col("Description", nameof(IncRow.Description), 360));
        _incidents.Columns.Add(Ui.Col("State", nameof(IncRow.State), 90));
        _incidents.Columns.Add(Ui.Col("Corrective action", nameof(IncRow.Action), 280));
        _incidents.Columns.Add(Ui.Col("Reported by", nameof(IncRow.By), 120));
        Ui.Ax(_incidents, "Incident register", "Reported incidents with their corrective actions");
        _incidentsHost = Host(_incidents, "No incidents recorded. Report incident… links each to the reporting requirement 1.1.2.4.");
        var strip = Strip(
            Ui.Btn("Close with corrective action…").With(b => b.Click += async (_, _) => await CloseIncidentAsync()));
        // The close action appears only while an incident is selected.
        _incidents.SelectionChanged += (_, _) => strip.IsVisible = _incidents.SelectedItem is not null;
        return Ui.Section("Incident register",
            Ui.Col(10, _incidentsHost.Panel, strip, new TextBlock
            {
                Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
                Text = "Incidents link to requirement 1.1.2.4 (reporting to a person responsible) so the " +
                       "register is reachable from the clause. An incident cannot close without a recorded corrective action.",
            }),
            HeaderTrailing("incidents",
                Ui.Btn("Report incident…").With(b => b.Click += async (_, _) => await ReportIncidentAsync())), 16);
    }

    /// <summary>
    /// By holds the reporter's display name as stored, not a user id.
    /// </summary>
    public record IncRow(System.Guid Id, string DateLabel, string Severity, string Description,
        string State, string Action, string By);

    // ---------- Compounding supporting registers (2.2.3.3 / 2.2.4.1 / 2.3.x) ----------

    private Control SuppliersSection()
    {
        // Reviewed shows the last review date, or "—" when the supplier has never been reviewed.
        _suppliers.Columns.Add(Ui.Col("Supplier", nameof(SupRow.Name), 240));
        _suppliers.Columns.Add(Ui.Col("Supplies", nameof(SupRow.Supplies), 300));
        _suppliers.Columns.Add(Ui.Col("Registration note", nameof(SupRow.Note), 280));
        _suppliers.Columns.Add(Ui.Col("Last reviewed", nameof(SupRow.Reviewed), 120));
        Ui.Ax(_suppliers, "Registered suppliers", "Compounding suppliers and registration review dates");
        _suppliersHost = Host(_suppliers, "No suppliers recorded. Add supplier… with the registration detail you verified.");
        var strip = Strip(
            Ui.Btn("Mark reviewed today").With(b => b.Click += (_, _) =>
            {
                // Records today's local date as the review date for the selected supplier; the
                // second argument is passed as null.
                if (_suppliers.SelectedItem is not SupRow row) { _resultBar.Show(NoticeTone.Info, "Select a supplier first."); return; }
                var r = App.Workspace.SetSupplierReviewed(row.Id, null, DateOnly.FromDateTime(DateTime.Today), App.Session);
                _resultBar.Show(r.Ok, "Supplier review date recorded.", r.Error); Load();
            }));
        // The review button appears only while a supplier is selected.
        _suppliers.SelectionChanged += (_, _) => strip.IsVisible = _suppliers.SelectedItem is not null;
        return Ui.Section("Compounding · registered suppliers",
            Ui.Col(10, _suppliersHost.Panel, strip),
            HeaderTrailing("suppliers",
                Ui.Btn("Add supplier…").With(b => b.Click += async (_, _) =>
                {
                    // The supplier name is required: null or blank stops here, while the other two
                    // answers default to "".
                    var name = await Dialogs.Prompt(this, "Add supplier", "Supplier name", ""); if (string.IsNullOrWhiteSpace(name)) return;
                    var supplies = await Dialogs.Prompt(this, "Add supplier", "What you buy from them", "") ?? "";
                    var note = await Dialogs.Prompt(this, "Add supplier", "Registration/licence note you verified", "") ?? "";
                    var r = App.Workspace.AddSupplier(name, supplies, note, App.Session);
                    _resultBar.Show(r.Ok, "Supplier added (2.2.3.3 sourcing register).", r.Error); Load();
                })), 16);
    }
    public record SupRow(System.Guid Id, string Name, string Supplies, string Note, string Reviewed);

    private Control RecallsSection()
    {
        _recalls.Columns.Add(Ui.Col("Product", nameof(RecRow.Product), 280));
        _recalls.Columns.Add(Ui.Col("Batch", nameof(RecRow.Batch), 140));
        _recalls.Columns.Add(Ui.Col("Received", nameof(RecRow.Received), 110));
        _recalls.Columns.Add(Ui.Col("Action taken", nameof(RecRow.Action), 320));
        _recalls.Columns.Add(Ui.Col("State", nameof(RecRow.State), 80));
        Ui.Ax(_recalls, "Product recalls", "Recalls received from suppliers and the stock action taken");
        _recallsHost = Host(_recalls, "No recalls recorded. Record recall… and close each one with the stock action taken.");
        var strip = Strip(Ui.Btn("Close recall…").With(b => b.Click += async (_, _) =>
        {
            // Here r is the selected row and x is the workspace result. A cancelled prompt becomes
            // "", so an empty action still reaches CloseRecall.
            if (_recalls.SelectedItem is not RecRow r) { _resultBar.Show(NoticeTone.Info, "Select a recall first."); return; }
            var act = await Dialogs.Prompt(this, "Close recall", "What was done with the affected stock (quarantined/returned/destroyed)?", "");
            var x = App.Workspace.CloseRecall(r.Id, act ?? "", App.Session);
            _resultBar.Show(x.Ok, "Recall closed with the stock action recorded.", x.Error); Load();
        }));
        // The close action appears only while a recall is selected.
        _recalls.SelectionChanged += (_, _) => strip.IsVisible = _recalls.SelectedItem is not null;
        return Ui.Section("Compounding · product recalls",
            Ui.Col(10, _recallsHost.Panel, strip),
            HeaderTrailing("recalls",
                Ui.Btn("Record recall…").With(b => b.Click += async (_, _) =>
                {
                    // The product name is required; batch falls back to "" when that prompt is
                    // cancelled.
                    var product = await Dialogs.Prompt(this, "Record recall", "Product name", ""); if (string.IsNullOrWhiteSpace(product)) return;
                    var batch = await Dialogs.Prompt(this, "Record recall", "Batch / lot", "") ?? "";
                    // A blank date falls back to the local date today; a cancelled one records nothing.
                    var (confirmed, received) = await Dialogs.PromptDate(this, "Record recall", "Date received (blank = today)", false);
                    // A cancelled date dialog stops here, so no recall is recorded.
                    if (!confirmed) return;
                    // A confirmed but blank date (received null) is replaced by today's local
                    // date. Action starts empty, and the recall is closed later with one.
                    var r = App.Workspace.AddRecall(product, batch, received ?? DateOnly.FromDateTime(DateTime.Today), "", App.Session);
                    _resultBar.Show(r.Ok, "Recall recorded (open). Close it with the stock action once resolved.", r.Error); Load();
                })), 16);
    }
    public record RecRow(System.Guid Id, string Product, string Batch, string Received, string Action, string State);

    private Control PotencySection()
    {
        // The coverage grid has no Id column and no action strip; records are added only through
        // PotencyDialog.
        _potency.Columns.Add(Ui.Col("Person", nameof(PotRow.Name), 190));
        _potency.Columns.Add(Ui.Col("Distinct drugs this year", nameof(PotRow.Drugs), 230));
        _potency.Columns.Add(Ui.Col("Distinct dosage forms", nameof(PotRow.Forms), 190));
        _potency.Columns.Add(Ui.Col("Coverage", nameof(PotRow.Status), 420));
        Ui.Ax(_potency, "Potency testing coverage", "Per-person compounding coverage matrix");
        _potencyHost = Host(_potency, "No potency records yet. Record a potency test… per person to build the coverage matrix.");
        return Ui.Section("Compounding · potency testing coverage (per person)",
            Ui.Col(10, _potencyHost.Panel, _potencyNote),
            HeaderTrailing("people",
                Ui.Btn("Record a potency test…").With(b => b.Click += async (_, _) =>
                {
                    var dlg = new PotencyDialog();
                    // A false result from Show means the dialog was cancelled, so nothing is added
                    // and no reload runs.
                    if (!await dlg.Show(this)) return;
                    var r = App.Workspace.AddPotencyRecord(dlg.StaffId, dlg.Role, dlg.Drug, dlg.Form, dlg.TestedOn, dlg.Outcome, App.Session);
                    _resultBar.Show(r.Ok, "Potency record added to the per-person matrix.", r.Error); Load();
                })), 16);
    }
    /// <summary>
    /// No Id field, because no action targets an individual potency row.
    /// </summary>
    public record PotRow(string Name, string Drugs, string Forms, string Status);

    // ---------- Load ----------

    private void Load()
    {
        // Generate any occurrences that are due as of now, then show ordinary tasks.
        App.Workspace.GenerateRecurringOccurrences(null, App.Session);
        // Map from user id to display name for the Owner column. ToDictionary throws if ListUsers
        // returns duplicate ids.
        var users = App.Auth.ListUsers().ToDictionary(u => u.Id, u => u.DisplayName);
        var eqById = App.Workspace.Equipment().ToDictionary(e => e.Id, e => e.Name);
        // Cadence shows "every N days" for CustomDays, for example 10 gives "every 10 days";
        // otherwise it shows the enum name. Owner is "(unassigned)" for Guid.Empty and "(unknown)"
        // for an id not in users. Equipment is "" when unlinked and "?" when the linked id is not
        // found.
        _defs.ItemsSource = App.Workspace.RecurringDefs().Select(d => new DefRow(
            d.Id, d.Title,
            d.Cadence == RecurrenceCadence.CustomDays ? $"every {d.CustomDays} days" : d.Cadence.ToString(),
            d.AnchorDate.ToString("dd MMM yyyy"),
            users.GetValueOrDefault(d.AssignedToUserId, d.AssignedToUserId == Guid.Empty ? "(unassigned)" : "(unknown)"),
            d.EquipmentId is { } eq ? eqById.GetValueOrDefault(eq, "?") : "",
            d.Active ? "active" : "paused")).ToList();

        // A null calibration date shows "—" instead of a blank cell.
        _equipment.ItemsSource = App.Workspace.Equipment().Select(e => new EqRow(
            e.Id, e.Name, e.Model, e.Serial, e.Location, e.State,
            e.CalibrationDue?.ToString("dd MMM yyyy") ?? "—")).ToList();

        // The incident date is converted to local time before formatting, so the shown day follows
        // the machine's time zone.
        _incidents.ItemsSource = App.Workspace.Incidents().Select(i => new IncRow(
            i.Id, i.Date.ToLocalTime().ToString("dd MMM yyyy"),
            i.Severity, i.Description, i.State, i.CorrectiveAction, i.ReportedBy)).ToList();

        // Last-reviewed dates use the same "dd MMM yyyy" format, with "—" when absent.
        _suppliers.ItemsSource = App.Workspace.Suppliers(true).Select(s => new SupRow(
            s.Id, s.Name, s.Supplies, s.RegistrationNote, s.LastReviewed?.ToString("dd MMM yyyy") ?? "—")).ToList();
        _recalls.ItemsSource = App.Workspace.Recalls().Select(r => new RecRow(
            r.Id, r.Product, r.Batch, r.ReceivedDate.ToString("dd MMM yyyy"), r.Action, r.State)).ToList();
        var pot = App.Workspace.PotencyCoverage();
        // Drugs and forms are comma-joined, for example ["A","B"] gives "A, B". An empty list
        // gives "" and is shown as "—".
        _potency.ItemsSource = pot.People.Select(p => new PotRow(p.Name,
            string.Join(", ", p.Drugs) is { Length: > 0 } dt ? dt : "—",
            string.Join(", ", p.Forms) is { Length: > 0 } fm ? fm : "—",
            p.Coverage)).ToList();
        // The coverage summary text comes with the same PotencyCoverage result as the rows, so
        // note and grid match.
        _potencyNote.Text = pot.Reading;
        // Counts the materialised list. A null ItemsSource counts as 0, which shows the empty
        // hint.
        _defsHost.Refresh((_defs.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        _equipmentHost.Refresh((_equipment.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        _incidentsHost.Refresh((_incidents.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        _suppliersHost.Refresh((_suppliers.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        _recallsHost.Refresh((_recalls.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        _potencyHost.Refresh((_potency.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        // Runs last so the header counts reflect the item sources just assigned.
        UpdateHeaderCounts();
    }

    private void UpdateHeaderCounts()
    {
        // The order must match the HeaderTrailing calls in Build: index i here is the grid for
        // _headerCounts[i].
        var grids = new[] { _defs, _equipment, _incidents, _suppliers, _recalls, _potency };
        for (int i = 0; i < _headerCounts.Count; i++)
        {
            var n = (grids[i].ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0;
            // Zero leaves the header blank; otherwise it shows the count with its noun, for
            // example "3 instruments".
            _headerCounts[i].Count.Text = n == 0 ? "" : $"{n} {_headerCounts[i].Noun}";
        }
    }

    // ---------- Actions ----------

    private async Task NewScheduleAsync()
    {
        // A cancelled dialog returns before any workspace call or reload.
        var dlg = new ScheduleDialog();
        if (!await dlg.Show(this)) return;
        // The two nulls are passed as is; every schedule created here gets Normal priority.
        var r = App.Workspace.CreateRecurringDef(dlg.TitleText, dlg.Details, null, null,
            dlg.AssignedTo, dlg.Cadence, dlg.CustomDays, dlg.Anchor, TaskPriority.Normal, App.Session);
        _resultBar.Show(r.Ok, "Schedule created; occurrences generate on refresh, and via 'Generate occurrences now'.", r.Error);
        Load();
    }

    private void ToggleDef(bool active)
    {
        // Pause and Resume act only on a selected DefRow; otherwise an Info notice is shown.
        if (_defs.SelectedItem is not DefRow row) { _resultBar.Show(NoticeTone.Info, "Select a schedule first."); return; }
        // Sets the schedule's active flag; Load then shows it as "active" or "paused".
        var r = App.Workspace.SetRecurringDefActive(row.Id, active, App.Session);
        _resultBar.Show(r.Ok, active ? "Schedule resumed." : "Schedule paused; no further occurrences generate until resumed.", r.Error);
        Load();
    }

    private async Task ReportIncidentAsync()
    {
        var dlg = new IncidentDialog();
        if (!await dlg.Show(this)) return;
        // The reporter recorded is the current session's display name, not something entered in
        // the dialog.
        var r = App.Workspace.AddIncident(dlg.Date, dlg.Severity, dlg.Description, dlg.ImmediateAction,
            App.Session.DisplayName, App.Session);
        _resultBar.Show(r.Ok, "Incident recorded and linked to the reporting requirement.", r.Error);
        Load();
    }

    private async Task CloseIncidentAsync()
    {
        if (_incidents.SelectedItem is not IncRow row) { _resultBar.Show(NoticeTone.Info, "Select an incident first."); return; }
        // A blank or cancelled answer returns here, so closing from this view always passes a
        // non-blank corrective action.
        var action = await Dialogs.Prompt(this, "Corrective action (required to close)", "What was done so this doesn't recur?", "");
        if (string.IsNullOrWhiteSpace(action)) return;
        // The new state is the literal "Closed", sent with the corrective action text.
        var r = App.Workspace.SetIncidentState(row.Id, "Closed", action, App.Session);
        _resultBar.Show(r.Ok, "Incident closed with corrective action recorded.", r.Error);
        Load();
    }

}
