/*
 * Modal picker that lists every evidence item in the database, newest first, and hands the chosen
 * one back to the caller. The constructor loads the items once into _all and shows a display-only
 * projection of them in a read-only grid. Its two buttons settle _tcs: Cancel with null, Link
 * selected with the matching entity. SelectedItem reads that outcome, so callers should read it
 * once the dialog has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Avalonia.Collections;
using DalviZa.Application;
using DalviZa.Domain;
using System.Linq.Expressions;
using DalviZa.Desktop.ViewModels;
using DalviZa.Infrastructure;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Seed;

namespace DalviZa.Desktop.Views;

/// <summary>Pick an existing evidence item to link.</summary>
public sealed class EvidencePickerDialog : Window
{
    /// <summary>
    /// Yields the result only once _tcs has completed; if the window is closed by its frame rather
    /// than a button, nothing was set and this stays null.
    /// </summary>
    public EvidenceItem? SelectedItem =>
        _tcs.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? _tcs.Task.Result : null;

    private readonly DataGrid _grid;
    private readonly TextBlock _message;
    private readonly System.Collections.Generic.List<EvidenceItem> _all;
    /// <summary>
    /// Carries the dialog's outcome; TrySetResult means only the first settling button press
    /// counts.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<EvidenceItem?> _tcs = new();

    public EvidencePickerDialog(Control owner)
    {
        Title = "Link existing evidence";
        Width = 700;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Read without change tracking, since the entities are only displayed and handed back
        // here, never saved.
        _all = App.Db.EvidenceItems.AsNoTracking().OrderByDescending(e => e.CreatedAtUtc).ToList();
        // Rows are anonymous objects holding Id plus preformatted strings. Effective joins the
        // start date, or a dash when there is none, with an arrow and the end date when one
        // exists. The columns below bind to these property names by string, so renaming a
        // projection property breaks its column.
        _grid = new DataGrid
        {
            ItemsSource = _all.Select(e => new
            {
                e.Id, e.Title, Kind = e.Kind.ToString(), Review = e.ReviewState.ToString(), e.FileName,
                Effective = (e.EffectiveFrom?.ToString("dd MMM yyyy") ?? "—") + (e.EffectiveTo is { } t ? " → " + t.ToString("dd MMM yyyy") : "")
            }).ToList(),
            AutoGenerateColumns = false,
            IsReadOnly = true
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding("Title"), Width = new DataGridLength(220) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Avalonia.Data.Binding("Kind"), Width = new DataGridLength(100) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Review", Binding = new Avalonia.Data.Binding("Review"), Width = new DataGridLength(120) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Effective", Binding = new Avalonia.Data.Binding("Effective"), Width = new DataGridLength(160) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new Avalonia.Data.Binding("FileName"), Width = new DataGridLength(130) });

        var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) =>
        {
            _tcs.TrySetResult(null);
            Close();
        };
        var ok = new Button { Content = "Link selected", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) =>
        {
            // The anonymous row type cannot be named here, so Id is read by reflection; with no
            // selection, or an Id that is not a Guid, the dialog stays open and shows a prompt.
            if (_grid.SelectedItem is not { } item || item.GetType().GetProperty("Id")?.GetValue(item) is not Guid id)
            {
                _message.Text = "Select an evidence item.";
                return;
            }
            // Maps the display row back to the full entity in _all so the caller gets an
            // EvidenceItem, not the projection.
            _tcs.TrySetResult(_all.FirstOrDefault(e => e.Id == id));
            Close();
        };

        _message = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Retired (superseded) items are excluded by the service; drafts need a rationale when linked." };

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Choose an evidence item" },
                _grid, _message,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, ok } },
            },
        };
    }
}
