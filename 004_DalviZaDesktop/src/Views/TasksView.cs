/*
 * Shows open tasks in a read-only grid, narrowed by four segment buttons, with a tick column that
 * opens a completion dialog for its row. Construction builds the controls, then SetFilter
 * highlights the current button and Load queries users, requirement refs and open tasks, applies
 * the filter and maps each task to a TaskUiRow. A filter click, a text filter, or closing the
 * new-task or completion dialog each end in Load, so the grid is rebuilt from fresh queries. When
 * no rows remain, the grid is hidden and an empty-state panel is shown in its place.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Desktop.ViewModels;
using DalviZa.Domain;
using DalviZa.Domain.Entities;

namespace DalviZa.Desktop.Views;

/// <summary>One-off and recurring-occurrence tasks. Complete an open one via the
/// Done tick column; create new ones via "+ New task", which opens a dialog modal.</summary>
public class TasksView : UserControl, IPageSearchFocus
{
    public TasksView(ShellViewModel shell)
    {
        // Build has to run first: SetFilter styles the buttons Build creates, and Load returns
        // early while the grid has no columns.
        Content = Build(shell);
        SetFilter(_filter);
        Load();
    }

    /// <summary>
    /// The position of each label is the filter index used by Load's switch and by
    /// SetFilter(string): 0 all, 1 overdue, 2 next 7 days, 3 no due date.
    /// </summary>
    private static readonly string[] _filterLabels = ["All open", "Overdue", "Due next 7 days", "No due date"];

    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true };
    private readonly NoticeHost _resultBar = new();
    private readonly List<Button> _filterButtons = [];
    private Control _emptyState = null!;
    /// <summary>
    /// Index into _filterLabels; it starts at 0, so the page opens on All open.
    /// </summary>
    private int _filter;

    private Control Build(ShellViewModel shell)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(28, 24), Spacing = 12, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.PageTitle(ShellPage.Tasks, "One-off work and recurring occurrences, with owners and due dates.",
            "Missed occurrences stay open (overdue) until done; completing one records who and when. Schedules live in Registers."));

        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var filterBorder = new Border { CornerRadius = new Avalonia.CornerRadius(6), BorderBrush = Ui.Br("Brush.ControlBorder"), BorderThickness = new Avalonia.Thickness(1), Background = Ui.Br("Brush.Surface"), Padding = new Avalonia.Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < _filterLabels.Length; i++)
        {
            if (i > 0) row.Children.Add(new Border { Width = 1, Margin = new Avalonia.Thickness(1, 5), VerticalAlignment = VerticalAlignment.Stretch, Background = Ui.Br("Brush.Divider") });
            // Copy the index so each click handler keeps its own value, because the lambda would
            // otherwise share the loop variable, which ends at 4.
            var ix = i;
            var b = new Button { Content = _filterLabels[i], Height = 24, FontSize = 12, FontWeight = FontWeight.Medium, Padding = new Avalonia.Thickness(9, 0) };
            b.Classes.Add("segcell");
            b.Click += (_, _) => { SetFilter(ix); Load(); };
            _filterButtons.Add(b);
            row.Children.Add(b);
        }
        filterBorder.Child = row;
        bar.Children.Add(filterBorder);

        var newBtn = Btn("+ New task", "Create a one-off task or a recurring schedule occurrence", async (_, _) =>
        {
            // Reload after the dialog closes, whether or not a task was created.
            await new TaskDialog(this, null).ShowDialog(App.Main);
            Load();
        }, "ghost");
        Grid.SetColumn(newBtn, 1);
        bar.Children.Add(newBtn);
        panel.Children.Add(bar);

        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding(nameof(TaskUiRow.Title)), Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Priority", Binding = new Avalonia.Data.Binding(nameof(TaskUiRow.Priority)), Width = new DataGridLength(80) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Due", Binding = new Avalonia.Data.Binding(nameof(TaskUiRow.DueLabel)), Width = new DataGridLength(150) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Owner", Binding = new Avalonia.Data.Binding(nameof(TaskUiRow.Owner)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(Ui.MonoCol("Requirement", nameof(TaskUiRow.ReqRef), 110));
        _grid.Columns.Add(new DataGridTemplateColumn { Header = "Done", Width = new DataGridLength(54), CellTemplate = new FuncDataTemplate<object>(
            (_, _) => BuildTickCell(), true) });
        Ui.Ax(_grid, "Open tasks", "Tick a row to record it as completed");

        var scroll = new ScrollViewer { Content = _grid, MaxHeight = 560, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        _emptyState = Ui.EmptyState("list-checks", "No open tasks in this view", "Try All open, or create a task with the + New task button.", hueBrush: "Brush.Clay");
        _emptyState.IsVisible = false;

        var gridHolder = new Panel();
        gridHolder.Children.Add(scroll);
        gridHolder.Children.Add(_emptyState);
        panel.Children.Add(gridHolder);

        panel.Children.Add(_resultBar);

        return new ScrollViewer { Content = panel };
    }

    private Control BuildTickCell()
    {
        var tick = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        tick.PropertyChanged += (_, e) =>
        {
            // Only a change to checked true acts, so the resets to false or null made below and in
            // CompleteFromTick do not reopen a dialog.
            if (e.Property != Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty || !(e.NewValue is bool b && b)) return;
            if (tick.DataContext is not TaskUiRow row || row.Id == Guid.Empty)
            {
                // With no usable row, the tick is cleared instead of opening a dialog.
                tick.IsChecked = null;
                return;
            }
            // The result is discarded because the property handler cannot await.
            _ = CompleteFromTick(tick, row.Id);
        };
        return tick;
    }

    private async Task CompleteFromTick(CheckBox cb, Guid id)
    {
        try { await new CompleteTaskDialog(this, id).ShowDialog(App.Main); }
        finally { cb.IsChecked = false; Load(); }
    }

    private void Load()
    {
        if (_grid.Columns.Count == 0) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Id-to-name and id-to-ref lookups for the row mapping below; ToDictionary throws if an id
        // repeats.
        var users = App.Auth.ListUsers().ToDictionary(u => u.Id, u => u.DisplayName);
        var reqs = App.Workspace.RequirementRows(App.Session).ToDictionary(r => r.Id, r => r.Ref);
        var open = App.Workspace.OpenTasks(null);
        // A null DueDate compares false, so undated tasks fall only under All open and No due
        // date. With today the 10th, Next 7 days keeps due dates from the 10th through the 16th,
        // and Overdue keeps the 9th and earlier.
        open = _filter switch
        {
            1 => open.Where(t => t.DueDate < today).ToList(),
            2 => open.Where(t => t.DueDate >= today && t.DueDate < today.AddDays(7)).ToList(),
            3 => open.Where(t => t.DueDate is null).ToList(),
            _ => open
        };

        var rows = open.Select(t =>
        {
            var title = t.Title + (t.RecurrenceDefId is not null ? " (recurring)" : "");
            // Both dates are shown only when an occurrence is due on another day than it occurs,
            // for example due the 12th for the 10th; otherwise the due date alone, or "no due
            // date".
            var due = t.OccurrenceDate is not null && t.DueDate != t.OccurrenceDate
                ? $"{t.DueDate:dd MMM yyyy} (for {t.OccurrenceDate:dd MMM})"
                : t.DueDate?.ToString("dd MMM yyyy") ?? "no due date";
            // An owner id with no matching user shows as "?"; an absent or unknown requirement
            // shows as blank.
            var owner = users.GetValueOrDefault(t.AssignedToUserId, "?");
            var reqRef = t.RequirementId is { } rid && reqs.TryGetValue(rid, out var r) ? r : "";
            return new TaskUiRow(title, t.Priority.ToString(), due, owner, reqRef, t.Details, t.Id);
        }).ToList();
        _grid.ItemsSource = rows;
        // Exactly one of the grid and the empty-state panel is visible.
        _grid.IsVisible = rows.Count > 0;
        _emptyState.IsVisible = rows.Count == 0;
    }

    private void SetFilter(int i)
    {
        _filter = i;
        // Only the selected button carries "on"; an index outside 0..3 leaves every button
        // unmarked.
        for (var j = 0; j < _filterButtons.Count; j++)
            if (j == _filter) _filterButtons[j].Classes.Add("on");
            else _filterButtons[j].Classes.Remove("on");
    }

    /// <summary>
    /// Focuses the first filter button, if one exists.
    /// </summary>
    public void FocusSearch() => _filterButtons.FirstOrDefault()?.Focus();

    public void SetFilter(string text)
    {
        var q = text.Trim().ToLowerInvariant();
        // Checks run in order, so "all overdue" gives 0 and "no due next" gives 3; text that
        // matches nothing falls back to 0.
        var next = q.Length == 0 || q.Contains("all") ? 0
            : q.Contains("overdue") ? 1
            : q.Contains("no due") ? 3
            : q.Contains("next") || q.Contains("7 days") ? 2
            : 0;
        SetFilter(next);
        Load();
    }

    /// <summary>
    /// Id is used by the tick cell; Details is carried but bound to no column.
    /// </summary>
    public record TaskUiRow(string Title, string Priority, string DueLabel, string Owner, string ReqRef, string? Details, Guid Id);

    private static Button Btn(string label, string axHelp, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick, string classes = "")
    {
        var b = new Button { Content = label };
        // Space-separated class names; the empty default adds none.
        foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) b.Classes.Add(c);
        Ui.Ax(b, label, axHelp);
        b.Click += onClick;
        return b;
    }
}
