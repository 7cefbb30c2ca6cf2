/*
 * Builds the Library page: a corpus search box with its results list, a table of imported source
 * documents with text-extraction actions, a table of open interpretation issues with acknowledge
 * and resolve actions, a supersession overview and a two-document text compare. The constructor
 * creates the shared controls, then Build lays out the sections, then Load fills every table from
 * App.Workspace and App.TextIndex. Each action that changes stored data (extract, acknowledge,
 * resolve) calls Load again afterwards so the tables show the new state. Outcomes and validation
 * messages go to one shared notice bar, _resultBar, at the top of the page.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using DalviZa.Application;
using DalviZa.Desktop.ViewModels;
using DalviZa.Domain.Entities;

namespace DalviZa.Desktop.Views;

public class LibraryView : UserControl, IPageSearchFocus
{
    private readonly DataGrid _sources = Ui.Grid(36);
    /// <summary>
    /// Not readonly because it is assigned in SourcesSection, which runs after the constructor.
    /// Load reaches it through a null check.
    /// </summary>
    private TableHost _sourcesHost;
    private readonly TextBlock _sourceDetail;
    /// <summary>
    /// Becomes true on the first search and never goes back to false. After that, the introductory
    /// hint stays hidden even when a search returns nothing.
    /// </summary>
    private bool _searchRan;
    /// <summary>
    /// Issues and supersession grids get fixed heights. The sources grid is capped by MaxHeight in
    /// SourcesSection instead.
    /// </summary>
    private readonly DataGrid _issues = Ui.Grid(34).With(a => a.Height = 140);
    private readonly DataGrid _superseded = Ui.Grid(34).With(a => a.Height = 150);
    private readonly TextBox _searchBox;
    private readonly ListBox _results;
    private readonly Grid _resultsHost;
    private readonly Control _resultsEmpty;
    private readonly NoticeHost _resultBar;
    private readonly StackPanel _issueDetail;
    private readonly ListBox _diffLines;

    /// <summary>
    /// Every field used by Build is created before Content = Build(shell). Load runs last, so the
    /// grids and _sourcesHost exist when it fills them.
    /// </summary>
    public LibraryView(ShellViewModel shell)
    {
        _sourceDetail = new TextBlock
        {
            Classes = { "small" },
            Foreground = Ui.Br("Brush.Muted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 2, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _searchBox = new TextBox { Watermark = "Search the whole corpus. Try potency, mid-cycle, attestation." };
        _results = new ListBox { Height = 220, Classes = { "list" } };
        _resultsHost = new Grid();

        // Empty state for the results area, shown until the first search runs.
        var empty = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 8) };
        empty.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = Ui.Br("Brush.Muted"),
            VerticalAlignment = VerticalAlignment.Center
        });
        empty.Children.Add(new TextBlock
        {
            Classes = { "small" }, Foreground = Ui.Br("Brush.Muted"),
            Text = "Type a term and press Enter. Double-click a result opens the record; bracketed highlights mark the matched text.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        });
        _resultsEmpty = empty;
        _resultBar = new NoticeHost();
        _issueDetail = new StackPanel { Spacing = 6 };
        _diffLines = new ListBox { Height = 160, Background = Avalonia.Media.Brushes.Transparent };

        Content = Build(shell);
        Load();
    }

    private Control Build(ShellViewModel shell)
    {
        var root = new StackPanel { Margin = new Thickness(32, 28), Spacing = 14, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Ui.PageTitle(ShellPage.Library, "Search requirements, evidence and sources; open questions stay visible.",
            "Search every imported requirement, evidence record and source document, read the governing documents with their checksums, and track the interpretation questions that are deliberately kept open until a source settles them."));
        root.Children.Add(_resultBar);
        root.Children.Add(SearchSection(shell));
        root.Children.Add(SourcesSection());
        root.Children.Add(IssuesSection());
        root.Children.Add(SupersessionSection());
        root.Children.Add(CompareSection());
        return new ScrollViewer { Content = root };
    }

    private Control SearchSection(ShellViewModel shell)
    {
        Ui.Ax(_searchBox, "Corpus search", "Searches every requirement, evidence record and source document");
        Ui.Ax(_results, "Corpus search results", "Double-click a result to open the record");
        _results.ItemTemplate = SearchRowTemplate();

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        row.Margin = new Thickness(0, 0, 0, 8);
        // Enter in the box runs the same search as the button.
        _searchBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) RunSearch(); };
        row.Children.Add(_searchBox);
        row.Children.Add(
            Ui.PrimaryBtn("Search", minWidth: 110, axHelpText: "Run the corpus search")
                .With(b =>
                {
                    b.Height = 32;
                    b.Click += (_, _) => RunSearch();
                    b.Margin = new Thickness(8, 0, 0, 0);
                }));
        // Puts the button in the Auto column. The search box stays in column 0 and takes the
        // remaining width.
        Grid.SetColumn(row.Children[1], 1);
        // The list and the empty hint share one grid cell, and UpdateResultsHost decides which one
        // is visible.
        _resultsHost.Children.Add(_results);
        _resultsHost.Children.Add(_resultsEmpty);
        UpdateResultsHost();
        _results.DoubleTapped += (_, _) => OpenSelected(shell);

        return Ui.Section("Corpus search", Ui.Col(10, row, _resultsHost));
    }

    private Control SourcesSection()
    {
        // The second argument of each column is the property name on SourceDocRow it reads.
        // Renaming a record member without updating these strings leaves the column blank.
        _sources.Columns.Add(Ui.Col("Document", "DisplayName", 430));
        _sources.Columns.Add(Ui.Col("Role", "Role", 110));
        _sources.Columns.Add(Ui.Col("Version", "Version", 170));
        _sources.Columns.Add(Ui.Col("Full text", "Indexed", 100));
        _sources.Columns.Add(Ui.Col("Provenance", "Provenance", 230));
        _sources.MaxHeight = 260;
        _sources.SelectionChanged += (_, _) => ShowSourceDetail();

        var more = new Button { Classes = { "ghost" }, Content = "…", MinWidth = 32 };
        var openPdf = new MenuItem { Header = "Open source PDF…" };
        // Resolves the stored relative path through App.Store before handing it to the system
        // viewer.
        openPdf.Click += (_, _) =>
        {
            if (_sources.SelectedItem is SourceDocRow sd)
                Helpers.OpenWithSystemViewer(App.Store.AbsolutePath(sd.StoredRelativePath));
            else _resultBar.Show(NoticeTone.Info, "Select a source document first.");
        };
        var extractOne = new MenuItem { Header = "Extract full text (selected)" };
        extractOne.Click += (_, _) =>
        {
            if (_sources.SelectedItem is not SourceDocRow sd) { _resultBar.Show(NoticeTone.Info, "Select a source document first."); return; }
            // Extracts one document. The pages count from Extract is shown only in the success
            // message. Load afterwards turns that row's "Full text" cell to "indexed" once the
            // text is cached.
            var (ok, pages, err) = App.TextIndex.Extract(sd.Id);
            _resultBar.Show(ok,
                $"Extracted {pages} pages from “{sd.DisplayName}” into the search index. Ctrl+K and the search box now find words inside that document.",
                $"Extraction failed: {err}");
            Load();
        };
        var extractAll = new MenuItem { Header = "Extract and index all documents" };
        extractAll.Click += (_, _) =>
        {
            var all = App.Workspace.AllSourceDocuments();
            // firstErr starts empty, and only the first failing document's name and error are
            // kept. For example, 5 documents with 2 failures give done 3 and failed 2. Documents
            // run one after another on the click handler.
            int done = 0, failed = 0, pagesTotal = 0; string firstErr = "";
            foreach (var d in all)
            {
                var (ok, pages, err) = App.TextIndex.Extract(d.Id);
                if (ok) { done++; pagesTotal += pages; } else { failed++; if (firstErr == "") firstErr = d.DisplayName + ": " + err; }
            }
            // The tone is Ok only when every document succeeded. With no documents, done and
            // all.Count are both 0, so the tone is also Ok.
            _resultBar.Show(done == all.Count ? NoticeTone.Ok : NoticeTone.Info,
                $"Indexed {done} documents ({pagesTotal} pages). The full corpus text is now searchable.",
                $"Indexed {done} of {all.Count} documents ({pagesTotal} pages); {failed} failed; first failure: {firstErr}");
            Load();
        };
        more.Flyout = new Avalonia.Controls.Flyout
        {
            Content = new StackPanel { Children = { openPdf, extractOne, extractAll } }
        };

        // Wraps the sources grid so an empty corpus shows an icon and hint instead of an empty
        // table. Load then calls Refresh with the row count.
        _sourcesHost = Host(_sources, 260, "file-text", "No source documents imported", "The verified corpus appears here as documents are imported during setup - each with its checksum and provenance.", "Brush.Ink");
        return Ui.Section("Source documents (verified corpus)",
            Ui.Col(10, _sourcesHost.Panel, _sourceDetail), more);
    }

    private void ShowSourceDetail()
    {
        // Shows name, version and the shortened checksum for the selected row, and clears the line
        // when nothing is selected.
        _sourceDetail.Text = _sources.SelectedItem is SourceDocRow sd ? $"{sd.DisplayName} · {sd.Version} · sha256 {sd.ShaShort}" : "";
    }

    private Control IssuesSection()
    {
        _issues.Columns.Add(Ui.Col("Key", "Key", 170));
        _issues.Columns.Add(Ui.Col("Question", "Title", 470));
        _issues.Columns.Add(Ui.Col("Status", "Status", 150));
        _issues.Columns.Add(Ui.Col("Conservative planning", "Planning", 280));

        var btns = new WrapPanel();
        // All three buttons act on the selected issue row; each helper checks the selection
        // itself.
        btns.Children.Add(Ui.Btn("Show competing sources", null).With(b =>
        {
            b.Height = 32;
            b.Click += (_, _) => ShowIssueSources();
        }));
        btns.Children.Add(Ui.Btn("Acknowledge", null).With(b =>
        {
            b.Height = 32;
            b.Click += (_, _) => Acknowledge();
        }));
        btns.Children.Add(Ui.Btn("Resolve…", null).With(b =>
        {
            b.Height = 32;
            // Async because resolving waits on a prompt dialog for the resolution note.
            b.Click += async (_, _) => await ResolveAsync();
        }));
        Ui.WrapGaps(btns);

        return Ui.Section("Interpretation issues deliberately kept open",
            Ui.Col(10,
                Ui.Small("Where the program sources disagree (or wording needs confirmation), the app refuses to pick a side silently. The conservative reading is used for planning dates and is labelled PLANNING ONLY everywhere it appears. Acknowledging records that the pharmacy has seen it; resolving requires a note recording who settled it and which source is authoritative."),
                _issues, _issueDetail, btns));
    }

    private Control SupersessionSection()
    {
        _superseded.Columns.Add(Ui.Col("Retired evidence", "OldTitle", 330));
        _superseded.Columns.Add(Ui.Col("Replacement", "Replacement", 280));
        _superseded.Columns.Add(Ui.Col("Reason", "Reason", 220));
        // Links-affected and open-task counts are converted to strings in Load before binding.
        _superseded.Columns.Add(Ui.Col("Links affected", "AffectedReqs", 110));
        _superseded.Columns.Add(Ui.Col("Open re-link tasks", "OpenTasks", 130));
        return Ui.Section("Supersession review",
            Ui.Col(10,
                Ui.Small("Retired evidence versions with the requirement links that were affected. Each affected link already has a re-link task assigned to the requirement owner; this table is the impact overview."),
                _superseded));
    }

    private Control CompareSection()
    {
        _diffLines.ItemTemplate = DiffRowTemplate();
        var bar = new WrapPanel();
        bar.Children.Add(Ui.Btn("Compare full text of two documents…", null).With(b =>
        {
            b.Height = 32;
            b.Click += async (_, _) =>
            {
                // Only documents with a non-empty checksum are offered. Their 1-based position in
                // this list is the number the user types.
                var docs = App.Workspace.AllSourceDocuments().Where(d => d.Sha256Hex.Length > 0).ToList();
                if (docs.Count < 2) { _resultBar.Show(NoticeTone.Info, "Two source documents are needed for a compare."); return; }
                var listing = string.Join("\n", docs.Select((d, i) => $"{i + 1}. {d.DisplayName} ({d.FileName})"));
                // Only the first prompt includes the numbered listing; the second asks for a
                // number from the same list.
                var a = await Dialogs.Prompt(this, "Compare source versions · the OLDER version", "Number of the first document…\n" + listing);
                // Cancelling or entering anything outside 1..docs.Count stops silently. For
                // example, with 4 documents, "3" selects docs[2] and "5" or "0" ends the compare.
                if (a == null || !int.TryParse(a, out int ai) || ai < 1 || ai > docs.Count) return;
                var b2 = await Dialogs.Prompt(this, "Compare source versions · the NEWER version", "Number of the second document");
                if (b2 == null || !int.TryParse(b2, out int bi) || bi < 1 || bi > docs.Count) return;
                var (ok, err, header, lines) = DalviZa.Infrastructure.Services.SourceCompare.DiffDocuments(
                    App.TextIndex, docs[ai - 1], docs[bi - 1]);
                // The header is shown on success and the error on failure, both in the shared
                // notice bar.
                _resultBar.Show(ok ? NoticeTone.Ok : NoticeTone.Info, ok ? header : err);
                // At most 150 diff lines are shown, each wrapped in DiffRow so the template can
                // bind its Line property.
                _diffLines.ItemsSource = lines.Take(150).Select(l => new DiffRow(l)).ToList();
            };
        }));
        Ui.WrapGaps(bar);
        return Ui.Section("Compare source versions",
            Ui.Col(10, bar, Ui.Small("Diff runs on the cached full-text extractions (both documents get extracted on demand). '+ ' lines exist only in the newer document; '- ' lines only in the older."), _diffLines));
    }

    private void Load()
    {
        // The checksum column keeps the first 12 hex characters plus "…". A 64-character SHA-256
        // becomes 12 characters and an ellipsis, while a shorter value is kept whole but still
        // gets the ellipsis. "indexed" appears only when the text index already holds extracted
        // text for that checksum.
        _sources.ItemsSource = App.Workspace.AllSourceDocuments().Select(d => new SourceDocRow(d.Id,
            d.DisplayName, d.Role, d.SourceVersion, (d.Sha256Hex.Length > 12 ? d.Sha256Hex[..12] : d.Sha256Hex) + "…", App.TextIndex.IsCached(d.Sha256Hex) ? "indexed" : "—", d.ProvenanceNote, d.StoredRelativePath)).ToList();
        _issues.ItemsSource = App.Workspace.Issues().Select(i =>
            new IssueRow(i.Id, i.Key, i.Title, i.Status, i.ConservativePlanning)).ToList();
        _superseded.ItemsSource = App.Workspace.SupersessionReview().Select(r =>
            new SupersededRow(r.OldTitle, r.ReplacementTitle, r.Reason, r.AffectedRequirementLinks.ToString(), r.OpenTaskCount.ToString())).ToList();

        // Recounts the rows just loaded, so the empty state appears exactly when the workspace has
        // no source documents.
        _sourcesHost?.Refresh(_sources.ItemsSource?.Cast<object>().Count() ?? 0);
        // Every reload resets the issue selection to the first row. After acknowledging or
        // resolving, the selection therefore moves back to the top.
        SelectFirstIssue();
    }

    private void SelectFirstIssue()
    {
        // The type check holds because Load always assigns a List<IssueRow>. With zero issues the
        // selection is left alone.
        if (_issues.ItemsSource is List<IssueRow> rows && rows.Count > 0)
            _issues.SelectedIndex = 0;
    }

    private void RunSearch()
    {
        _searchRan = true;
        // Null text becomes an empty query. At most 60 results are requested, and the session's
        // read-only flag is passed through, defaulting to false when there is no session.
        _results.ItemsSource = App.Search.Query(_searchBox.Text ?? "", 60, App.Session?.ReadOnly ?? false)
            .Select(r => new SearchRow(r.Kind, r.Title, r.Excerpt, r.Meta, r.Id, r.RefCode)).ToList();
        // Refreshes visibility after replacing the items, because ItemCount has just changed.
        UpdateResultsHost();
        if (_results.ItemCount == 0)
            _resultBar.Show(NoticeTone.Info, "Nothing matched. The LIKE fallback also ran. Try a shorter term.");
    }

    private void UpdateResultsHost()
    {
        // There are three states. Before any search, the list is hidden and the hint is shown.
        // After a search with results, only the list shows. After a search with no results, both
        // are hidden and the notice bar explains.
        bool hasRows = _results.ItemCount > 0;
        _results.IsVisible = hasRows;
        _resultsEmpty.IsVisible = !hasRows && !_searchRan;
    }

    private void OpenSelected(ShellViewModel shell)
    {
        // Converts the row to the shell's SearchResultRow, which takes Id before Meta and does not
        // carry RefCode.
        if (_results.SelectedItem is SearchRow r)
            shell.OpenResult(new SearchResultRow(r.Kind, r.Title, r.Excerpt, r.Id, r.Meta));
    }

    /// <summary>
    /// Null when no row is selected or the selection is not an IssueRow; the action helpers treat
    /// null as "nothing selected".
    /// </summary>
    private IssueRow SelectedIssue => _issues.SelectedItem as IssueRow;

    private void ShowIssueSources()
    {
        var row = SelectedIssue;
        if (row == null) { _resultBar.Show(NoticeTone.Info, "Select an interpretation issue first."); return; }
        // Reads the issue again from the workspace by Id, so the detail reflects stored data
        // rather than the grid row.
        var issue = App.Workspace.Issues().First(i => i.Id == row.Id);
        _issueDetail.Children.Clear();
        _issueDetail.Children.Add(Ui.Label("SOURCES · VERBATIM, AS RETRIEVED"));
        try
        {
            // A blank SourcesJson is read as an empty array, so no source cards are drawn.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(issue.SourcesJson) ? "[]" : issue.SourcesJson);
            // A root that is not an array also produces no cards rather than an error.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement>();
            foreach (var s in items)
            {
                // Each property is optional and falls back to an empty string. A missing
                // "reference" and a JSON null both end up as empty text on the card.
                string reference = s.TryGetProperty("reference", out var r) ? r.GetString() : "";
                string text = s.TryGetProperty("text", out var t) ? t.GetString() : "";
                string file = s.TryGetProperty("file", out var f) ? f.GetString() : "";
                string lines = s.TryGetProperty("approxLines", out var l)
                    ? (l.ValueKind == JsonValueKind.String ? l.GetString() : "")
                    : "";
                var card = new StackPanel { Spacing = 2 };
                card.Children.Add(new TextBlock { FontWeight = Avalonia.Media.FontWeight.Medium, Text = reference ?? "", TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Classes = { "monoSm" }, Text = text ?? "", TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Classes = { "small" }, Text = file + (string.IsNullOrEmpty(lines) ? "" : " · approx. lines " + lines), TextWrapping = TextWrapping.Wrap });
                _issueDetail.Children.Add(Ui.Card(card));
            }
        }
        catch (JsonException) { _issueDetail.Children.Add(new TextBlock { Classes = { "small" }, Text = "(source list unreadable; see coverage ledger)" }); }

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The status chip's tone comes from IssueTone.
        meta.Children.Add(Ui.Chip(issue.Status, IssueTone(issue.Status)));
        meta.Children.Add(new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Text = "Retrieved " + issue.RetrievedDate + " · pack " + issue.PackVersion });
        _issueDetail.Children.Add(meta);
        // The resolution note is shown only when the status is exactly "resolved".
        if (issue.Status == "resolved") _issueDetail.Children.Add(Ui.Lead("RESOLVED: " + issue.ResolutionNote));
    }

    /// <summary>
    /// Any status other than "resolved" or "acknowledged", including an unrecognised one, is shown
    /// as a warning.
    /// </summary>
    private static string IssueTone(string status) => status switch
    {
        "resolved" => "ok",
        "acknowledged" => "info",
        _ => "warn"
    };

    private void Acknowledge()
    {
        var row = SelectedIssue;
        if (row == null) { _resultBar.Show(NoticeTone.Info, "Select an interpretation issue first."); return; }
        // The current session is passed along with the issue Id. Success or the returned error is
        // reported, and the tables are reloaded in either case.
        var result = App.Workspace.AcknowledgeIssue(row.Id, App.Session);
        _resultBar.Show(result.Ok, "Acknowledged; recorded in the audit trail. The conservative planning reading still applies.", result.Error);
        Load();
    }

    private async Task ResolveAsync()
    {
        var row = SelectedIssue;
        if (row == null) { _resultBar.Show(NoticeTone.Info, "Select an interpretation issue first."); return; }
        string note = await Dialogs.Prompt(this, "Resolution record (required)", "Who settled this, and which source is taken as authoritative?");
        // A cancelled or blank note ends here without calling ResolveIssue, so an issue is never
        // resolved without a note.
        if (string.IsNullOrWhiteSpace(note)) return;
        var result = App.Workspace.ResolveIssue(row.Id, note, App.Session);
        _resultBar.Show(result.Ok, "Resolved and recorded. Planning flags for this question can now follow the settled source.", result.Error);
        Load();
    }

    private static FuncDataTemplate<object> SearchRowTemplate()
    {
        // Builds three lines per result: title with reference code, kind with meta, and a trimmed
        // excerpt. The binding paths must match SearchRow property names. The true argument lets
        // Avalonia recycle built controls between rows.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Spacing = 2 };
            var line1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Title"));
            line1.Children.Add(title);
            var refCode = new TextBlock { Classes = { "monoSm" }, Foreground = Ui.Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center };
            refCode.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("RefCode"));
            line1.Children.Add(refCode);
            var line2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            var kind = new TextBlock { Classes = { "monoSm" }, Foreground = Ui.Br("Brush.Green") };
            kind.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Kind"));
            var meta = new TextBlock { Classes = { "small" } };
            meta.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Meta"));
            line2.Children.Add(kind);
            line2.Children.Add(meta);
            var excerpt = new TextBlock { Classes = { "small" }, TextTrimming = TextTrimming.CharacterEllipsis };
            excerpt.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Excerpt"));
            panel.Children.Add(line1);
            panel.Children.Add(line2);
            panel.Children.Add(excerpt);
            return panel;
        }, true);
    }

    private static FuncDataTemplate<object> DiffRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var tb = new TextBlock { Classes = { "monoSm" }, VerticalAlignment = VerticalAlignment.Center };
            // Binds to DiffRow.Line; the '+ ' and '- ' prefixes come from the compare service
            // unchanged.
            tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Line"));
            return tb;
        }, true);
    }

    /// <summary>
    /// Fills the box and searches immediately, as if the user had typed the text and pressed Enter.
    /// </summary>
    public void OpenLibrarySearch(string text)
    {
        _searchBox.Text = text;
        RunSearch();
    }

    public void FocusSearch()
    {
        _searchBox.Focus();
        // Selecting the existing text lets the next keystrokes replace the previous query.
        _searchBox.SelectAll();
    }

    /// <summary>
    /// Filtering this page means running a corpus search with the given text.
    /// </summary>
    public void SetFilter(string text) => OpenLibrarySearch(text);

    /// <summary>
    /// Stacks the table and an empty-state control in one Panel so they overlap. The empty state
    /// starts hidden until Refresh is called with a row count.
    /// </summary>
    private static TableHost Host(Control table, double minHeight, string icon, string title, string hint, string hue = "Brush.Stone")
    {
        var empty = Ui.EmptyState(icon, title, hint, null, hue);
        empty.IsVisible = false;
        var panel = new Panel { MinHeight = minHeight };
        panel.Children.Add(table);
        panel.Children.Add(empty);
        return new TableHost(table, empty, panel);
    }

    /// <summary>
    /// Property names are the binding paths used by the grid columns in SourcesSection.
    /// StoredRelativePath is carried for the open-PDF action but is not shown as a column.
    /// </summary>
    public record SourceDocRow(Guid Id, string DisplayName, string Role, string Version, string ShaShort, string Indexed, string Provenance, string StoredRelativePath);

    public record IssueRow(Guid Id, string Key, string Title, string Status, string Planning);

    public record SupersededRow(string OldTitle, string Replacement, string Reason, string AffectedReqs, string OpenTasks);

    /// <summary>
    /// RefCode defaults to empty, so results without a reference code show nothing beside the
    /// title.
    /// </summary>
    public record SearchRow(string Kind, string Title, string Excerpt, string Meta, Guid Id, string RefCode = "");

    public record DiffRow(string Line);

    private sealed record TableHost(Control Table, Control Empty, Panel Panel)
    {
        /// <summary>
        /// Exactly one of the table and the empty state is visible: the table when rowCount is
        /// above zero, the empty state at zero.
        /// </summary>
        public void Refresh(int rowCount)
        {
            Table.IsVisible = rowCount > 0;
            Empty.IsVisible = rowCount == 0;
        }
    }
}
