/*
 * Shows a dialog for approving where one stored folio item should be attached. Once the window
 * opens, it loads the item by id, reads its stored suggestions and fetches the full list of
 * requirement candidates. The search box narrows that list into a bounded set of visible rows. A
 * confident top suggestion is preselected. On approval, the selected rows are serialized as the
 * item's targets and passed to ApproveItem, together with the title, kind, patient flag and
 * attestation. Only a successful result sets Approved and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Microsoft.EntityFrameworkCore;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.ProcessSort;

namespace DalviZa.Desktop.Views;

/// <summary>A document can map to several requirements: a searchable multi-select list of ALL
/// requirements, with the top suggestion preselected when confident; the selection is the
/// approved set of destinations.</summary>
public class FolioApproveDialog : Window
{
    /// <summary>
    /// Becomes true only after ApproveItem reports Ok; closing, cancelling or selecting nothing
    /// leaves it false for the caller to read after the dialog closes.
    /// </summary>
    public bool Approved { get; private set; }

    /// <summary>
    /// Holds only the rows currently shown, rebuilt by Refilter from _all on every search.
    /// </summary>
    private readonly ObservableCollection<PickRow> _candidates = new();
    private readonly ListBox _list = new() { Height = 300, SelectionMode = SelectionMode.Multiple };
    private readonly TextBox _title = new();
    private readonly TextBox _kind = new() { Text = "PolicyOrSop" };
    private readonly TextBox _search = new() { Watermark = "Search every requirement by ref or words" };
    private readonly CheckBox _patient = new() { Content = "Contains patient information" };
    private readonly TextBox _attestation = new() { Watermark = "Required when the file contains patient data: what was redacted, who reviewed" };
    private readonly TextBlock _expiryLine = new()
    {
        Classes = { "small" },
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = Ui.Br("Brush.Muted"),
        IsVisible = false
    };
    private readonly Guid _itemId;
    /// <summary>
    /// The full candidate list, replaced on each load; Refilter reads it and never modifies it.
    /// </summary>
    private List<FolioCandidate> _all = new();

    public FolioApproveDialog(Guid itemId)
    {
        _itemId = itemId;
        Title = "Approve destinations";
        Width = 840;
        Height = 740;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 10 };
        root.Children.Add(new TextBlock { Classes = { "h3" }, Text = "Where does this document belong?" });
        var searchBtn = new Button { Content = "Search" };
        searchBtn.Click += (_, _) => Refilter(_search.Text ?? "");
        root.Children.Add(Ui.Row(8, Ui.FormField("Search", _search), searchBtn));

        _list.ItemsSource = _candidates;
        _list.DisplayMemberBinding = new Binding(nameof(PickRow.Label));
        Ui.Ax(_list, "Requirement destinations", "Select one or more; tick as many as the document supports");
        root.Children.Add(_list);
        root.Children.Add(new TextBlock
        {
            Classes = { "small" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Ui.Br("Brush.Muted"),
            Text = "★ marks the destinations proposed by deterministic matching. A document "
                 + "may genuinely support several requirements."
        });
        root.Children.Add(Ui.FormField("Evidence title", _title));
        root.Children.Add(Ui.FormField("Kind (PolicyOrSop, Certificate, Record, Register, "
            + "TrainingRecord, PhotoOrScan, Other)", _kind));
        root.Children.Add(_expiryLine);
        root.Children.Add(_patient);
        root.Children.Add(Ui.FormField("Redaction attestation", _attestation));

        var ok = new Button { Content = "Approve and attach" };
        ok.Classes.Add("primary");
        var cancel = new Button { Content = "Close" };
        ok.Click += (_, _) => ApproveNow();
        cancel.Click += (_, _) => Close();
        root.Children.Add(Ui.Row(8, ok, cancel));

        Content = new ScrollViewer { Content = root };
        // Loading waits for the window to open so the database read happens when the dialog is
        // shown, not when it is constructed.
        Opened += (_, _) => LoadAll();
    }

    private void ShowExpiryDetection(FolioItem item)
    {
        var guess = FolioExpiryGuess.FromJson(item.ExpiryJson);
        // With no parsable expiry the line stays hidden, so no end-date notice appears.
        if (guess is null) { _expiryLine.IsVisible = false; return; }
        // Status is judged against today's date; an empty status drops the parenthesised part of
        // the message.
        var status = guess.Status(DateOnly.FromDateTime(DateTime.Today));
        _expiryLine.Text = $"Expiry detected in the document: {guess.ExpiresOn:dd MMM yyyy}" +
                           (status.Length > 0 ? $" ({status})" : "") +
                           ". It will be recorded on the attached evidence as its end date; correct it in " +
                           $"Documents if the document says otherwise. From: {guess.Hint}";
        _expiryLine.IsVisible = true;
    }

    private void LoadAll()
    {
        try
        {
            // First throws when no item has this id; the catch then falls back to candidates
            // without suggestions and shows the error text as the attestation watermark.
            var item = App.Db.FolioItems.AsNoTracking().First(i => i.Id == _itemId);
            // A JSON body of null deserializes to null, so it is replaced by an empty list and
            // nothing is preselected.
            var suggestions = JsonSerializer.Deserialize<List<FolioSuggestion>>(item.ProposalsJson, FolioJson.Opts) ?? new();
            _all = App.Folio.CandidatesForDialog(suggestions);
            _title.Text = DefaultTitleFrom(item.SourceRelativePath);
            ShowExpiryDetection(item);
            Refilter("");
            // Pre-select the top suggestion when it is confident so the common case is one click.
            var top = suggestions.FirstOrDefault();
            // Only rows already in _candidates can be preselected, so a top suggestion outside the
            // first 120 unfiltered rows is not selected.
            var preselect = _candidates.FirstOrDefault(p => top is not null && p.Id == top.RequirementId);
            // Indexing suggestions[0] is safe here because preselect is non-null only when top
            // exists. A score of 10 preselects, while 9.5 leaves the list unselected.
            if (preselect is not null && suggestions[0].Score >= 10) _list.SelectedItems?.Add(preselect);
        }
        catch (Exception ex)
        {
            _all = App.Folio.CandidatesForDialog(null);
            Refilter("");
            _attestation.Watermark = "Note: " + ex.Message;
        }
    }

    private static string DefaultTitleFrom(string relPath) =>
        FolioWorkspace.DefaultTitleFrom(relPath);

    private void Refilter(string query)
    {
        // A null or blank query matches every candidate.
        var q = (query ?? "").Trim();
        _candidates.Clear();
        var matched = _all.Where(c => q.Length == 0
            || c.Ref.Contains(q, StringComparison.OrdinalIgnoreCase)
            || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For example, 300 matches show 120 rows plus one row reading "180 more, narrow the
        // search".
        foreach (var c in matched.Take(120))
            _candidates.Add(new PickRow(c.Id, c.Ref, c.RefKind, c.Title, $"{c.Ref}  {c.Title}   [{c.RefKind}]"));
        if (matched.Count > 120)
            _candidates.Add(new PickRow(Guid.Empty, "…", "…", $"{matched.Count - 120} more, narrow the search",
                $"{matched.Count - 120} more, narrow the search"));
    }

    private void ApproveNow()
    {
        var selected = (_list.SelectedItems ?? Array.Empty<object>())
            .Cast<PickRow>().Where(p => p.Id != Guid.Empty).ToList();
        // Nothing real selected means the dialog closes without approval, and Approved stays
        // false.
        if (selected.Count == 0) { Close(); return; }
        // Each chosen row becomes a suggestion with score 0 and fixed tag strings, serialized with
        // default options rather than FolioJson.Opts.
        var targetsJson = JsonSerializer.Serialize(selected.Select(p =>
            new FolioSuggestion(p.Id, p.Ref, p.RefKind, p.Title, 0, "user-approved",
                "deterministic-v1", "2")));

        // Only the first tuple element, the result with Ok and Error, is used.
        var r = App.Folio.ApproveItem(_itemId,
            App.Session, (_title.Text ?? "").Trim(), (_kind.Text ?? "").Trim(), targetsJson,
            _patient.IsChecked == true, _attestation.Text ?? "").Item1;
        if (r.Ok) { Approved = true; Close(); return; }
        // On failure the dialog stays open with the error shown as the attestation watermark,
        // which is visible only while that box is empty.
        _attestation.Watermark = r.Error;
        _attestation.Focus();
    }

    /// <summary>
    /// Label is the text the list displays through DisplayMemberBinding; the other fields feed the
    /// approved targets.
    /// </summary>
    private sealed record PickRow(Guid Id, string Ref, string RefKind, string Title, string Label);
}
