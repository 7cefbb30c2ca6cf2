/*
 * Lets an operator pick a source and an output folder, then drives one folder batch through
 * App.Folio: scan and queue, process file by file, approve proposals one at a time or in bulk, and
 * publish. The current batch id, the two folder paths and the _working flag are shared by every
 * action. Scan, process, bulk approve and publish check them first and decline to start while
 * another of these jobs is running. Long work runs on a background task, while BusyOn, BusyText,
 * BusyOff and Say post UI changes to the dispatcher. After each action, ReloadHistory rereads the
 * batch and its items from the database and rebuilds the grid rows, the summary text and the bulk
 * approve label.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using DalviZa.Desktop.ViewModels;
using DalviZa.Infrastructure.Services;
using static Avalonia.Controls.TopLevel;

namespace DalviZa.Desktop.Views;

/// <summary>
/// The complete Process and Sort journey for one document folder on this
/// Mac.
///
/// Source files are never moved or deleted, and one failed file never
/// stops the batch. A human approves each proposal, one at a time or every
/// clear proposal at once. Publishing writes the sorted tree with
/// checksum-verified copies and a manifest.
/// </summary>
public class ProcessSortDialog : Window
{
    private readonly TextBox _sourceBox = new() { IsReadOnly = true, Watermark = "Folder holding the pharmacy documents…" };
    private readonly TextBox _outputBox = new() { IsReadOnly = true, Watermark = "Where the folio is built (never the source folder)…" };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ObservableCollection<Row> _rows = new();
    private readonly DataGrid _grid = new() { Height = 330, AutoGenerateColumns = false, IsReadOnly = true };
    private readonly ComboBox _batchPicker = new() { MinWidth = 560, PlaceholderText = "Batch history…" };
    private readonly ComboBox _engineChoice = new() { MinWidth = 300 };
    /// <summary>
    /// Path of the heavy OCR command-line tool found at startup, or null; when it is null the
    /// engine picker offers only the default entry.
    /// </summary>
    private string _heavyCli;
    /// <summary>
    /// Assigned again in the constructor, so the label that ReloadHistory rewrites belongs to the
    /// button actually placed in the action row.
    /// </summary>
    private readonly Button _bulkApprove = new();
    /// <summary>
    /// Batch ids kept in the same order as the picker's entries, so a picker index maps straight to
    /// an id; LoadBatchList rebuilds both lists together.
    /// </summary>
    private readonly List<Guid> _batchIds = new();
    /// <summary>
    /// A fresh source is created at the start of each processing run; CancelRun cancels whichever
    /// run was started last.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// The batch every action works on; it stays null until a scan succeeds or a history entry is
    /// loaded.
    /// </summary>
    private Guid? _batchId;
    private string _sourceDir = "", _outputDir = "";
    private readonly ShellViewModel? _shell;
    // Busy state, so the operator is never left staring at an empty screen.
    private readonly ProgressBar _busy = new() { IsIndeterminate = true, IsVisible = false, Height = 4 };
    private readonly TextBlock _busyText = new() { Classes = { "small" }, IsVisible = false, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Set while a scan, a process run or a bulk approve is running; those actions and publishing
    /// check it and decline to start a second job.
    /// </summary>
    private bool _working;

    public ProcessSortDialog(ShellViewModel? shell = null)
    {
        _shell = shell;
        Title = "Process and Sort";
        Width = 1080;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
        panel.Children.Add(new TextBlock { Classes = { "h2" }, Text = "Process and Sort a document folder" });
        panel.Children.Add(new TextBlock
        {
            Classes = { "small" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Everything stays on this Mac: text extraction (PdfPig), the OCR tier and destination suggestions (deterministic matching against the imported corpus). No document content ever leaves the device. Source files are never moved or deleted.",
        });

        var chooseSource = new Button { Content = "Choose…" };
        var chooseOutput = new Button { Content = "Choose…" };

        chooseSource.Click += async (_, _) => { var dir = await PickFolder(); if (dir != null) { _sourceDir = dir; _sourceBox.Text = dir; } };
        chooseOutput.Click += async (_, _) => { var dir = await PickFolder(); if (dir != null) { _outputDir = dir; _outputBox.Text = dir; } };

        var folders = new WrapPanel { Orientation = Orientation.Horizontal };
        folders.Children.Add(Ui.FormField("Documents folder", _sourceBox));
        folders.Children.Add(chooseSource);
        folders.Children.Add(Ui.FormField("Output folder", _outputBox));
        folders.Children.Add(chooseOutput);
        Ui.WrapGaps(folders);
        panel.Children.Add(folders);

        // The OCR tier engine picker: Apple Vision is the default and the
        // right data boundary; the MinerU heavy tier adds table structure
        // and needs the local server running (scripts/serve-mineru.sh).
        var engines = new List<string> { "Apple Vision (default, on-device)" };
        _heavyCli = DalviZa.Infrastructure.ProcessSort.FolioHeavyOcr.LocateCli();
        if (_heavyCli is not null) engines.Add("MinerU heavy (table structure; slower)");
        _engineChoice.ItemsSource = engines;
        _engineChoice.SelectedIndex = 0;
        // Index 1 exists only when the tool was found, so the heavy tier is switched on only for
        // that entry; choosing index 0 passes false and switches it back off.
        _engineChoice.SelectionChanged += (_, _) =>
            App.Folio.SetHeavyOcr(_engineChoice.SelectedIndex == 1 && _heavyCli is not null, _heavyCli);
        Ui.Ax(_engineChoice, "OCR engine", "Heavy tier needs the local server running: scripts/serve-mineru.sh. Everything stays on this Mac either way.");

        var approveSelectedBtn = Ui.PrimaryBtn("Approve selected…", axHelpText: "Correct or accept destinations for the selected file");
        _bulkApprove = Ui.PrimaryBtn("Approve proposed…", axHelpText: "Attach every clear proposal to its requirement; a human pressed the button once for the batch");
        var actions = Ui.Row(8,
            Ui.PrimaryBtn("Scan folder", axHelpText: "Count supported files and show what will happen"),
            Ui.PrimaryBtn("Process and Sort", axHelpText: "Extract, classify and prepare destinations"),
            Ui.PrimaryBtn("Cancel run", axHelpText: "Stop after the current file; processed files keep their state"),
            approveSelectedBtn,
            _bulkApprove,
            Ui.PrimaryBtn("Publish folio", axHelpText: "Write the sorted tree with checksum-verified copies and manifest"),
            Ui.PrimaryBtn("Open output", axHelpText: "Reveal the built folio in Finder"));
        // The click handlers below pick buttons by position, so they rely on these seven buttons
        // being the row's direct children in the order passed to Ui.Row; reordering the arguments
        // would rewire the buttons.
        var buttons = actions.Children.OfType<Button>().ToArray();
        buttons[0].Click += async (_, _) => await ScanAsync();
        buttons[1].Click += async (_, _) => await ProcessAsync();
        buttons[2].Click += (_, _) => CancelRun();
        approveSelectedBtn.Click += async (_, _) => await ApproveSelectedAsync();
        _bulkApprove.Click += async (_, _) => await BulkApproveAsync();
        buttons[5].Click += async (_, _) => await PublishAsync();
        buttons[6].Click += (_, _) => OpenOutput();
        panel.Children.Add(actions);

        // Continuity after the run: jump straight to the attachments.
        var toRequirements = Ui.PrimaryBtn("Open Requirements →", axHelpText: "See the attachments on their requirements");
        toRequirements.Click += (_, _) =>
        {
            Close();
            // The dialog closes first and then navigates the shell when one was passed in; without
            // a shell the button only closes the dialog.
            _shell?.Navigate(ShellPage.Requirements);
        };
        panel.Children.Add(Ui.Row(8, Ui.FormField("Batch history", _batchPicker), Ui.FormField("OCR engine", _engineChoice), toRequirements));
        // Every change of selection, including one made from code in LoadBatchList or ScanAsync,
        // loads that batch and its folders.
        _batchPicker.SelectionChanged += async (_, _) => await LoadSelectedBatch();
        panel.Children.Add(_summary);

        // Visible activity for anything that takes a moment.
        panel.Children.Add(_busy);
        panel.Children.Add(_busyText);

        _grid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new Avalonia.Data.Binding("File"), Width = new DataGridLength(340) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Avalonia.Data.Binding("State"), Width = new DataGridLength(140) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Detail", Binding = new Avalonia.Data.Binding("Detail"), Width = new DataGridLength(500) });

        Ui.Ax(_grid, "Per-file progress", "One failed file never stops the batch; correct and retry after the run");
        _grid.ItemsSource = _rows;
        panel.Children.Add(_grid);

        Content = new ScrollViewer { Content = panel };
        // The history is filled when the window opens; with no batch loaded yet, the newest batch
        // is selected and loaded.
        Opened += async (_, _) => await LoadBatchList();
    }

    private async Task LoadBatchList()
    {
        // Only the 15 most recently started batches are listed, newest first, and they are read
        // without change tracking because they are only displayed.
        var batches = await App.Db.FolioBatches.AsNoTracking().OrderByDescending(b => b.StartedAtUtc).Take(15).ToListAsync();
        _batchIds.Clear();
        // Clearing the items can raise a selection change with index -1, which LoadSelectedBatch
        // ignores through its range check.
        _batchPicker.Items.Clear();
        foreach (var b in batches)
        {
            _batchIds.Add(b.Id);
            // Shows only the last two path segments, so a source of /a/b/c/d appears as …c/d.
            var folder = string.Join('/', b.SourceDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries).TakeLast(2));
            _batchPicker.Items.Add($"{b.StartedAtUtc:dd MMM HH:mm} · {b.State} · {b.ScannedCount} scanned, {b.SkippedCount} skipped · …{folder}");
        }

        // Auto-selecting only when no batch is current keeps a refresh of the list from replacing
        // the batch the operator is working on.
        if (_batchIds.Count > 0 && _batchId is null) _batchPicker.SelectedIndex = 0;
    }

    private async Task LoadSelectedBatch()
    {
        var index = _batchPicker.SelectedIndex;
        // Guards against the -1 index of an empty selection and against a picker entry that has no
        // matching id.
        if (index < 0 || index >= _batchIds.Count) return;
        var b = await App.Db.FolioBatches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == _batchIds[index]);
        if (b is null) return;
        // Loading a batch restores its folders too, so a later Scan or Open output uses the
        // batch's own paths.
        _batchId = b.Id;
        _sourceDir = b.SourceDirectory;
        _outputDir = b.OutputDirectory;
        _sourceBox.Text = _sourceDir;
        _outputBox.Text = _outputDir;
        await ReloadHistory();
    }

    private async Task BulkApproveAsync()
    {
        // The pattern match copies the id into a local, so the background task keeps a fixed value
        // even if the selection changes meanwhile.
        if (_batchId is not { } batchId) { Say("Load or scan a batch first."); return; }
        if (_working) { Say("Already working. Press Cancel run to stop."); return; }
        var session = App.Session;
        Say("Approving every clear proposal…");
        _working = true;
        BusyOn("Attaching clear proposals; each one imports and links through the normal pipeline…");
        // ApproveProposed runs off the UI thread and returns the approved count, the failed count
        // and the first failure text.
        var result = await Task.Run(() => App.Folio.ApproveProposed(batchId, session));
        _working = false;
        BusyOff();
        await ReloadHistory();
        // Zero approved and zero failed means the batch had no Proposed items; zero approved with
        // failures reports only the first failure.
        if (result.Approved == 0 && result.Failed == 0) Say("No clear proposals here yet; process the batch first, or approve the remaining files one at a time.");
        else if (result.Approved == 0) Say("Nothing approved: " + result.FirstFailure);
        else
        {
            // Counted from the rows ReloadHistory just rebuilt, so approved items no longer match;
            // for example, 10 rows with 4 approved and 6 in the listed states gives 6.
            var remaining = _rows.Count(r => r.State is "Proposed" or "NeedsOcr" or "MultipleCandidates" or "SensitiveHold" or "Unreadable" or "Processing" or "Pending" or "Abstained" or "Duplicate");
            Say($"Approved {result.Approved}; imported and attached to their proposed requirements (evidence kinds guessed from file names; correct any in the evidence detail)." + (result.Failed > 0 ? " Failures: " + result.FirstFailure + " " : "") + (remaining > 0 ? $" {remaining} still need your review (multiple, sensitive, unclear)." : "") + " Press Open Requirements → to see the attachments on each requirement.");
        }
    }

    private async Task<string?> PickFolder()
    {
        var top = GetTopLevel(this);
        if (top is null) return null;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose folder", AllowMultiple = false });
        // Cancelling the picker yields an empty list, which maps to null, so callers leave the
        // current folder unchanged.
        return picked.Count > 0 ? picked[0].Path.LocalPath : null;
    }

    private async Task ScanAsync()
    {
        if (string.IsNullOrWhiteSpace(_sourceDir)) { Say("Choose a documents folder first."); return; }
        if (string.IsNullOrWhiteSpace(_outputDir)) { Say("Choose an output folder first; never the source folder."); return; }
        if (_working) { Say("Already working. Press Cancel run to stop."); return; }
        _working = true;
        BusyOn("Scanning the folder… hashing every file to recognise unchanged content next time.");
        // ScanAndQueue returns a result plus the new batch id; a null id means the scan failed,
        // and result.Error carries the reason shown.
        var (result, batchId) = await Task.Run(() => App.Folio.ScanAndQueue(App.Session, _sourceDir, _outputDir));
        _working = false;
        BusyOff();
        if (batchId is null) { Say(result.Error); return; }
        _batchId = batchId;
        await LoadBatchList();
        // Selecting the new batch raises SelectionChanged, which also reloads the batch through
        // LoadSelectedBatch.
        if (_batchIds.Contains(_batchId.Value)) _batchPicker.SelectedIndex = _batchIds.IndexOf(_batchId.Value);
        await ReloadHistory();
        Say("Scan complete. Press Process and Sort when ready; processing is cancellable and resumable.");
    }

    private async Task ProcessAsync()
    {
        if (_batchId is not { } batchId) { Say("Scan a folder first."); return; }
        if (_working) { Say("Already working. Press Cancel run to stop."); return; }
        _cts = new CancellationTokenSource();
        _working = true;
        // The total is the row count shown before the run, so the progress text assumes one report
        // for each row already listed.
        var total = _rows.Count;
        var done = 0;
        Say("Processing… one file at a time; a problem isolates that file only.");
        BusyOn($"Preparing to process {total} files…");
        var session = App.Session;
        await Task.Run(() =>
        {
            // Progress is created inside Task.Run, where there is no UI synchronization context,
            // so its callback runs on a pool thread and must post to the dispatcher itself; done
            // is only changed inside the posted action, which keeps the count on the UI thread.
            var progress = new Progress<(string File, string State)>(t =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    done++;
                    BusyText($"Processing {done} of {total} · {t.File}");
                    // Rows are matched by relative path, and the first row with that path gets the
                    // new state.
                    var row = _rows.FirstOrDefault(x => x.File == t.File);
                    if (row is not null)
                    {
                        var i = _rows.IndexOf(row);
                        // Rows are immutable records, so a changed copy is stored at the same
                        // index; that makes the collection raise a replace change, which the grid
                        // redraws. The detail is cleared until ReloadHistory recomputes it.
                        _rows[i] = row with { State = t.State, Detail = "" };
                        _grid.SelectedItem = _rows[i];
                        if (_grid.Columns.Count > 0) _grid.ScrollIntoView(_rows[i], _grid.Columns[0]);
                    }
                }));
            // ProcessBatch blocks this pool thread until every item is handled or the token is
            // cancelled.
            App.Folio.ProcessBatch(batchId, session, progress, _cts.Token);
        });
        _working = false;
        BusyOff();
        // The reload replaces the live states with the stored ones and fills the detail column.
        await ReloadHistory();
    }

    // Busy helpers: the list keeps updating live as each file finishes, and
    // the busy line says what stage is running right now.
    private void BusyOn(string text)
    {
        // Posting lets these helpers be called from any thread, and the updates apply in the order
        // they were posted.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _busy.IsVisible = true;
            _busyText.IsVisible = true;
            _busyText.Text = text;
        });
    }

    private void BusyText(string text)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _busyText.Text = text);
    }

    private void BusyOff()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _busy.IsVisible = false;
            _busyText.IsVisible = false;
        });
    }

    private void CancelRun()
    {
        _cts?.Cancel();
        Say("Cancel requested; finishing the current file. Already-processed files keep their state.");
    }

    private async Task ApproveSelectedAsync()
    {
        if (_grid.SelectedItem is not Row row) { Say("Select a file in the list first."); return; }
        if (_batchId is null) { Say("Scan a folder first."); return; }
        // The approve dialog works on the item id carried by the row, not on its path.
        var dlg = new FolioApproveDialog(row.ItemId);
        // The dialog is modal over the main window, and the grid is reloaded after it closes
        // whether or not the item was approved.
        await dlg.ShowDialog(App.Main);
        await ReloadHistory();
        if (dlg.Approved) Say("Approved; links are created as proposed, exactly like a manual attach; review stays with the manager.");
    }

    private async Task PublishAsync()
    {
        if (_batchId is not { } batchId) { Say("Nothing to publish yet; scan, then process, then approve files."); return; }
        if (_working) { Say("Already working. Press Cancel run to stop."); return; }
        // PublishFolio is called directly on the UI thread here; it returns a result plus a
        // manifest value that is shown on success.
        var (r, manifest) = App.Folio.PublishFolio(batchId, App.Session);
        Say(r.Ok ? "Folio published. Manifest: " + manifest : r.Error);
        await ReloadHistory();
    }

    private void OpenOutput()
    {
        if (string.IsNullOrWhiteSpace(_outputDir)) { Say("Choose an output folder first."); return; }
        // The shared helper opens the folder on every platform and reports its own failure.
        Helpers.RevealInFileManager(_outputDir);
    }

    /// <summary>
    /// Posting lets any thread report; a later message replaces an earlier one, and the summary
    /// built by ReloadHistory also overwrites it.
    /// </summary>
    private void Say(string message) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _summary.Text = message);

    /// <summary>
    /// One grid row per batch item; State holds the name of the item's state, which
    /// BulkApproveAsync compares as text.
    /// </summary>
    public sealed record Row(string File, string State, string Detail, Guid ItemId, Guid BatchId);

    private async Task ReloadHistory()
    {
        // Without a current batch there is nothing to show, and the grid keeps its rows.
        if (_batchId is null) return;
        // Items are included so the rows and the per-state counts come from one read.
        var batch = await App.Db.FolioBatches.AsNoTracking().Include(b => b.Items).FirstOrDefaultAsync(b => b.Id == _batchId);
        if (batch is null) return;
        // Invoke, not Post: the rows are rebuilt before this returns, so callers count new states.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            _rows.Clear();
            foreach (var i in batch.Items)
                _rows.Add(new Row(i.SourceRelativePath, i.State.ToString(), DetailOf(i), i.Id, batch.Id));
            // For example, 8 items with 3 Proposed, 1 MultipleCandidates and 2 Approved read as
            // 2/8 attached and 3 clear proposals, and the bulk button is relabelled Approve 3
            // proposed….
            var proposed = batch.Items.Count(i => i.State == DalviZa.Domain.Entities.FolioItemState.Proposed);
            var needsChoice = batch.Items.Count(i => i.State == DalviZa.Domain.Entities.FolioItemState.MultipleCandidates);
            var sensitive = batch.Items.Count(i => i.State == DalviZa.Domain.Entities.FolioItemState.SensitiveHold);
            var needsOcr = batch.Items.Count(i => i.State == DalviZa.Domain.Entities.FolioItemState.NeedsOcr);
            // Both approved and published items count as attached in the summary.
            var attached = batch.Items.Count(i => i.State is DalviZa.Domain.Entities.FolioItemState.Approved or DalviZa.Domain.Entities.FolioItemState.Published);
            _summary.Text = $"Batch {batch.State}: {attached}/{batch.Items.Count} attached so far. Queue: {proposed} clear proposals · {needsChoice} multiple choice · {sensitive} sensitive · {needsOcr} awaiting OCR. Skipped at scan: {batch.SkippedCount}." + (proposed > 0 ? " Approve the clear proposals to attach them, then review the rest one by one." : "");
            _bulkApprove.Content = proposed > 0 ? $"Approve {proposed} proposed…" : "Approve proposed…";
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds the Detail text by precedence: an error text wins; next come the sensitive reasons of
    /// held items; then up to three proposals with their scores plus the expiry note, for Proposed
    /// or MultipleCandidates items; otherwise the parser and the page count.
    /// </summary>
    private static string DetailOf(DalviZa.Domain.Entities.FolioItem i)
    {
        // Classification-relevant order: the decisive per-file signal is what matters.
        if (!string.IsNullOrEmpty(i.ErrorText)) return i.ErrorText;
        try
        {
            if (i.State == DalviZa.Domain.Entities.FolioItemState.SensitiveHold)
            {
                // A JSON null becomes an empty list, and an empty reason list falls through to the
                // proposal check.
                var r = System.Text.Json.JsonSerializer.Deserialize<List<string>>(i.SensitiveReasonsJson) ?? new();
                if (r.Count > 0) return string.Join("; ", r);
            }

            var expiry = ExpiryDetailOf(i);
            var proposals = System.Text.Json.JsonSerializer.Deserialize<List<DalviZa.Infrastructure.ProcessSort.FolioSuggestion>>(i.ProposalsJson, DalviZa.Domain.Entities.FolioJson.Opts) ?? new();
            var proposed = proposals.Count > 0 && i.State is DalviZa.Domain.Entities.FolioItemState.Proposed or DalviZa.Domain.Entities.FolioItemState.MultipleCandidates;
            // With four proposals, for example, only the first three show as Ref (Score) joined by
            // commas, followed by the expiry note when there is one.
            if (proposed) return "→ " + string.Join(", ", proposals.Take(3).Select(p => $"{p.Ref} ({p.Score})")) + expiry;
        }
        catch { }
        // Unparsable JSON in either field ends up here through the empty catch, as does an item
        // with no usable proposal; the line shows parser and pages only when both are known and is
        // otherwise empty.
        return i.ParserUsed.Length > 0 && PageCountOf(i) > 0 ? $"parsed via {i.ParserUsed}, {i.PageCount} pages" : "";
    }

    /// <summary>Appended expiry guess for the detail line.</summary>
    private static string ExpiryDetailOf(DalviZa.Domain.Entities.FolioItem i)
    {
        // No expiry guess gives an empty suffix, so the detail line ends at the proposals.
        var guess = DalviZa.Domain.Entities.FolioExpiryGuess.FromJson(i.ExpiryJson);
        if (guess is null) return "";
        // The status is judged against today's local date, and an empty status adds no
        // parentheses.
        var status = guess.Status(DateOnly.FromDateTime(DateTime.Today));
        return $"; expiry {guess.ExpiresOn:dd MMM yyyy}" + (status.Length > 0 ? " (" + status + ")" : "");
    }

    private static int PageCountOf(DalviZa.Domain.Entities.FolioItem i) => i.PageCount;
}
