/*
 * Builds and runs the evidence-document screen. Load turns every evidence record from
 * App.Workspace into an EvidenceRow kept in _allRows. ApplyFilter narrows those rows by the active
 * chip and puts them in the grid, and each selection change rebuilds the detail pane from the
 * selected row plus fresh database reads. The review, supersede, attach and process-sort actions
 * call App.Workspace or open a dialog, then reload. KeepSelection then re-selects the same record
 * by Id, because a reload replaces every row object. Build must run before Load, since Load
 * depends on the grid, host and pane that Build creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Desktop.ViewModels;
using DalviZa.Domain;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Documents — every document the pharmacy holds. One list with Document/Kind/Review/Open
/// columns, segmented filter chips, and a detail pane with the selected document's review state,
/// linked requirements and version history. The supersede action records a reason and a
/// re-link task. The verified source corpus is read-only and reached through Library.
/// </summary>
public class DocumentsView : UserControl
{
    /// <summary>
    /// Used to navigate to the Library page and handed to ProcessSortDialog.
    /// </summary>
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Columns are declared by hand in BuildBrowser. Cells are read-only, so review state changes
    /// only through the action buttons.
    /// </summary>
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
    };
    /// <summary>
    /// Assigned in BuildBrowser during Build. ApplyFilter dereferences it, so the constructor must
    /// call Build before Load.
    /// </summary>
    private TableHost _evidenceHost = null!;
    /// <summary>
    /// Assigned in BuildBrowser. RefreshDetail clears and refills it on every selection or filter
    /// change.
    /// </summary>
    private StackPanel _detailPane = null!;
    /// <summary>
    /// One notice bar shared by every action for its info, success or error message.
    /// </summary>
    private readonly NoticeHost _resultBar = new();

    /// <summary>The active filter chip: 0 All, 1 Awaiting review, 2 Approved, 3 Expiring soon.</summary>
    private int _filter;
    /// <summary>
    /// An array index is a filter number, so this order must match the cases in ApplyFilter and the
    /// comment on _filter.
    /// </summary>
    private static readonly string[] _filterLabels = { "All", "Awaiting review", "Approved", "Expiring soon" };
    /// <summary>
    /// Filled by BuildFilterChips in label order, so a button's index equals the filter number
    /// SetFilter receives.
    /// </summary>
    private readonly List<Button> _filterButtons = new();
    /// <summary>
    /// The unfiltered snapshot from the last Load. Changing filters re-slices this list without
    /// querying again.
    /// </summary>
    private List<EvidenceRow> _allRows = new();

    /// <summary>
    /// _filter starts at 0, so the first Load shows all rows.
    /// </summary>
    public DocumentsView(ShellViewModel shell)
    {
        _shell = shell;
        Content = Build(shell);
        Load();
    }

    /// <summary>
    /// Stacks the title, action buttons, notice bar, evidence browser and source disclosure in
    /// order, and wraps them in a ScrollViewer so the whole page scrolls.
    /// </summary>
    private Control Build(ShellViewModel shell)
    {
        var root = new StackPanel { Margin = new Thickness(28, 24), Spacing = 14, MaxWidth = 1120, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Ui.PageTitle(
            ShellPage.Documents,
            "Every document you hold, and what it proves.",
            "Attach pharmacy evidence (reviewed separately from readiness) and browse the " +
            "imported source corpus. Files are copied into managed storage with checksums; deleting " +
            "the original file never breaks a record."));

        // Both handlers are async lambdas. Each awaited method ends by calling Load, so the table
        // reflects whatever the dialog changed.
        root.Children.Add(Ui.BtnRow(
            PrimaryBtn("Add evidence…", "Choose a file; it is imported with signature and checksum verification", async (_, _) => await AttachAsync()),
            Btn("Process and Sort…", "Turn a folder of documents into a sorted, reviewable evidence folio", async (_, _) => await OpenProcessSortAsync())));
        root.Children.Add(_resultBar);

        // ——— Evidence records: the main table + review panel ———
        root.Children.Add(BuildBrowser());

        // ——— Source documents: read-only corpus (Library); the detail is disclosed ———
        root.Children.Add(BuildSourceDisclosure());

        return new ScrollViewer { Content = root };
    }

    /// <summary>The evidence table with a review panel: a master–detail split. The left table
    /// column starts at 600px and is limited to 420–760px; the right pane holds the selected
    /// document's linked requirements, version history and the review-state actions.</summary>
    private Control BuildBrowser()
    {
        // The star column takes whatever width is left after the fixed Kind, Review and Open
        // columns (112 + 118 + 86 = 316 px).
        _grid.Columns.Add(new DataGridTextColumn { Header = "Document", Binding = new Binding("Title"), Width = new DataGridLength(3, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Binding("KindDisplay"), Width = new DataGridLength(112) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Review", Binding = new Binding("ReviewDisplay"), Width = new DataGridLength(118) });
        _grid.Columns.Add(OpenColumn());
        Ui.Ax(_grid, "Evidence records", "Select a row to review, open or supersede it; double-click opens the file");
        // Double-click and Enter both end in OpenRow, the same path the per-row Open button uses.
        _grid.DoubleTapped += GridDoubleTapped;
        _grid.KeyDown += GridKeyDown;
        // The host stacks the grid and an empty state in one panel. ApplyFilter toggles between
        // them by visible row count.
        _evidenceHost = Host(_grid, "files", "No evidence records yet",
            "Attach the first evidence file; it is copied into managed storage with a checksum.", "Brush.Teal");

        // The chips are docked to the top, and the host panel, as the last child, fills the
        // remaining height.
        var tableHost = new DockPanel { Margin = new Thickness(10, 10, 10, 12), LastChildFill = true };
        var chips = BuildFilterChips();
        DockPanel.SetDock(chips, Dock.Top);
        tableHost.Children.Add(chips);
        tableHost.Children.Add(_evidenceHost.Panel);
        var tableCard = new Border
        {
            Background = Ui.Br("Brush.Surface"), BorderBrush = Ui.Br("Brush.ControlBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9), Child = tableHost,
        };

        _detailPane = new StackPanel { Margin = new Thickness(20, 18), Spacing = 12 };
        var detailCard = new Border
        {
            Background = Ui.Br("Brush.Surface"), BorderBrush = Ui.Br("Brush.ControlBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9), Child = new ScrollViewer { Content = _detailPane },
        };
        // Fires for user clicks and also when ApplyFilter or OpenRow change the selection, so the
        // pane always follows the grid.
        _grid.SelectionChanged += (_, _) => RefreshDetail();
        var grip = new GridSplitter { Width = 8, Background = Brushes.Transparent };
        var split = new Grid { MinHeight = 430, ColumnDefinitions = new ColumnDefinitions("600,Auto,*") };
        split.ColumnDefinitions[0].MinWidth = 420;
        split.ColumnDefinitions[0].MaxWidth = 760;
        // The detail column keeps at least 330 px, so dragging the splitter can never collapse the
        // review pane.
        split.ColumnDefinitions[2].MinWidth = 330;
        split.Children.Add(tableCard);
        split.Children.Add(grip);
        split.Children.Add(detailCard);
        Grid.SetColumn(tableCard, 0);
        Grid.SetColumn(grip, 1);
        Grid.SetColumn(detailCard, 2);
        return split;
    }

    private Control BuildFilterChips()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < _filterLabels.Length; i++)
        {
            // Draws a 1 px divider only between neighbouring chips, so four labels get three
            // dividers.
            if (i > 0)
                strip.Children.Add(new Border { Width = 1, Margin = new Thickness(1, 5), VerticalAlignment = VerticalAlignment.Stretch, Background = Ui.Br("Brush.Divider") });
            // A for-loop variable is shared across iterations. Capturing i directly would give
            // every chip the final value 4, so each chip captures its own copy.
            int index = i;
            var chip = new Button { Height = 24, FontSize = 12, FontWeight = FontWeight.Medium, Padding = new Thickness(8, 0), Content = _filterLabels[i] };
            chip.Classes.Add("segcell");
            chip.Click += (_, _) => SetFilter(index);
            _filterButtons.Add(chip);
            strip.Children.Add(chip);
        }
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderBrush = Ui.Br("Brush.ControlBorder"),
            BorderThickness = new Thickness(1),
            Background = Ui.Br("Brush.Surface"),
            Padding = new Thickness(2, 2),
            Margin = new Thickness(0, 0, 0, 8),
            Child = strip,
        };
    }

    /// <summary>
    /// Marks only the chosen chip with the "on" class, then refilters and rebuilds the detail pane.
    /// The pane may show the empty state if the selection was filtered out.
    /// </summary>
    private void SetFilter(int i)
    {
        _filter = i;
        for (int x = 0; x < _filterButtons.Count; x++)
        {
            if (x == _filter) _filterButtons[x].Classes.Add("on");
            else _filterButtons[x].Classes.Remove("on");
        }
        ApplyFilter();
        RefreshDetail();
    }

    /// <summary>
    /// The disclosure starts collapsed. Its only action navigates the shell to the Library page
    /// rather than listing sources here.
    /// </summary>
    private Control BuildSourceDisclosure()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Ui.Small("The verified source corpus is read-only and lives in Library, with checksums and provenance."));
        body.Children.Add(Btn("Open Library", "Browse the verified source documents in Library",
            (_, _) => _shell.Navigate(ShellPage.Library), "verify"));
        return Ui.TextDisclosure("Source documents", body, startOpen: false);
    }

    /// <summary>
    /// Projects each evidence entity into display strings plus the raw values the actions need,
    /// then reapplies the current filter.
    /// </summary>
    private void Load()
    {
        // A record counts as expiring when its end date is on or before today plus 90 days. This
        // includes dates already past: an end 60 days away qualifies, one 91 days away does not.
        // Records with no end date never qualify.
        var soon = DateOnly.FromDateTime(DateTime.Today).AddDays(90);
        _allRows = App.Workspace.AllEvidence().Select(e =>
        {
            var title = TitleDisplay(e.Title);
            var kind = HumanKind(e.Kind);
            var review = HumanReview(e.ReviewState);
            var file = FileNameDisplay(e.FileName);
            var titleRaw = e.Title;
            var rawFile = e.FileName;
            // Shows "from until to", or only the start when there is no end. A record with an end
            // but no start gets an empty string and no Effective line.
            var effective = e.EffectiveFrom is { } f
                ? f.ToString("d MMM yyyy") + (e.EffectiveTo is { } t ? " until " + t.ToString("d MMM yyyy") : "")
                : "";
            // An empty string means no patient chip; BuildDocumentDetail tests its length.
            var patient = e.ContainsPatientData ? "Patient data: flagged" : "";
            // Keeps the first 12 characters plus an ellipsis. A hash of 12 characters or fewer is
            // shown whole.
            var shaShort = e.Sha256.Length > 12 ? e.Sha256[..12] + "…" : e.Sha256;
            var id = e.Id;
            var path = e.StoredRelativePath;
            // The enum name as a string. ApplyFilter, ReviewTone and SupersedeAsync all compare
            // against these exact names.
            var state = e.ReviewState.ToString();
            var expiring = e.EffectiveTo is { } to && to <= soon;
            return new EvidenceRow(title, kind, review, file, titleRaw, rawFile, effective, patient, shaShort, id, path, state, expiring, e.SupersededById);
        }).ToList();
        ApplyFilter();
        RefreshDetail();
    }

    /// <summary>Applies the active segmented filter (All / Awaiting review / Approved /
    /// Expiring soon), clears a selection that is no longer visible and refreshes the
    /// Table/EmptyState toggle for the visible row count.</summary>
    private void ApplyFilter()
    {
        // Filter 1 keeps every state except ManagerVerified, so drafts and rework items both count
        // as awaiting review. Filter 3 ignores review state. Any other number shows everything.
        List<EvidenceRow> rows = _filter switch
        {
            1 => _allRows.Where(r => r.ReviewState != "ManagerVerified").ToList(),
            2 => _allRows.Where(r => r.ReviewState == "ManagerVerified").ToList(),
            3 => _allRows.Where(r => r.ExpiringSoon).ToList(),
            _ => _allRows.ToList(),
        };
        _grid.ItemsSource = rows;
        // Contains uses record value equality, so a row whose fields all match the selected one
        // still counts as visible.
        if (_grid.SelectedItem is EvidenceRow current && !rows.Contains(current))
            _grid.SelectedItem = null;
        // Uses the visible count, not the total, so a filter with no matches swaps the grid for
        // the empty state.
        _evidenceHost.Refresh(rows.Count);
    }

    /// <summary>The detail pane for the selected document: a status/kind/file card, the
    /// linked-requirement rows, version history, and the review actions.</summary>
    private void RefreshDetail()
    {
        _detailPane.Children.Clear();
        if (_grid.SelectedItem is not EvidenceRow row)
        {
            _detailPane.Children.Add(Ui.EmptyState("file-text", "No document selected",
                "Select a document on the left to review and action it."));
            return;
        }
        // Building the detail reads the database. Any exception falls back to a minimal panel that
        // still shows the title, the chips, the error message and an Open button.
        try
        {
            _detailPane.Children.Add(BuildDocumentDetail(row));
        }
        catch (Exception ex)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = row.Title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(Ui.Row(6, Ui.Chip(row.KindDisplay, "neutral"), Ui.Chip(row.ReviewDisplay, ReviewTone(row.ReviewState))));
            panel.Children.Add(Ui.Callout("The detail pane could not be shown: " + ex.Message));
            panel.Children.Add(Btn("Open file", "Open the managed evidence file in the system viewer", (_, _) => OpenSelected()));
            _detailPane.Children.Add(panel);
        }
    }

    /// <summary>
    /// Sections run in a fixed order: heading and chips, file and checksum, effective dates, review
    /// note, linked requirements, version history, then the two action rows.
    /// </summary>
    private Control BuildDocumentDetail(EvidenceRow row)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = row.Title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        var chips = Ui.Row(6, Ui.Chip(row.KindDisplay, "neutral"), Ui.Chip(row.ReviewDisplay, ReviewTone(row.ReviewState)));
        if (row.PatientLabel.Length > 0) chips.Children.Add(Ui.Chip(row.PatientLabel, "warn"));
        panel.Children.Add(chips);
        panel.Children.Add(Ui.Label("Recorded file"));
        panel.Children.Add(new TextBlock { Text = row.FileNameRaw, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Br("Brush.Muted") });
        panel.Children.Add(Ui.Footnote("Checksum " + row.ShaShort));
        if (row.Effective.Length > 0)
            panel.Children.Add(Ui.Row(6, Ui.Label("Effective"), Ui.Small(row.Effective)));

        // The review note is not carried on EvidenceRow, so it is read fresh and untracked by Id.
        // A missing record or a null note yields "" and no callout.
        var notes = App.Db.EvidenceItems.AsNoTracking().FirstOrDefault(e => e.Id == row.Id)?.ReviewNote ?? "";
        if (notes.Length > 0) panel.Children.Add(Ui.Callout(notes));

        panel.Children.Add(Ui.Label("Linked requirements"));
        var linked = LinkedRequirementRows(row.Id);
        if (linked.Count == 0)
            panel.Children.Add(Ui.Small("No requirements reference this document yet."));
        else
        {
            var linkStack = new StackPanel { Spacing = 2 };
            linkStack.Children.AddRange(linked);
            panel.Children.Add(linkStack);
        }

        // Version history is omitted entirely when empty, whereas linked requirements always show
        // a heading and a placeholder.
        var history = VersionHistoryRows(row);
        if (history.Count > 0)
        {
            panel.Children.Add(Ui.Label("Version history"));
            var histStack = new StackPanel { Spacing = 2 };
            histStack.Children.AddRange(history);
            panel.Children.Add(histStack);
        }

        // These buttons act on the grid's current selection at click time, not on the row this
        // pane was built for.
        panel.Children.Add(Ui.BtnRow(
            Btn("Submit for review", "Move this evidence to ready for review", (_, _) => ReviewSelected(EvidenceReviewState.ReadyForReview)),
            Btn("Manager verifies", "Manager-verifies this evidence", (_, _) => ReviewSelected(EvidenceReviewState.ManagerVerified), "verify"),
            Btn("Needs rework", "Send this evidence back for rework", (_, _) => ReviewSelected(EvidenceReviewState.NeedsRework), "caution")));
        panel.Children.Add(Ui.BtnRow(
            Btn("Open file", "Open the managed evidence file in the system viewer", (_, _) => OpenSelected()),
            Btn("Supersede with newer version", "Replace the selected approved evidence with a newer version", async (_, _) => await SupersedeAsync())));
        return panel;
    }

    /// <summary>
    /// Maps review-state names to chip tones. Draft and any unlisted state fall to neutral.
    /// </summary>
    private static string ReviewTone(string state) => state switch
    {
        "ManagerVerified" => "ok",
        "NeedsRework" => "warn",
        "ReadyForReview" => "info",
        _ => "neutral",
    };

    /// <summary>Every requirement linked to one document, shown as its display title and
    /// reference.</summary>
    private List<Control> LinkedRequirementRows(Guid id)
    {
        // Only requirements returned for the current session can be shown. ToDictionary throws on
        // a duplicate Id, and RefreshDetail's fallback panel catches that.
        var reqsById = App.Workspace.RequirementRows(App.Session).ToDictionary(r => r.Id, r => (r.DisplayTitleText, r.Ref));
        var links = App.Db.EvidenceLinks.AsNoTracking().Where(l => l.EvidenceItemId == id).ToList();
        var rows = new List<Control>();
        foreach (var l in links)
        {
            // A link whose requirement is not among the session's rows is skipped. If every link
            // is skipped, the caller shows the "no requirements" placeholder.
            if (!reqsById.TryGetValue(l.RequirementId, out var req)) continue;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Item1 is the requirement's DisplayTitleText from the tuple built above.
            row.Children.Add(new TextBlock { Text = req.Item1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var refTb = new TextBlock { Text = req.Ref };
            refTb.Classes.Add("monoSm");
            refTb.Foreground = Ui.Br("Brush.Muted");
            refTb.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(refTb);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Version-history lines: superseded-by, and documents this one replaced.</summary>
    private List<Control> VersionHistoryRows(EvidenceRow row)
    {
        var rows = new List<Control>();
        // Reloads all evidence keyed by Id, so both directions of the supersession link can be
        // resolved.
        var all = App.Workspace.AllEvidence().ToDictionary(e => e.Id);

        if (row.SupersededById is { } newerId && all.TryGetValue(newerId, out var newer))
            rows.Add(Ui.Small("Superseded by " + newer.Title + "."));

        // Scans for every record whose SupersededById points here. If B replaced A and C replaced
        // B, B's pane shows both "Superseded by C." and "Replaced "A"."
        foreach (var older in all.Values.Where(e => e.SupersededById == row.Id))
            rows.Add(Ui.Small("Replaced \"" + older.Title + "\"."));
        return rows;
    }

    private async System.Threading.Tasks.Task AttachAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var result = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, Title = "Attach an evidence document" });
        // A cancelled picker returns an empty list, and nothing else happens.
        if (result.Count == 0) return;
        var path = result[0].Path.LocalPath;
        // LocalPath can be empty for a non-file storage item, which cannot be imported from disk.
        if (string.IsNullOrEmpty(path)) { _resultBar.Show(NoticeTone.Info, "The chosen file has no local path."); return; }

        var dlg = new EvidenceDialog(this);
        // The metadata dialog is modal over the main window. Declining it abandons the import
        // after the file was picked.
        await dlg.ShowDialog(App.Main);
        if (!dlg.Confirmed) return;

        // Only the first tuple element, the result, is used.
        var r = App.Workspace.ImportEvidence(path, dlg.TitleText, dlg.Kind, dlg.EffectiveFrom, dlg.EffectiveTo, dlg.HasPatientData, dlg.PatientDataAttestation, App.Session).Item1;
        _resultBar.Show(r.Ok, "Attached. Signature and checksum verified; review starts at Draft.", r.Error);
        Load();
    }

    /// <summary>
    /// Reloads whatever the dialog's outcome, since it may have imported records before closing.
    /// </summary>
    private async System.Threading.Tasks.Task OpenProcessSortAsync()
    {
        var dlg = new ProcessSortDialog(_shell);
        await dlg.ShowDialog(App.Main);
        Load();
    }

    /// <summary>
    /// A synchronous click handler that starts the async work without awaiting it. The row is
    /// captured at click time, so the record updated is the one selected when clicked, even if the
    /// selection changes while a prompt is open.
    /// </summary>
    private void ReviewSelected(EvidenceReviewState target)
    {
        if (_grid.SelectedItem is not EvidenceRow row)
        {
            _resultBar.Show(NoticeTone.Info, "Select an evidence row first.");
            return;
        }
        _ = ReviewSelectedAsync(target, row);
    }

    private async System.Threading.Tasks.Task ReviewSelectedAsync(EvidenceReviewState target, EvidenceRow rowArg)
    {
        string note = "";
        // Only verification and rework ask for a note. A cancelled prompt changes nothing, and a
        // rework needs its reason.
        if (target == EvidenceReviewState.ManagerVerified || target == EvidenceReviewState.NeedsRework)
        {
            // The prompt returns null on cancel. A verification note may be blank, but a rework
            // reason may not.
            var entered = await Dialogs.Prompt(this, target == EvidenceReviewState.ManagerVerified ? "Verification note (optional)" : "Rework reason (required)", "Note");
            if (entered is null) return;
            if (target == EvidenceReviewState.NeedsRework && string.IsNullOrWhiteSpace(entered)) { _resultBar.Show(NoticeTone.Info, "A rework reason is required."); return; }
            note = entered;
        }

        // Only Draft-to-ready submission skips the prompt; it is sent with an empty note.
        var r = App.Workspace.SetEvidenceReview(rowArg.Id, target, App.Session, note);
        _resultBar.Show(r.Ok, "Review state updated.", r.Error);
        KeepSelection(rowArg.Id);
    }

    /// <summary>
    /// Load replaces every row object, so the record is found again by Id. If the current filter
    /// now hides it, for example a just-verified row under "Awaiting review", nothing stays
    /// selected.
    /// </summary>
    private void KeepSelection(Guid id)
    {
        Load();
        if (_grid.ItemsSource is List<EvidenceRow> current &&
            current.FirstOrDefault(r => r.Id == id) is { } row)
            _grid.SelectedItem = row;
    }

    private void OpenSelected()
    {
        if (_grid.SelectedItem is not EvidenceRow row) { _resultBar.Show(NoticeTone.Info, "Select an evidence row first."); return; }
        OpenRow(row);
    }

    /// <summary>
    /// Selecting the row first makes the detail pane follow the row opened from the Open column or
    /// a double-click.
    /// </summary>
    private void OpenRow(EvidenceRow row)
    {
        if (_grid.SelectedItem is not EvidenceRow current || current.Id != row.Id)
            _grid.SelectedItem = row;
        var path = App.Store.AbsolutePath(row.StoredRelativePath);
        if (Helpers.OpenWithSystemViewer(path)) return;
        // A missing file is reported with its absolute path so the managed storage location can be
        // found.
        if (!System.IO.File.Exists(path))
            _resultBar.Show(NoticeTone.Error, "The stored file is missing on disk.", path);
    }

    private async System.Threading.Tasks.Task SupersedeAsync()
    {
        if (_grid.SelectedItem is not EvidenceRow row)
        {
            _resultBar.Show(NoticeTone.Info, "Select the superseded (current approved) evidence row first.");
            return;
        }
        // Supersession applies only to ManagerVerified rows; every other state is turned away
        // before any dialog opens.
        if (row.ReviewState != "ManagerVerified")
        {
            _resultBar.Show(NoticeTone.Info, "Only ManagerVerified evidence uses the supersession flow. Drafts can simply be deleted or reworked.");
            return;
        }
        var picker = new EvidencePickerDialog(this);
        await picker.ShowDialog(App.Main);
        if (picker.SelectedItem is not { } replacement) return;
        var reason = await Dialogs.Prompt(this, "Supersession reason (required)", "Why is the old version being replaced?");
        // A cancelled or blank reason aborts after the replacement was chosen, and nothing is
        // recorded.
        if (string.IsNullOrWhiteSpace(reason)) return;
        var r = App.Workspace.SupersedeEvidence(row.Id, replacement.Id, reason, App.Session);
        _resultBar.Show(r.Ok, "Superseded: affected requirement links are flagged and a re-link task was created for each.", r.Error);
        // Reselects the old, superseded record, so its pane now shows the "Superseded by" line.
        KeepSelection(row.Id);
    }

    private static string CamelToWords(string raw)
    {
        if (raw.Length == 0) return "";
        // \B[A-Z] puts a space before each capital that is not at the start of a word. For
        // example, "ReadyForReview" becomes "Ready For Review" and "Draft" is unchanged.
        return Regex.Replace(raw, @"(\B[A-Z])", " $1");
    }

    internal static string HumanKind(object kind) => kind?.ToString() switch
    {
        "PolicyOrSop" => "Policy or SOP",
        null => "",
        var raw => CamelToWords(raw),
    };

    /// <summary>
    /// The known states get sentence-case wording. Any other name keeps its capitals through
    /// CamelToWords.
    /// </summary>
    private static string HumanReview(object state) => state?.ToString() switch
    {
        "NotApplicable" => "Not applicable",
        "ReadyForReview" => "Ready for review",
        "ManagerVerified" => "Manager verified",
        "NeedsRework" => "Needs rework",
        null => "",
        var raw => CamelToWords(raw),
    };

    /// <summary>A file name broken from a hyphenated/underscored string to readable words,
    /// retitling the facility's own job-description filenames so the cell reads naturally
    /// instead of as raw codes.</summary>
    internal static string FileNameDisplay(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Only the stem is matched, so "Position-Description-PA-Lvl-3.pdf" compares as
        // "Position-Description-PA-Lvl-3".
        var stem = System.IO.Path.GetFileNameWithoutExtension(name);
        // The longer key is listed first; the shorter key would also match the longer stem as a
        // prefix.
        var facilityMap = new Dictionary<string, string>
        {
            ["Position-Description-PA-Lvl-3-Dispensary"] = "Position description: PA level 3, dispensary",
            ["Position-Description-PA-Lvl-3"] = "Position description: PA level 3",
        };
        foreach (var (key, value) in facilityMap)
        {
            if (string.Equals(stem, key, StringComparison.OrdinalIgnoreCase)) return value;
            if (stem.StartsWith(key + "-", StringComparison.OrdinalIgnoreCase))
            {
                var tail = stem[(key.Length + 1)..].Replace('-', ' ').Replace('_', ' ');
                // A short all-uppercase tail joins with a space and anything else with a comma. A
                // "-B" suffix gives "…PA level 3 B", a "-v2" suffix gives "…PA level 3, v2", and
                // "-night-shift" gives "…PA level 3, night shift". Digits count as uppercase, so
                // "-3A" joins with a space.
                return value + (tail.Length <= 3 && tail.ToUpperInvariant() == tail ? " " : ", ") + tail;
            }
        }
        // The generic path turns separators into spaces and "Lvl" into "level" anywhere in the
        // stem, so "Cold-chain_Lvl-2" becomes "Cold chain level 2".
        return stem.Replace('-', ' ').Replace('_', ' ').Replace("Lvl", "level");
    }

    /// <summary>A title containing hyphens or underscores is shown through FileNameDisplay;
    /// any other title passes unchanged.</summary>
    internal static string TitleDisplay(string title)
    {
        // A title without hyphens or underscores, including a null or blank one, is returned
        // exactly as stored, and so is one with a dot or slash, which the file-name parser would
        // cut (a version number, an either/or phrase).
        if (!string.IsNullOrWhiteSpace(title) && title.IndexOfAny(new[] { '-', '_' }) >= 0 && title.IndexOfAny(new[] { '.', '/', '\\' }) < 0)
            return FileNameDisplay(title);
        return title;
    }

    /// <summary>Called by BoardView to select a specific evidence row, reloading once if it is
    /// not in the current list.</summary>
    public void OpenEvidence(Guid id)
    {
        // The cast relies on ApplyFilter always setting ItemsSource to a List<EvidenceRow>.
        var row = ((List<EvidenceRow>)_grid.ItemsSource!).FirstOrDefault(r => r.Id == id);
        if (row == null)
        {
            // Reloads once in case the record was created since the last Load. The active filter
            // still applies, so a row it hides leaves the selection null.
            Load();
            row = ((List<EvidenceRow>)_grid.ItemsSource!).FirstOrDefault(r => r.Id == id);
        }
        _grid.SelectedItem = row;
    }

    private static Button Btn(string label, string axHelp,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick, string classes = "")
    {
        var b = new Button { Content = label };
        // Classes are space-separated, and the empty default adds none.
        foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            b.Classes.Add(c);
        Ui.Ax(b, label, axHelp);
        b.Click += onClick;
        return b;
    }

    private static Button PrimaryBtn(string label, string axHelp,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        => Btn(label, axHelp, onClick, "primary");

    /// <summary>The per-row "Open" column: clicking its button selects the row and opens its
    /// managed file in the system viewer.</summary>
    private DataGridTemplateColumn OpenColumn()
    {
        // A template button per row. The click handler captures the row the template was built for
        // and opens it directly.
        var col = new DataGridTemplateColumn
        {
            Header = "Open",
            Width = new DataGridLength(86),
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<EvidenceRow>((row, _) =>
            {
                var b = new Button { Content = "Open" };
                b.Classes.Add("textlink");
                b.HorizontalAlignment = HorizontalAlignment.Right;
                b.Margin = new Thickness(0, 0, 12, 0);
                b.Click += (_, _) => OpenRow(row);
                Ui.Ax(b, "Open file", "Open the managed evidence file in the system viewer");
                return b;
            }, true),
        };
        return col;
    }

    /// <summary>
    /// Walks up from the event source to the enclosing DataGridRow and returns its bound
    /// EvidenceRow, or null outside any row.
    /// </summary>
    private EvidenceRow? RowAt(object? source)
    {
        if (source is not Control c) return null;
        return c.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault()?.DataContext as EvidenceRow;
    }

    private void GridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap that lands on a button, such as the Open link, is ignored, so it doesn't
        // trigger a second open on top of the button's own click.
        if (e.Source is Control c && c.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;
        if (RowAt(e.Source) is not { } row) return;
        OpenRow(row);
    }

    private void GridKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter opens the selected row's file, the keyboard counterpart of a double-click.
        if (e.Key != Key.Enter) return;
        if (_grid.SelectedItem is not EvidenceRow row) return;
        OpenRow(row);
    }

    /// <summary>Centred empty-state swap: the panel holds both the table and an EmptyState;
    /// Refresh toggles which shows based on the row count, so an empty ledger never leaves a
    /// blank grid with just headers.</summary>
    private sealed record TableHost(Control Table, Control Empty, Panel Panel)
    {
        /// <summary>
        /// Exactly one of the two controls is visible for any count.
        /// </summary>
        public void Refresh(int rowCount)
        {
            Table.IsVisible = rowCount > 0;
            Empty.IsVisible = rowCount == 0;
        }
    }

    /// <summary>
    /// Both children sit in the same panel cell and overlap, so only visibility decides which one
    /// shows. The empty state starts hidden until the first Refresh.
    /// </summary>
    private static TableHost Host(Control table, string icon, string title, string hint, string hue = "Brush.Stone")
    {
        var empty = Ui.EmptyState(icon, title, hint, hueBrush: hue);
        empty.IsVisible = false;
        var p = new Panel { MinHeight = 380 };
        p.Children.Add(table);
        p.Children.Add(empty);
        return new TableHost(table, empty, p);
    }

    /// <summary>
    /// A record, so filtering compares rows by value. Display fields feed the grid columns, while
    /// the raw fields, Id, stored path and ReviewState name drive the detail pane and the actions.
    /// </summary>
    public record EvidenceRow(
        string Title, string KindDisplay, string ReviewDisplay, string FileNameDisplay,
        string TitleRaw, string FileNameRaw, string Effective, string PatientLabel, string ShaShort,
        Guid Id, string StoredRelativePath, string ReviewState, bool ExpiringSoon, Guid? SupersededById);
}
