/*
 * Builds a print screen that turns the selected requirement, or the current surveillance round,
 * into a PDF, records it as a Prepared print job, shows its details in a preview pane and submits
 * it to a chosen printer. Rendering runs composition, the file write and job recording inside a
 * background task, then stores the job id and PDF path in _lastRenderedJob and _lastRenderedPdf.
 * Send, Open PDF externally and the Send button's enabled state all read those two fields. Sending
 * and re-printing call the print service on the UI thread and move the job to SentToPrinter or
 * Failed. The recent-jobs grid reloads after every render and submission, and loading it can adopt
 * an existing Prepared job before anything is rendered here.
 */
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Printing;
using DalviZa.Infrastructure.Runtime;
using DalviZa.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Print Centre: render the requirement checklist (blank / pre-filled / completed)
/// through CUPS, with a preview pane. Generation is read-only against the data model
/// except for one PrintJob row and the PDF file.
/// </summary>
public class PrintCentreView : UserControl
{
    /// <summary>
    /// Placeholder shown as the only printer entry when discovery finds none; it is matched by
    /// exact string equality, so selecting it triggers a rescan and both render and send treat it
    /// as no printer.
    /// </summary>
    private const string NoPrinterItem = "No printers found · Refresh";
    private readonly ShellViewModel _shell;
    /// <summary>
    /// _req items are built in the same order as _rows, so the combo's SelectedIndex is used
    /// directly as an index into _rows.
    /// </summary>
    private readonly ComboBox _req, _variant, _printer;
    private readonly CheckBox _duplex;
    private readonly NoticeHost _resultBar;
    private readonly DataGrid _jobs;
    private TableHost _jobsHost = null!;
    private readonly TextBlock _printerLine;
    private TextBlock _copiesValue = null!;
    private Button _sendBtn = null!;
    private StackPanel _previewBody = null!;
    /// <summary>
    /// Set while LoadPrinters replaces the printer list, so the selection change it causes does not
    /// re-enter LoadPrinters through the placeholder handler.
    /// </summary>
    private bool _suppressPrinterSel;
    /// <summary>
    /// Copy count kept between 1 and 20 by the stepper buttons; it is read at render time and again
    /// at send time.
    /// </summary>
    private int _copies = 1;
    private List<RequirementRow> _rows = [];
    /// <summary>
    /// Guid.Empty means no job is current; Send stays disabled until this holds a job id and
    /// _lastRenderedPdf names an existing file.
    /// </summary>
    private Guid _lastRenderedJob = Guid.Empty;
    private string _lastRenderedPdf = "";

    public PrintCentreView(ShellViewModel shell)
    {
        // Fields are assigned before Build runs because Build wires them into the layout and event
        // handlers.
        _shell = shell;
        _req = new ComboBox { MinWidth = 320 };
        _variant = new ComboBox { ItemsSource = new[] { "completed", "prefilled", "blank" }, SelectedIndex = 0 };
        _printer = new ComboBox { MinWidth = 200 };
        _duplex = new CheckBox { Content = "Duplex (long edge)", FontSize = 13 };
        _resultBar = new NoticeHost();
        _jobs = Ui.Grid(36).With(a => a.MaxHeight = 220);
        _printerLine = new TextBlock { Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"), TextWrapping = TextWrapping.Wrap };
        // Build must come first: LoadJobs reaches _jobsHost and UpdateSendEnabled reaches
        // _sendBtn, and both are only created inside Build.
        Content = Build();
        LoadRows();
        LoadPrinters();
        // Loading jobs can adopt an existing Prepared job as the current one, which is why
        // UpdateSendEnabled runs after it.
        LoadJobs();
        UpdateSendEnabled();
    }

    private Control Build()
    {
        Ui.Ax(_req, "Requirement to print", "The requirement whose checklist is rendered");
        Ui.Ax(_variant, "Checklist variant", "Completed, pre-filled or blank");
        Ui.Ax(_printer, "Printer", "CUPS printer that receives the print submission. The 'Refresh' entry re-scans CUPS.");
        Ui.Ax(_jobs, "Recent print jobs", "Select a job row to print it again with the same PDF");
        var stack = new StackPanel { Margin = new Thickness(32, 28), Spacing = 12, MaxWidth = 1120, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Ui.PageTitle(ShellPage.PrintCentre, "Print the current requirement checklist as a working paper document.",
            "Variants: blank, pre-filled with expected evidence, or completed with the current evidence register. " +
            "Rendering is A4, greyscale-safe; paper output depends on the printer; a spooler acceptance does not guarantee the pages printed."));
        stack.Children.Add(_resultBar);

        var left = new StackPanel { Spacing = 12 };
        left.Children.Add(Ui.FormField("Document", _req));
        left.Children.Add(Ui.FormField("Variant", _variant));
        left.Children.Add(Ui.FormField("Printer", PrinterRow()));
        left.Children.Add(Ui.FormField("Copies", CopiesStepper()));
        left.Children.Add(_duplex);
        left.Children.Add(Ui.Spacer(6));
        var actions = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        // The handler awaits RenderAsync, so the status bar and preview update on the UI thread
        // once the background work has finished.
        var renderBtn = Ui.PrimaryBtn("Render + preview").With(b => { b.Height = 32; b.Click += async (_, _) => await RenderAsync(); });
        _sendBtn = Ui.Btn("Send to printer").With(b => { b.Height = 32; b.Click += (_, _) => PrintLast(); });
        var openExternal = Ui.GhostBtn("Open PDF externally").With(b => { b.Height = 32;
            // Opens only if the last rendered file is still on disk; a path that is empty or was
            // removed falls through to the info notice.
            b.Click += (_, _) => { if (File.Exists(_lastRenderedPdf)) Helpers.OpenWithSystemViewer(_lastRenderedPdf);
                else _resultBar.Show(NoticeTone.Info, "Render the document first."); }; });
        actions.Children.Add(renderBtn);
        actions.Children.Add(_sendBtn);
        actions.Children.Add(openExternal);
        left.Children.Add(actions);
        var leftCard = Ui.Card(left, 16);
        leftCard.MinHeight = 420;

        _previewBody = new StackPanel { Spacing = 10 };
        ResetPreview();
        var rightCard = Ui.Card(_previewBody, 16);

        // Three columns: a fixed 360-pixel form, an 8-pixel splitter that lets the user resize the
        // split, and the preview taking the remaining width.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("360,8,*") };
        split.Children.Add(leftCard);
        split.Children.Add(new GridSplitter { Width = 8, Background = Brushes.Transparent });
        split.Children.Add(rightCard);
        Grid.SetColumn(leftCard, 0);
        // The splitter is addressed by its position in Children because it was added second and
        // has no named field.
        Grid.SetColumn(split.Children[1], 1);
        Grid.SetColumn(rightCard, 2);
        stack.Children.Add(split);

        stack.Children.Add(Ui.Section("Remote assessment round pack", Ui.Col(10,
            Ui.Btn("Render round pack + preview").With(b => { b.Height = 32; b.Click += async (_, _) => await RenderRoundPackAsync(); }),
            Ui.Small("Composes every REM evidence request from the current surveillance round into one dated PDF: verbatim " +
                "wording, expected evidence, recorded notes and next actions, linked evidence with review states, and a " +
                "sign-off block."))));

        _jobs.Columns.Add(Ui.Col("When", "When", 150));
        _jobs.Columns.Add(Ui.Col("Document", "Title", 300));
        _jobs.Columns.Add(Ui.Col("Printer", "Printer", 130));
        _jobs.Columns.Add(Ui.Col("Copies", "Copies", 70));
        _jobs.Columns.Add(Ui.Col("State", "State", 120));
        _jobs.Columns.Add(Ui.Col("Detail", "Detail", 280));
        _jobs.Columns.Add(Ui.Col("Id", "Id", 280));
        // Hidden until a job row is selected; the SelectionChanged handler below toggles it on
        // every selection change.
        var reprintStrip = new StackPanel { IsVisible = false };
        reprintStrip.Children.Add(Ui.Btn("Print again (selected job, same PDF)").With(b => { b.Height = 30;
            b.Click += (_, _) => ReprintSelected(); }));
        _jobs.SelectionChanged += (_, _) => reprintStrip.IsVisible = _jobs.SelectedItem is not null;
        var jobsGrid = new ScrollViewer { Content = _jobs, MaxHeight = 220, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var jobsEmpty = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 6), IsVisible = false, Children =
        {
            new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, Fill = Ui.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"), Text = "No print jobs yet. Render + preview records the first one.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
        } };
        // The grid and the empty message share one Panel, and TableHost.Refresh shows exactly one
        // of them depending on the row count.
        _jobsHost = new TableHost(jobsGrid, jobsEmpty, new Panel { Children = { jobsGrid, jobsEmpty } });
        stack.Children.Add(Ui.Section("Recent print jobs", Ui.Col(10, _jobsHost.Panel, reprintStrip,
            Ui.Small("Print again re-submits the previously rendered PDF with the recorded settings. Failed submissions are never " +
                      "retried automatically, because paper would come out twice if the first job actually printed."))));
        return new ScrollViewer { Content = stack };
    }

    private Control PrinterRow()
    {
        // Choosing the placeholder entry re-runs discovery; real printer names need no handler
        // because render and send read the selection directly.
        _printer.SelectionChanged += (_, _) =>
        {
            if (_suppressPrinterSel) return;
            if (_printer.SelectedItem as string == NoPrinterItem) LoadPrinters();
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(_printer);
        line.Children.Add(_printerLine);
        _printerLine.VerticalAlignment = VerticalAlignment.Center;
        return line;
    }

    private Control CopiesStepper()
    {
        _copiesValue = new TextBlock { Text = "1", FontSize = 14, VerticalAlignment = VerticalAlignment.Center, MinWidth = 18, TextAlignment = TextAlignment.Center };
        // Copies cannot drop below 1: at 1 the minus click does nothing, and from 2 it goes to 1
        // and the label updates.
        var minus = Ui.GhostBtn("−").With(b => { b.Height = 26; b.Click += (_, _) => { if (_copies > 1) { _copies--; SyncCopies(); } }; });
        // Upper bound matches the "of up to 20" hint; at 20 the plus click is ignored.
        var plus = Ui.GhostBtn("+").With(b => { b.Height = 26; b.Click += (_, _) => { if (_copies < 20) { _copies++; SyncCopies(); } }; });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { minus, _copiesValue, plus, new TextBlock { Text = "of up to 20", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Br("Brush.Muted"), Margin = new Thickness(2, 0, 0, 0) } } };
        return row;
    }
    private void SyncCopies() => _copiesValue.Text = _copies.ToString();

    /// <summary>
    /// Flattened, display-ready copy of a PrintJob for the grid; Id is kept so re-print can rebuild
    /// the job's PDF file name.
    /// </summary>
    private record JobRow(Guid Id, string When, string Title, string Printer, string Copies, string State, string Detail);

    private List<JobRow> JobRows()
    {
        // Only the 30 entries RecentJobs returns are shown, and the Prepared-job adoption below
        // searches only those.
        var jobs = App.Printer.RecentJobs(30);
        // Until this view has rendered or sent a job, Send points at the first Prepared entry in the
        // list RecentJobs returns; after that it keeps the job shown in the preview.
        if (_lastRenderedJob == Guid.Empty && jobs.FirstOrDefault(j => j.State == PrintJobState.Prepared) is { } prepared)
        {
            _lastRenderedJob = prepared.Id;
            _lastRenderedPdf = Path.Combine(AppData.PdfDir, prepared.PdfRelativePath);
        }
        // Times are converted to local time and formatted as two-digit day, abbreviated month,
        // four-digit year and 12-hour clock with AM/PM; copies and state are turned into strings
        // for the text columns.
        return jobs.Select(j => new JobRow(j.Id, j.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy h:mm tt"), j.Title,
            j.PrinterName, j.Copies.ToString(), j.State.ToString(), j.ResultDetail)).ToList();
    }

    private void LoadRows()
    {
        // Replaces the cached rows and rebuilds the labels in the same order, keeping combo
        // indexes aligned with _rows.
        _rows = App.Workspace.RequirementRows(App.Session);
        _req.ItemsSource = _rows.Select(r => (object)Ui.RequirementLabel(r.DisplayTitleText, r.Ref)).ToList();
        // An empty list leaves nothing selected (-1), which RenderAsync checks through _rows.Count
        // before using the index.
        _req.SelectedIndex = _rows.Count > 0 ? 0 : -1;
    }

    private void LoadPrinters()
    {
        _suppressPrinterSel = true;
        try
        {
            // Discovery result replaces the whole list; with no printers the combo holds only the
            // placeholder so it is never empty.
            var found = App.Printer.DiscoverPrinters();
            var names = found.Select(p => p.Name).ToList();
            _printer.ItemsSource = names.Count > 0 ? names : new List<string> { NoPrinterItem };
            // Always selects the first entry, so the first discovered printer is chosen rather
            // than the one flagged as default.
            _printer.SelectedIndex = 0;
            // With printers found, the hint names the default printer, or is blank when none is
            // flagged default; with none found it explains that rendering still works.
            _printerLine.Text = found.Count > 0
                ? (found.FirstOrDefault(p => p.IsDefault) is { } def ? "Default: " + def.Name + "." : "")
                : "Rendering and preview work without a printer; the PDF can be saved for another device.";
        }
        finally { _suppressPrinterSel = false; }
    }

    private void UpdateSendEnabled()
    {
        // Tolerates being called before Build has created the button.
        if (_sendBtn is null) return;
        // Both conditions are needed: a recorded job id alone is not enough if its PDF has since
        // been deleted.
        _sendBtn.IsEnabled = _lastRenderedJob != Guid.Empty && File.Exists(_lastRenderedPdf);
    }

    private void ResetPreview()
    {
        UpdateSendEnabled();
        if (_previewBody is null) return;
        // Clears earlier content so the pane only ever holds one preview block.
        _previewBody.Children.Clear();
        _previewBody.Children.Add(new StackPanel { Spacing = 8,
            Children = { new TextBlock { Classes = { "h3" }, Text = "Preview" },
                Ui.Small("Nothing rendered yet in this session.") } });
    }

    private void ShowPreviewBody(PrintJob job)
    {
        UpdateSendEnabled();
        if (_previewBody is null) return;
        // PdfRelativePath is asserted non-null because both render paths set it before recording
        // the job.
        var pdf = Path.Combine(AppData.PdfDir, job.PdfRelativePath!);
        _previewBody.Children.Clear();
        _previewBody.Children.Add(new StackPanel { Spacing = 8,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Preview" },
                new TextBlock { Text = job.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                Ui.Row(6, Ui.Chip(job.State.ToString(), job.State == PrintJobState.Prepared ? "info" : job.State == PrintJobState.SentToPrinter ? "ok" : "bad")),
                new StackPanel { Spacing = 2,
                    Children =
                    {
                        Ui.Small($"Rendered {job.CreatedAtUtc.ToLocalTime():dd MMM yyyy h:mm tt} · {job.Copies} cop" + (job.Copies == 1 ? "y" : "ies") + (job.Duplex ? " · duplex" : "")),
                        Ui.Small(string.IsNullOrWhiteSpace(job.PrinterName) ? "Printer: none selected at render time" : "Printer: " + job.PrinterName),
                        new TextBlock { Classes = { "monoSm" }, Foreground = Ui.Br("Brush.Muted"), Text = pdf, TextWrapping = TextWrapping.Wrap },
                        Ui.Small("In-app page images stay deferred (DD-20); this exact file opens in the system viewer.")
                    } },
                Ui.PrimaryBtn("Open PDF externally").With(b => { b.Height = 30; b.Click += (_, _) => Helpers.OpenWithSystemViewer(pdf); })
            } });
    }

    private async Task RenderAsync()
    {
        // Checked first so the index arithmetic below always has at least one row to fall back on.
        if (_rows.Count == 0) { _resultBar.Show(NoticeTone.Info,
            "No requirements imported yet; print needs a requirement to reference."); return; }
        // A SelectedIndex of -1 is clamped to 0, so with no explicit choice the first requirement
        // is rendered.
        var row = _rows.ElementAtOrDefault(Math.Max(_req.SelectedIndex, 0));
        if (row is null) { _resultBar.Show(NoticeTone.Info, "Choose a requirement first."); return; }
        var detail = App.Workspace.RequirementDetail(row.Id, App.Session);
        if (detail is null) { _resultBar.Show(NoticeTone.Error, "Requirement details could not be loaded."); return; }
        var variant = _variant.SelectedItem as string ?? "completed";
        // Only "prefilled" uses the requirement's example evidence, each marked as kind "example"
        // with empty file, dates and review state; "completed" and "blank" both pass the linked
        // evidence and the variant name travels in the model.
        var evRows = variant == "prefilled"
            ? detail.Requirement.EvidenceExamples.Select(e => new PdfComposer.EvidenceRow("", e.Text, "example", "", "", "")).ToList()
            : detail.Links.Select(l => new PdfComposer.EvidenceRow("", l.EvidenceTitle, l.Kind.ToString(), l.FileName,
                (l.EffectiveFrom?.ToString("dd MMM yyyy") ?? null) + (l.EffectiveTo is { } to ? " → " + to.ToString("dd MMM yyyy") : ""),
                l.ReviewState.ToString())).ToList();
        var tasks = detail.Tasks.Select(t => new PdfComposer.TasksRow(t.Title, detail.OwnerName, t.DueDate?.ToString("dd MMM yyyy") ?? "", t.State.ToString())).ToList();
        // Shows the source document name with the first 12 hex characters of its SHA-256 hash, or
        // a fixed note when no document is linked.
        var sourceLine = detail.SourceDocument is { } d ? $"{d.DisplayName} · sha256 {d.Sha256Hex[..12]}…" : "source document not linked to this requirement";
        // A recorded page wins: page 14 with AnchorVerified gives " · PDF p14 (verified)"; without
        // a page, an approximate anchor adds the provisional note, otherwise nothing is added.
        sourceLine += detail.Requirement.AnchorPage is int p
            ? $" · PDF p{p}{(detail.Requirement.AnchorVerified ? " (verified)" : " (unverified)")}"
            : detail.Requirement.AnchorApproximate ? " · line anchor approximate (provisional)"
            : "";
        var printerName = _printer.SelectedItem as string ?? "";
        // The placeholder is stored as an empty printer name, which the preview later shows as
        // "none selected at render time".
        if (printerName == NoPrinterItem) printerName = "";
        // Copies and duplex are captured here on the UI thread, so the background task does not
        // read controls.
        var copies = _copies;
        var duplex = _duplex.IsChecked == true;
        var pharmacyName = App.Workspace.EnsurePharmacy().Name;
        var model = new PdfComposer.ChecklistModel(
            pharmacyName,
            detail.Requirement.Ref, detail.Requirement.Title, detail.Requirement.PlainSummary, detail.Requirement.WordingExcerpt,
            detail.Requirement.SourceDocFile, detail.Requirement.SourceVersion, sourceLine,
            detail.State.Readiness, detail.State.Applicability, detail.OwnerName, detail.State.NextAction,
            evRows, tasks, variant, DateTime.UtcNow);
        try
        {
            // Composition, file write and job recording run off the UI thread; an exception in any
            // of them is caught below and reported in the status bar.
            await Task.Run(() =>
            {
                var bytes = App.Composer.Compose(model);
                var job = new PrintJob { DocumentKind = "RequirementChecklist", Title = detail.Requirement.Ref + " · " + variant,
                    SubjectId = detail.Requirement.Id, PrinterName = printerName, Copies = copies, Duplex = duplex,
                    State = PrintJobState.Prepared, ActorUserId = App.Session?.UserId ?? Guid.Empty };
                // The file name is derived from the job id, the same pattern ReprintSelected uses
                // to find the PDF again.
                var file = $"job-{job.Id}.pdf"; job.PdfRelativePath = file;
                File.WriteAllBytes(Path.Combine(AppData.PdfDir, file), bytes);
                // The recording task is waited on synchronously because this lambda is already
                // running in the background.
                App.Printer.RecordJob(job).GetAwaiter().GetResult();
                // These fields are set only after the file is written and the job recorded, so a
                // failure earlier leaves the previous current job in place.
                _lastRenderedJob = job.Id;
                _lastRenderedPdf = Path.Combine(AppData.PdfDir, file);
            });
            _resultBar.Show(NoticeTone.Ok, "Rendered. The generated file is on the right; 'Send to printer' submits it through CUPS.");
            LoadJobs();
            // The new job is looked up again through RecentJobs, so the preview shows the stored
            // record rather than the in-memory object.
            ShowPreviewBody(App.Printer.RecentJobs(30).First(j => j.Id == _lastRenderedJob));
        }
        catch (Exception ex) { _resultBar.Show(NoticeTone.Error, $"Rendering failed: {ex.Message}. Nothing was queued and no state was changed."); }
    }

    /// <summary>
    /// Surveillance round pack: one PDF of every REM item in the current round with its
    /// evidence status and the pharmacy's sign-off.
    /// </summary>
    private async Task RenderRoundPackAsync()
    {
        // The session is required here because the job's ActorUserId is read from it inside the
        // background task.
        if (App.Session is null) { _resultBar.Show(NoticeTone.Info, "Sign in first."); return; }
        var items = App.Workspace.SurveillanceRoundPackItems();
        if (items.Count == 0)
        {
            _resultBar.Show(NoticeTone.Info, "No surveillance (REM) requirements imported; nothing to pack.");
            return;
        }
        var summary = App.Workspace.SurveillanceRound();
        var pharmacy = App.Workspace.EnsurePharmacy();
        // Summary text, e.g. 12 items with 5 evidenced and 3 verified gives "12 items · 5 with
        // evidence · 3 verified", with " · next event: …" added only when one is set.
        var roundLabel = $"{summary.Items} items · {summary.WithEvidence} with evidence · {summary.Verified} verified"
            + (summary.NextEvent is null ? "" : $" · next event: {summary.NextEvent}");
        var printerName = _printer.SelectedItem as string ?? "";
        if (printerName == NoPrinterItem) printerName = "";
        var copies = _copies;
        var duplex = _duplex.IsChecked == true;
        var model = new PdfComposer.RoundPackModel(
            pharmacy.Name, "QCPP remote assessment portal — surveillance round", "vendor questionnaire pack (REM items)", roundLabel, items, DateTime.UtcNow);
        try
        {
            await Task.Run(() =>
            {
                var bytes = App.Composer.ComposeRoundPack(model);
                // Unlike the checklist job, no SubjectId is set because the pack covers many
                // requirements.
                var job = new PrintJob { DocumentKind = "RemoteRoundPack", Title = $"Remote assessment round pack · {items.Count} items",
                    PrinterName = printerName, Copies = copies, Duplex = duplex,
                    State = PrintJobState.Prepared, ActorUserId = App.Session.UserId };
                var file = $"job-{job.Id}.pdf"; job.PdfRelativePath = file;
                File.WriteAllBytes(Path.Combine(AppData.PdfDir, file), bytes);
                App.Printer.RecordJob(job).GetAwaiter().GetResult();
                _lastRenderedJob = job.Id;
                _lastRenderedPdf = Path.Combine(AppData.PdfDir, file);
            });
            _resultBar.Show(NoticeTone.Ok, $"Round pack rendered: {items.Count} REM items in one PDF. 'Send to printer' submits it through CUPS; 'Open PDF externally' for emailing.");
            LoadJobs();
            ShowPreviewBody(App.Printer.RecentJobs(30).First(j => j.Id == _lastRenderedJob));
        }
        catch (Exception ex) { _resultBar.Show(NoticeTone.Error, $"Round pack rendering failed: {ex.Message}. Nothing was queued and no state was changed."); }
    }

    /// <summary>
    /// Submits the current job using the printer, copy count and duplex setting selected in the
    /// form at the moment of clicking, not the values recorded at render time.
    /// </summary>
    private void PrintLast()
    {
        if (_lastRenderedJob == Guid.Empty || !File.Exists(_lastRenderedPdf)) { _resultBar.Show(NoticeTone.Info, "Render a document first."); return; }
        var printer = _printer.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(printer) || printer == NoPrinterItem) { _resultBar.Show(NoticeTone.Info, "Choose a printer (none visible, press refresh)."); return; }
        var outcome = App.Printer.SubmitToPrinter(_lastRenderedPdf, printer, _copies, _duplex.IsChecked == true);
        var newState = outcome.Ok ? PrintJobState.SentToPrinter : PrintJobState.Failed;
        // The spooler outcome is written back to the same job row, together with its detail text
        // and spool job id; this call blocks the UI thread until the state is stored.
        App.Printer.UpdateJobState(_lastRenderedJob, newState, outcome.detail, outcome.SpoolJobId).GetAwaiter().GetResult();
        _resultBar.Show(outcome.Ok, outcome.detail);
        LoadJobs();
    }

    /// <summary>Print the same rendered PDF again (e.g. after a failed spooler round). No new PDF is produced.</summary>
    private void ReprintSelected()
    {
        // Pattern matching guards against no selection as well as any non-JobRow item.
        if (_jobs.SelectedItem is not JobRow row) { _resultBar.Show(NoticeTone.Info, "Select a job row."); return; }
        // Rebuilds the path from the job id using the same "job-{id}.pdf" naming as rendering,
        // instead of reading the stored relative path.
        var file = Path.Combine(AppData.PdfDir, $"job-{row.Id}.pdf");
        if (!File.Exists(file)) { _resultBar.Show(NoticeTone.Error, "The rendered PDF for this job is gone (cleaned up). Render again instead."); return; }
        var printer = _printer.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(printer) || printer == NoPrinterItem) { _resultBar.Show(NoticeTone.Info, "Choose a printer."); return; }
        var outcome = App.Printer.SubmitToPrinter(file, printer, _copies, _duplex.IsChecked == true);
        // The state is updated only when the job still exists in the database; otherwise the
        // submission result is shown but not recorded.
        var existing = App.Db.PrintJobs.FirstOrDefault(j => j.Id == row.Id);
        // Appends " (re-print)" to the detail so re-submissions can be told apart from first sends
        // in the jobs grid.
        if (existing is not null) App.Printer.UpdateJobState(row.Id, outcome.Ok ? PrintJobState.SentToPrinter : PrintJobState.Failed, outcome.detail + " (re-print)", outcome.SpoolJobId).GetAwaiter().GetResult();
        _resultBar.Show(outcome.Ok, outcome.detail);
        LoadJobs();
    }

    private void LoadJobs()
    {
        // JobRows may also set the current job, so this runs before UpdateSendEnabled.
        _jobs.ItemsSource = JobRows();
        // Counts the rows just bound to choose between the grid and the empty message; the null
        // check covers calls made before Build has created the host.
        if (_jobsHost is not null) _jobsHost.Refresh((_jobs.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().Count() ?? 0);
        UpdateSendEnabled();
    }

    /// <summary>Wraps a grid with an empty-state fallback; flip via Refresh(rowCount).</summary>
    private sealed record TableHost(Control Table, Control Empty, Panel Panel)
    {
        /// <summary>
        /// Exactly one of the two controls is visible: zero rows shows the empty message, any
        /// positive count shows the table.
        /// </summary>
        public void Refresh(int rowCount) { Table.IsVisible = rowCount > 0; Empty.IsVisible = rowCount == 0; }
    }
    /// <summary>
    /// Builds a TableHost whose empty-state control starts hidden, leaving the first Refresh call
    /// to decide which one shows.
    /// </summary>
    private static TableHost Host(Control table, double minHeight, string icon, string title, string hint, string hue = "Brush.Stone")
    {
        var empty = Ui.EmptyState(icon, title, hint, null, hue); empty.IsVisible = false;
        var panel = new Panel { MinHeight = minHeight }; panel.Children.Add(table); panel.Children.Add(empty);
        return new TableHost(table, empty, panel);
    }
}
