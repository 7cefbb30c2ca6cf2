/*
 * Two modal windows that collect task input and pass it to App.Workspace, which returns an Ok flag
 * or an Error message. TaskDialog fills its assignee list from App.Auth.ListUsers. It maps the
 * chosen index back into that same list to get the user Id before calling CreateTask.
 * CompleteTaskDialog sends the task Id and a note to CompleteTask. Each window closes itself only
 * on success and otherwise shows the returned error in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using DalviZa.Application;
using DalviZa.Domain;
using System.Linq.Expressions;
using DalviZa.Desktop.ViewModels;
using DalviZa.Infrastructure;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Seed;

namespace DalviZa.Desktop.Views;

/// <summary>Create a task, optionally tied to a requirement, assigned to a user.</summary>
public sealed class TaskDialog : Window
{
    /// <summary>
    /// Null creates a task that is not tied to any requirement.
    /// </summary>
    private readonly Guid? _requirementId;
    private readonly TextBox _title;
    private readonly TextBox _details;
    private readonly ComboBox _owner;
    private readonly ComboBox _priority;
    private readonly DatePicker _due;
    private readonly TextBlock _message;

    public TaskDialog(Control owner, Guid? requirementId)
    {
        _requirementId = requirementId;
        Title = "Create task";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _title = new TextBox { Watermark = "Task title (required)" };
        _details = new TextBox { Watermark = "Details", AcceptsReturn = true, MinHeight = 60, TextWrapping = TextWrapping.Wrap };
        _owner = new ComboBox { MinWidth = 200 };
        _priority = new ComboBox
        {
            ItemsSource = new[] { "Normal", "High", "Critical" }, SelectedIndex = 0, MinWidth = 140,
        };
        _due = new DatePicker();

        _message = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };

        // Captured by the click handler: the combo box shows only display names, so its selected
        // index is the only link back to each user.
        var users = App.Auth.ListUsers();
        _owner.ItemsSource = users.Select(u => u.DisplayName).ToList();
        _owner.SelectedIndex = users.Count > 0 ? 0 : -1;

        var ok = new Button { Content = "Create task", Classes = { "primary" } };
        ok.Click += (_, _) =>
        {
            // An index of -1 is clamped to 0, so the first user is used; assignee is null only
            // when the list is empty.
            var assignee = users.ElementAtOrDefault(Math.Max(_owner.SelectedIndex, 0));
            if (assignee is null) { _message.Text = "Add a user first (Settings)."; return; }
            // Blank title and details go through as empty strings, so any required-field check
            // happens in CreateTask. The priority cast relies on TaskPriority's values matching
            // the combo order Normal, High, Critical from 0 upward. The due date takes the
            // picker's local date part, ignoring its offset, or null when none is picked.
            var result = App.Workspace.CreateTask(
                _title.Text ?? "", _details.Text ?? "", _requirementId, assignee.Id,
                (TaskPriority)Math.Max(_priority.SelectedIndex, 0),
                _due.SelectedDate is null ? null : DateOnly.FromDateTime(_due.SelectedDate.Value.DateTime),
                App.Session);
            // On failure the dialog stays open with the error, so the user can correct the input
            // and try again.
            _message.Text = result.Ok ? "Task created." : result.Error;
            if (result.Ok) Close();
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Create task" },
                _title,
                _details,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children =
                    { _owner, _priority, Ui.FormField("DUE (OPTIONAL)", _due) } },
                _message,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Children = { cancel, ok } },
            },
        };
    }
}

/// <summary>Mark a task complete with a completion note.</summary>
public sealed class CompleteTaskDialog : Window
{
    public CompleteTaskDialog(Control owner, Guid taskId)
    {
        Title = "Complete task";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var note = new TextBox { Watermark = "Completion note (what was done, where the evidence landed)",
            AcceptsReturn = true, MinHeight = 60, TextWrapping = TextWrapping.Wrap };
        var message = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };

        var ok = new Button { Content = "Mark complete", Classes = { "primary" } };
        ok.Click += (_, _) =>
        {
            // A blank note is sent as an empty string, so any rule requiring a note is enforced by
            // CompleteTask. On failure the dialog stays open and shows the error.
            var result = App.Workspace.CompleteTask(taskId, note.Text ?? "", App.Session);
            if (result.Ok) Close(); else message.Text = result.Error;
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Complete task" },
                note, message, ok,
            },
        };
    }
}
