/*
 * Builds the staff register page: one read-only grid of staff with their Schedule 2/3 training
 * status and one of version-tied policy acknowledgements. The constructor runs Build to lay out
 * both grids, their empty-state lines and the action buttons, then Load fills the grids from
 * App.Workspace, judging training status through TrainingRules against today's date. Each action
 * gathers input through dialogs, calls a workspace method with App.Session, reports the outcome in
 * the notice bar and then calls Load again so both grids are rebuilt from stored data. Load
 * depends on the hosts that Build assigns, so Build must run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Domain.Services;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Workforce register: the pharmacy's staff roll-call with each person's S2/S3 training
/// position, plus version-tied policy acknowledgements.
/// </summary>
public class PeopleView : UserControl
{
    /// <summary>
    /// A flat display row. Id is kept so that the training and acknowledgement actions can pass the
    /// selected person back to the workspace, and the date and status columns hold text that is
    /// already formatted.
    /// </summary>
    public record StaffRow(Guid Id, string Name, string Role, string FirstSupply, string InitialStatus, string RefresherStatus);

    /// <summary>Policy acknowledgements: version-tied, exactly as policy requires.</summary>
    public record AckRow(string Staff, string Policy, string Version, string On);

    private sealed record TableHost(Control Table, Control Empty, Panel Panel)
    {
        public void Refresh(int rowCount)
        {
            Table.IsVisible = rowCount > 0;
            Empty.IsVisible = rowCount == 0;
        }
    }

    /// <summary>
    /// Pairs a grid's scroller with its empty-state line inside one Panel. Refresh shows exactly
    /// one of the two: 0 rows shows only the empty line, and 3 rows shows only the scroller.
    /// </summary>
    private sealed record OneLineHost(Control Scroll, Control Empty, Panel Panel)
    {
        public void Refresh(int rowCount)
        {
            Scroll.IsVisible = rowCount > 0;
            Empty.IsVisible = rowCount == 0;
        }
    }

    /// <summary>
    /// Because AutoGenerateColumns is off, every column is defined in Build, and each binding path
    /// there must match a record property name exactly.
    /// </summary>
    private readonly DataGrid _staff = new() { AutoGenerateColumns = false, IsReadOnly = true };
    private readonly DataGrid _acks = new() { AutoGenerateColumns = false, IsReadOnly = true, RowHeight = 34 };
    /// <summary>
    /// Shows the outcome of each action and sits at the foot of the page, below both sections.
    /// </summary>
    private readonly NoticeHost _resultBar = new();

    /// <summary>
    /// Declared with null! because Build assigns these hosts, and the constructor runs Build before
    /// Load reads them.
    /// </summary>
    private OneLineHost _staffHost = null!;
    private OneLineHost _acksHost = null!;
    /// <summary>
    /// The empty state is a muted dot beside wrapped text, hidden until Refresh runs. The grid goes
    /// inside a ScrollViewer capped at 420 height so a long register scrolls within its section.
    /// Both children share one Panel and overlap, so visibility alone decides which one is seen.
    /// </summary>
    private static OneLineHost Host(DataGrid grid, string line)
    {
        var empty = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 6), IsVisible = false };
        empty.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, Fill = Ui.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center });
        empty.Children.Add(new TextBlock { Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"), Text = line, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var scroll = new ScrollViewer { Content = grid, MaxHeight = 420, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var panel = new Avalonia.Controls.Panel();
        panel.Children.Add(scroll);
        panel.Children.Add(empty);
        return new OneLineHost(scroll, empty, panel);
    }

    /// <summary>Action strip tucked under a grid: lands beside the things it acts on.</summary>
    private static StackPanel Strip(params Control[] actions)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each action gets an 8-unit right margin and is centred vertically; the WrapPanel moves
        // buttons onto a new line when the page is narrow.
        foreach (var a in actions) { a.Margin = new Thickness(0, 0, 8, 0); a.VerticalAlignment = VerticalAlignment.Center; wrap.Children.Add(a); }
        var outer = new StackPanel();
        outer.Children.Add(wrap);
        outer.IsVisible = false;  // gridview actions appear once there's a selection
        return outer;
    }

    public PeopleView()
    {
        // Build has to come before Load, because Load writes into the grids and hosts that Build
        // creates.
        Content = Build();
        Load();
    }

    private Control Build()
    {
        var page = new StackPanel { Margin = new Thickness(28, 24), Spacing = 12, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Stretch };

        page.Children.Add(Ui.PageTitle(ShellPage.People,
            "The staff register and each person's Schedule 2/3 training position.",
            "Initial training is due within six months of first supply; refresher runs on the anniversary of the last completed training (initial or refresher). Acknowledgements are recorded per policy VERSION."));

        _staff.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(160) });
        _staff.Columns.Add(new DataGridTextColumn { Header = "Role", Binding = new Avalonia.Data.Binding("Role"), Width = new DataGridLength(150) });
        _staff.Columns.Add(new DataGridTextColumn { Header = "First supply", Binding = new Avalonia.Data.Binding("FirstSupply"), Width = new DataGridLength(120) });
        // The statuses wrap, so the due dates at their ends stay in view.
        _staff.Columns.Add(Ui.WrapCol("Initial status", "InitialStatus", 250));
        // Binds to StaffRow.RefresherStatus, which holds only the status text and no date.
        _staff.Columns.Add(Ui.WrapCol("Refresher status", "RefresherStatus", 250));
        Ui.Ax(_staff, "Staff members", "Select a staff member to record training or acknowledgements");
        _staffHost = Host(_staff, "No staff recorded yet. Add staff member… starts the register.");
        var staffStrip = Strip(
            Btn("Record training…", "Record Schedule 2/3 training for the selected staff member", async (_, _) => await RecordTrainingAsync()));
        // The Record training strip is shown only while a staff row is selected.
        _staff.SelectionChanged += (_, _) => staffStrip.IsVisible = _staff.SelectedItem != null;
        // Passed to Ui.Section alongside the content, so it is available even when the register is
        // empty.
        var addBtn = Btn("Add staff member…", "Add a staff member to the register (app users are managed elsewhere)",
            async (_, _) => await AddStaffAsync());
        page.Children.Add(Ui.Section("Staff & S2/S3 training", Ui.Col(8, _staffHost.Panel, staffStrip), addBtn, vPad: 16));

        _acks.Columns.Add(new DataGridTextColumn { Header = "Staff", Binding = new Avalonia.Data.Binding("Staff"), Width = new DataGridLength(200) });
        _acks.Columns.Add(new DataGridTextColumn { Header = "Policy", Binding = new Avalonia.Data.Binding("Policy"), Width = new DataGridLength(340) });
        _acks.Columns.Add(new DataGridTextColumn { Header = "Version", Binding = new Avalonia.Data.Binding("Version"), Width = new DataGridLength(120) });
        _acks.Columns.Add(new DataGridTextColumn { Header = "Acknowledged", Binding = new Avalonia.Data.Binding("On"), Width = new DataGridLength(140) });
        Ui.Ax(_acks, "Policy acknowledgements", "Version-tied acknowledgements of pharmacy policies");
        _acksHost = Host(_acks, "No acknowledgements recorded. Record acknowledgement… ties each policy version to a person.");
        // Acts on the selection in the staff grid, not on the acknowledgements grid.
        var ackBtn = Btn("Record acknowledgement…", "Record a version-tied policy acknowledgement for the selected staff member",
            async (_, _) => await AckAsync());
        page.Children.Add(Ui.Section("Policy acknowledgements", Ui.Col(8, _acksHost.Panel), ackBtn, vPad: 16));
        page.Children.Add(_resultBar);

        return new ScrollViewer { Content = page };
    }

    private void Load()
    {
        // Captured once so every row is judged against the same day.
        var today = DateOnly.FromDateTime(DateTime.Today);

        var staffRows = App.Workspace.Staff().Select(s =>
        {
            // InitialStatus returns a due date and a status text. When a due date exists it is
            // appended in brackets as "(by dd MMM yyyy)", and otherwise only the text is shown.
            var (initDue, initStatus) = TrainingRules.InitialStatus(s, today);
            // The refresher due date is discarded; only its status text reaches the grid.
            var (_, refStatus) = TrainingRules.RefresherStatus(s, today);
            // A person with no first supply date shows a dash in that column.
            return new StaffRow(s.Id, s.Name, s.Role,
                s.S2S3FirstSupplyDate?.ToString("dd MMM yyyy") ?? "—",
                initStatus + (initDue is not null ? $" (by {initDue:dd MMM yyyy})" : ""),
                refStatus);
        }).ToList();
        // A fresh list is built on each Load, and the grid's source is replaced wholesale rather
        // than updated in place.
        _staff.ItemsSource = staffRows;
        // Toggles the register's empty line from the new row count.
        _staffHost.Refresh(staffRows.Count);

        var ackRows = App.Workspace.Acknowledgements().Select(a =>
        {
            // Each acknowledgement is shown with the person's name, found by matching
            // StaffMemberId against the staff list, which is fetched again for every
            // acknowledgement.
            var person = App.Workspace.Staff().First(s => s.Id == a.StaffMemberId);
            return new AckRow(person.Name, a.PolicyName, a.PolicyVersion, a.AcknowledgedOn.ToString("dd MMM yyyy"));
        }).ToList();
        _acks.ItemsSource = ackRows;
        _acksHost.Refresh(ackRows.Count);
    }

    private async System.Threading.Tasks.Task AddStaffAsync()
    {
        var name = await Dialogs.Prompt(this, "Add staff member", "Name");
        // A cancelled or blank name stops here, before anything is saved.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The role may be left out: a null answer from the prompt becomes an empty string.
        var role = await Dialogs.Prompt(this, "Role in the pharmacy", "Role (e.g. Pharmacist Assistant)") ?? "";
        var r = App.Workspace.AddStaffMember(name, role, App.Session);
        // r.Ok chooses between the success text and r.Error.
        _resultBar.Show(r.Ok, "Staff member added.", r.Error);
        // Reloads even after a failure, so the grid always reflects what the workspace holds.
        Load();
    }

    private async System.Threading.Tasks.Task RecordTrainingAsync()
    {
        // The pattern match fails when nothing is selected, so the user gets a prompt instead of
        // an error.
        if (_staff.SelectedItem is not StaffRow row)
        {
            _resultBar.Show(NoticeTone.Info, "Select a staff member first.");
            return;
        }
        var dlg = new TrainingDialog();
        // Show returns false when the dialog is dismissed, and then nothing is written.
        if (!await dlg.Show(this)) return;
        // The first supply, initial and refresher values from the dialog are saved together in one
        // call for the selected person.
        var r = App.Workspace.SetStaffTraining(row.Id, dlg.FirstSupply, dlg.Initial, dlg.Refresher, App.Session);
        _resultBar.Show(r.Ok, "Training record updated.", r.Error);
        Load();
    }

    private async System.Threading.Tasks.Task AckAsync()
    {
        // The same selection guard as for training: an acknowledgement always belongs to a staff
        // member chosen in the register.
        if (_staff.SelectedItem is not StaffRow row)
        {
            _resultBar.Show(NoticeTone.Info, "Select a staff member first.");
            return;
        }
        var policy = await Dialogs.Prompt(this, "Record acknowledgement", "Policy name (e.g. FENVAREX Assessments Policy)");
        if (string.IsNullOrWhiteSpace(policy)) return;
        var version = await Dialogs.Prompt(this, "Record acknowledgement", "Policy version (from the document itself)");
        // A version is required. A blank answer ends with an explanatory notice instead of saving
        // a record that could not be checked later.
        if (string.IsNullOrWhiteSpace(version))
        {
            _resultBar.Show(NoticeTone.Info, "The version matters; acknowledgement without a version can't be checked later.");
            return;
        }
        // Uses the row taken before the prompts, so the acknowledgement goes to whoever was
        // selected when the button was pressed.
        var r = App.Workspace.AcknowledgePolicy(row.Id, policy, version, null, App.Session);
        _resultBar.Show(r.Ok, "Acknowledgement recorded against that policy version.", r.Error);
        Load();
    }

    private static Button Btn(string label, string axHelp, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick, string classes = "")
    {
        var b = new Button { Content = label };
        // The class string is split on spaces with empty entries dropped, so the default "" adds
        // no classes.
        foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) b.Classes.Add(c);
        // The accessible name is the same as the visible label, with axHelp as its help text.
        Ui.Ax(b, label, axHelp);
        b.Click += onClick;
        return b;
    }

    private static Button PrimaryBtn(string label, string axHelp, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        => Btn(label, axHelp, onClick, "primary");

    private static TableHost Host(Control table, double minHeight, string icon, string title, string hint, string hue = "Brush.Stone")
    {
        var empty = Ui.EmptyState(icon, title, hint, hueBrush: hue);
        empty.IsVisible = false;
        var panel = new Avalonia.Controls.Panel { MinHeight = minHeight };
        panel.Children.Add(table);
        panel.Children.Add(empty);
        return new TableHost(table, empty, panel);
    }
}
