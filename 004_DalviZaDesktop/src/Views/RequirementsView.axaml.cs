/*
 * Builds the requirements page in code: a left list of requirements grouped by segment and
 * narrowed by a text filter, and a right detail pane rebuilt from a RequirementDetail whenever a
 * requirement is picked. LoadList fetches rows from App.Workspace and filters them into _items,
 * RefillList turns _items into header and leaf entries in _entries, and picking a leaf calls
 * LoadDetail, which fetches the detail and hands it to BuildDetail. Most edits go through
 * App.Workspace and then call Reload, which runs LoadList and LoadDetail again; notes are written
 * to App.Db directly. The selected item, the open detail id and the static set of collapsed
 * section labels are shared by these steps. BuildListHead and BuildSegmentedControl must run
 * before the first LoadList, because LoadList writes to _listCount and to all four segment
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DalviZa.Application;
using DalviZa.Desktop.ViewModels;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Desktop.Views;

// The requirement workspace: a left pane holding a segmented control over
// Areas | Round | Readiness | Rules, a filter, and a scrolling list grouped
// into collapsible sections. The detail on the right is a header, a state band
// (readiness stepper, owner token, one next-action button), a tab row, and a
// single host holding the active tab panel.
public partial class RequirementsView : UserControl, IPageSearchFocus
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// The detail most recently loaded by LoadDetail. BuildDetail reads it, and the ⋯ readiness
    /// menu and the notes save use it at click time rather than the detail captured when their
    /// controls were built.
    /// </summary>
    private RequirementDetail _detail;
    /// <summary>
    /// Set when the Evidence tab is built. ReviewEvidenceSelected reads its selection; until that
    /// tab has been opened it is null, and the review buttons report that no row is selected.
    /// </summary>
    private DataGrid _evidenceGrid;
    /// <summary>
    /// Replaced by a new bar on every BuildDetail. ShowResult and ShowResultSafe do nothing while
    /// it is null, so messages raised before the first detail is built are dropped.
    /// </summary>
    private NoticeHost _resultBar;
    private TextBox _notesBox;
    /// <summary>
    /// The open requirement's Guid kept as text; Reload and AssignAllOwnersToMe parse it back. It
    /// stays null until the first detail loads and keeps its previous value when a lookup finds
    /// nothing.
    /// </summary>
    private string _currentDetailId;

    /// <summary>
    /// The flat sequence the list shows: section headers and requirement rows mixed in display
    /// order. ContainerPrepared uses a container's index into this collection to decide whether it
    /// gets the band class.
    /// </summary>
    private readonly ObservableCollection<ListEntry> _entries = new();
    /// <summary>
    /// Static, so collapsed sections stay collapsed across every instance of this view. Keys are
    /// the exact labels passed to Section, so in the Areas segment a domain and each of its "domain
    /// · area" sub-sections collapse independently.
    /// </summary>
    private static readonly HashSet<string> _collapsedSections = new();
    /// <summary>
    /// The rows left by the last LoadList filter, as RequirementItem wrappers. OpenById may append
    /// one row the filter hid, and RefillList builds its entries only from this list.
    /// </summary>
    private List<RequirementItem> _items = new();

    // The user's actual pick: the one row that is highlighted, and what the
    // detail is built from.
    private RequirementItem _selectedItem;
    /// <summary>
    /// Index into _segButtons and the switch in RefillList and SegmentKeys; SetSegment is the only
    /// place that changes it.
    /// </summary>
    private int _segment; // Areas | Round | Readiness | Rules
    private readonly List<Button> _segButtons = new();
    /// <summary>
    /// Its visibility and header are set by LoadList, so the count in its text matches the rows
    /// fetched at the last load.
    /// </summary>
    private MenuItem _assignItem;
    private TextBlock _listCount;
    /// <summary>
    /// Construction order matters: the list head and segment buttons must exist before LoadList
    /// writes into them, and both event handlers are attached before the first load so selections
    /// made during it are handled.
    /// </summary>
    public RequirementsView(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        // Every change to the filter text queries the workspace again and rebuilds the list,
        // rather than only re-filtering the rows already held.
        FilterBox.TextChanged += (_, _) => LoadList();
        BuildListHead();
        BuildSegmentedControl();
        // A click on a requirement row opens its detail; a click on a section header toggles that
        // section. ToggleSection rebuilds the list and may set SelectedItem again, which runs this
        // handler a second time for the kept row.
        ReqList.SelectionChanged += (_, _) =>
        {
            // Entry-driven highlight: only the clicked entry shows selected.
            var le = ReqList.SelectedItem as ListLeafEntry;
            // Every leaf's Selected flag is rewritten, true only for the entry that is the
            // selected object itself, so when a header is picked all rows show as unselected.
            foreach (var e in _entries.OfType<ListLeafEntry>())
                e.Selected = ReferenceEquals(e, le);
            if (le is not null)
            {
                _selectedItem = le.Leaf;
                // Runs on each selection, including when RefillList or Reload re-selects the same
                // row, so the detail pane is rebuilt each time.
                LoadDetail(le.Leaf.Id);
            }
            else if (ReqList.SelectedItem is ListHeaderEntry h)
            {
                ToggleSection(h.Label);
            }
        };

        // No zebra banding: rows sit on the white set, only the header band is grey.
        ReqList.ContainerPrepared += (_, e) =>
        {
            // An index beyond _entries passes null, which strips any band class from the
            // container.
            if (e.Container is Control c)
                ApplyBandClass(c, e.Index < _entries.Count ? _entries[e.Index] : null);
        };

        // This first load runs with _segment still at 0; SetSegment then sets the real segment and
        // loads again. When no search jump set Program.RenderSegment, the page opens on segment 2,
        // Readiness.
        LoadList();
        SetSegment(Program.RenderSegment ?? 2); // search jump overrides the default
        // Open on the first requirement when nothing is picked yet.
        if (_selectedItem is null)
        {
            // Takes the first row of the segment now shown. Setting ReqList.SelectedItem fires the
            // selection handler, which records the row again and loads its detail; an empty
            // segment leaves the detail pane blank.
            var firstLead = _entries.OfType<ListLeafEntry>().FirstOrDefault()?.Leaf;
            if (firstLead is not null)
            {
                _selectedItem = firstLead;
                ReqList.SelectedItem = _entries.OfType<ListLeafEntry>().First(e => e.Leaf == firstLead);
            }
        }
    }

    // The list's header: hue token, title, requirement count, and a ⋯ menu of
    // list actions.
    private void BuildListHead()
    {
        // The Requirements page's hue entry: Item4 fills the token, Item2 is the icon name handed
        // to Ui.Lucide, and Item3 is the icon's brush.
        var hue = Ui.HueTable[ShellPage.Requirements];
        var token = new Border().With(b =>
        {
            b.Width = 20; b.Height = 20; b.CornerRadius = new Avalonia.CornerRadius(6);
            b.Background = Ui.Br(hue.Item4);
            b.Child = Ui.Lucide(hue.Item2, 12, Ui.Br(hue.Item3), true, 2);
            b.VerticalAlignment = VerticalAlignment.Center;
        });
        _listCount = new TextBlock();
        _listCount.Classes.Add("small");
        _listCount.Foreground = Ui.Br("Brush.Muted");
        _listCount.VerticalAlignment = VerticalAlignment.Center;
        // Quiet actions behind a ⋯.
        _assignItem = new MenuItem { Header = "Assign unassigned to me" };
        // The menu item is kept in a field so LoadList can hide it or put the current unassigned
        // count in its header.
        _assignItem.Click += (_, _) => AssignAllOwnersToMe();
        var menu = new MenuFlyout();
        menu.Items.Add(_assignItem);
        var more = new Button { Content = "⋯" }.With(b =>
        {
            b.Classes.Add("ghost"); b.Width = 26; b.Height = 26;
            b.Padding = new Thickness(0); b.VerticalAlignment = VerticalAlignment.Center; b.FontSize = 14;
            ToolTip.SetTip(b, "List actions");
            b.Flyout = menu;
        });
        var title = new TextBlock
        {
            Classes = { "headline" }, Text = "Requirements", VerticalAlignment = VerticalAlignment.Center
        };
        // Children are added in any order; the column indexes set below decide their placement.
        ListHeadHost.Children.Add(token);
        ListHeadHost.Children.Add(title);
        ListHeadHost.Children.Add(_listCount);
        ListHeadHost.Children.Add(more);
        Grid.SetColumn(token, 0);
        Grid.SetColumn(title, 1);
        title.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_listCount, 2);
        _listCount.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(more, 3);
        // The title column takes all remaining width, which pushes the count and the ⋯ button to
        // the right edge.
        ListHeadHost.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
    }

    // A segmented control: a bordered pill with 1px dividers.
    private void BuildSegmentedControl()
    {
        var outer = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(6),
            BorderBrush = Ui.Br("Brush.ControlBorder"), BorderThickness = new Thickness(1),
            Background = Ui.Br("Brush.Surface")
        }.With(b => b.Padding = new Thickness(2));
        var track = new StackPanel { Orientation = Orientation.Horizontal };
        // Four cells, one per segment, left without text here; LoadList fills in their labels and
        // counts.
        for (var i = 0; i < 4; i++)
        {
            // A 1px divider goes before every cell but the first, giving three dividers between
            // four cells.
            if (i > 0) track.Children.Add(new Border
            {
                Width = 1, Margin = new Thickness(1, 4), VerticalAlignment = VerticalAlignment.Stretch,
                Background = Ui.Br("Brush.Divider")
            });
            // A for-loop variable is shared by all iterations, so each click handler captures this
            // per-iteration copy; capturing i would send every click to segment 4.
            var index = i;
            var seg = new Button { Height = 24, FontSize = 12, FontWeight = FontWeight.Medium, Padding = new Thickness(9, 0) }
                .With(b => b.Classes.Add("segcell"));
            seg.Click += (_, _) => SetSegment(index);
            _segButtons.Add(seg);
            track.Children.Add(seg);
        }
        outer.Child = track;
        SegHost.Children.Add(outer);
    }

    // Section headers get the band class; rows drop it.
    private static void ApplyBandClass(Control container, object item)
    {
        // List containers are reused for other items, so a row must drop the class explicitly or
        // it could keep the band look from a header it displayed earlier.
        if (item is ListHeaderEntry)
        {
            container.Classes.Add("band");
            return;
        }
        container.Classes.Remove("band");
    }

    // The assign task: set the current user as owner on every requirement that
    // has no owner, in one action, then reload the open requirement.
    private void AssignAllOwnersToMe()
    {
        var session = App.Session;
        // A missing or read-only session makes the action do nothing, with no message.
        if (session is null || session.ReadOnly) return;

        // The workspace returns how many requirements received an owner; the list is reloaded so
        // the owner state and the menu count update.
        var n = App.Workspace.AssignAllOwnersToUser(session.UserId, session);
        LoadList();
        // The message picks the plural by count: 1 gives "Owner recorded on 1 requirement.", 3
        // gives "Owner recorded on 3 requirements.", and 0 or less gives the nothing-left message.
        ShowResult(n <= 0
            ? $"No unassigned requirements left."
            : $"Owner recorded on {n} requirement{(n == 1 ? "" : "s")}.");
        // The open detail is rebuilt only when something changed and a requirement is open, so its
        // owner token shows the new owner.
        if (n > 0 && Guid.TryParse(_currentDetailId, out var reloadId))
            LoadDetail(reloadId);
    }

    private void SetSegment(int i)
    {
        // The segment is set before LoadList, because RefillList and SegmentKeys both switch on
        // _segment.
        _segment = i;
        RefreshSegmentVisual();
        LoadList();
    }

    private void RefreshSegmentVisual()
    {
        // Exactly one button, the one matching _segment, carries the "on" class.
        for (var i = 0; i < _segButtons.Count; i++)
            if (i == _segment) _segButtons[i].Classes.Add("on");
            else _segButtons[i].Classes.Remove("on");
    }

    // The segment a requirement of this kind is listed under.
    private static int SegmentFor(RefKind kind) => RequirementDisplay.SegmentIndex(kind);

    // The search jump: show this requirement's segment, with it selected, and
    // scroll the list to it.
    public void OpenById(Guid id)
    {
        // Looks first in the filtered rows; if the filter hides the target, the unfiltered rows
        // are fetched so the jump can still find it. An id that is not in the workspace ends the
        // jump with nothing changed.
        var it = _items.FirstOrDefault(i => i.Id == id);
        if (it is null)
        {
            _items = App.Workspace.RequirementRows(App.Session)
                .Select(r => new RequirementItem(r)).ToList();
            it = _items.FirstOrDefault(i => i.Id == id);
        }
        if (it is null) return;

        SetSegment(SegmentFor(it.RefKind));
        // SetSegment filters the list again; a requirement the filter hides is listed beside the
        // filter's matches so it can be selected.
        if (_items.All(i => i.Id != id)) _items.Add(it);
        // SegmentKeys reads _segment, which SetSegment has just changed, so these are the sections
        // of the target's own segment; removing them expands the path down to its row.
        foreach (var k in SegmentKeys(it)) _collapsedSections.Remove(k);
        _selectedItem = _items.FirstOrDefault(i => i.Id == id);
        // Rebuilt from _items, which now holds the target even when the filter excludes it, with
        // its sections open.
        RefillList();
        var entry = _entries.FirstOrDefault(
            x => x is ListLeafEntry le && le.Leaf.Id == id);
        // Selecting the entry fires the selection handler, which loads the detail.
        if (entry is not null) ReqList.SelectedItem = entry;
        // Loads the detail even when no row for it was listed, so the jump always opens the
        // requirement.
        if (_selectedItem is not null) LoadDetail(_selectedItem.Id);
    }

    public void FocusSearch()
    {
        // Focuses the filter and selects any existing text so typing replaces it.
        FilterBox.Focus();
        FilterBox.SelectAll();
    }

    /// <summary>
    /// Setting the text raises TextChanged, which reloads the list with the new filter.
    /// </summary>
    public void SetFilter(string text) => FilterBox.Text = text;

    // ---------------------------------------------------------------------
    // List — segmented control + filter + collapsible section cards
    // ---------------------------------------------------------------------
    private void LoadList()
    {
        // All rows visible to the session, before filtering; the counts below use this full set.
        var rows = App.Workspace.RequirementRows(App.Session);
        // Counts rows per segment; RequirementDisplay.SegmentIndex must return 0 to 3 or this
        // indexing throws. For rows whose kinds map to 1, 2, 2 and 3, the buttons read "Round 1",
        // "Readiness 2" and "Rules 1"; Areas shows no count.
        var byKind = new int[4];
        foreach (var r in rows) byKind[RequirementDisplay.SegmentIndex(r.RefKind)]++;

        _segButtons[0].Content = "Areas";
        _segButtons[1].Content = $"Round {byKind[1]}";
        _segButtons[2].Content = $"Readiness {byKind[2]}";
        _segButtons[3].Content = $"Rules {byKind[3]}";
        // The total ignores the filter, so it stays the same while the user types.
        _listCount.Text = $"{rows.Count} requirements";

        // A blank or null filter keeps every row. Otherwise a row stays when the trimmed text
        // appears, ignoring case, in its display title, its reference or its kind label, so "poli"
        // keeps every row whose kind label is "Policy".
        var filter = FilterBox.Text?.Trim() ?? "";
        _items = rows.Select(r => new RequirementItem(r))
            .Where(i => filter.Length == 0 ||
                        i.DisplayTitleText.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                        i.Ref.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                        i.KindLabel.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        RefillList();

        // Counted over all rows, not the filtered ones, so the assign action reflects the whole
        // workspace.
        var unassigned = rows.Count(r => r.OwnerUnassigned);
        if (_assignItem is not null)
        {
            // Shown only to a signed-in editor when at least one requirement lacks an owner; with
            // 4 unowned rows the header reads "Assign 4 unassigned to me".
            _assignItem.IsVisible = App.Session is { } s && !s.ReadOnly && unassigned > 0;
            if (_assignItem.IsVisible) _assignItem.Header = $"Assign {unassigned} unassigned to me";
        }
    }

    // The section labels a requirement sits under in the current segment, as
    // the keys used by the collapsed set, the search jump and a reload.
    private List<string> SegmentKeys(RequirementItem i)
    {
        // These labels must match the ones RefillList passes to Section, or expanding a row's
        // sections in OpenById and Reload would miss.
        switch (_segment)
        {
            case 1:
                return new List<string> { "Remote round" };
            case 2:
                return new List<string> { "Readiness list" };
            case 3:
                return new List<string> { SectionLabel(i.KindLabel) };
            default:
                // Areas lists a row under two sections, its domain and the "domain · area"
                // sub-section, so for domain D and area A the keys are "D" and "D · A".
                return new List<string> { i.DomainLabel, $"{i.DomainLabel} · {i.Area}" };
        }
    }

    // The plural section heading for a rules kind.
    internal static string SectionLabel(string kind) => kind switch
    {
        "Program rule" => "Program rules",
        "Terms and conditions" => "Terms and conditions",
        "Policy" => "Policies",
        "Obligation" => "Obligations",
        _ => kind,
    };

    // Band and pill brush keys for a section's hue.
    private static (string, string) BandTokens(string hue) => hue switch
    {
        "Brush.Ink" => ("Brush.BandInk", "Brush.Sage"),
        "Brush.Teal" => ("Brush.BandTeal", "Brush.TealTint"),
        "Brush.Clay" => ("Brush.BandClay", "Brush.ClayTint"),
        "Brush.Berry" => ("Brush.BandBerry", "Brush.BerryTint"),
        "Brush.Umber" => ("Brush.BandUmber", "Brush.UmberTint"),
        _ => ("Brush.BandStone", "Brush.StoneTint"),
    };

    /// <summary>
    /// Rebuilds _entries from _items for the current segment without querying the workspace, and
    /// restores the highlighted row when it is still listed.
    /// </summary>
    private void RefillList()
    {
        // The selected requirement's instance in the current _items, found by id; null when
        // nothing is selected or the filter removed it.
        var previous = _items.FirstOrDefault(i => i.Id == _selectedItem?.Id);
        _entries.Clear();
        switch (_segment)
        {
            case 0: // Areas — domain > area > requirements
                // Areas takes only rows whose kind maps to segment 0. Domains and their areas
                // appear in the order they first occur in _items; only the rows inside an area are
                // sorted, by RefOrder.Comparer.
                var domains = _items.Where(i => RequirementDisplay.SegmentIndex(i.RefKind) == 0).ToList();
                foreach (var domain in domains.Select(i => i.DomainLabel).Distinct().ToList())
                {
                    // The domain header counts every row in the domain and takes its hue from the
                    // domain's first row.
                    Section(domain, domains.Where(i => i.DomainLabel == domain).ToList(),
                        domains.First(i => i.DomainLabel == domain).AreaHueKey);
                    // A collapsed domain keeps its header but skips all its area headers and rows.
                    if (_collapsedSections.Contains(domain)) continue;
                    foreach (var area in domains.Where(i => i.DomainLabel == domain).Select(i => i.Area).Distinct().ToList())
                    {
                        var sub = domain + " · " + area;
                        Section(sub, domains.Where(i => i.DomainLabel == domain && i.Area == area).ToList(),
                            domains.First(i => i.DomainLabel == domain && i.Area == area).AreaHueKey);
                        if (_collapsedSections.Contains(sub)) continue;
                        foreach (var r in domains.Where(i => i.DomainLabel == domain && i.Area == area)
                                     .OrderBy(i => i.Ref, RefOrder.Comparer))
                            Lead(r);
                    }
                }
                break;
            case 1: // Round — remote round requirements
                // Round lists only Surveillance rows and Readiness only Hitlist rows. Their single
                // header is added even when no row matches, and then shows an empty count.
                Section("Remote round", _items.Where(i => i.RefKind == RefKind.Surveillance).ToList(), "Brush.Ink");
                if (!_collapsedSections.Contains("Remote round"))
                    foreach (var r in _items.Where(i => i.RefKind == RefKind.Surveillance)
                                 .OrderBy(i => i.Ref, RefOrder.Comparer)) Lead(r);
                break;
            case 2: // Readiness — readiness list requirements
                Section("Readiness list", _items.Where(i => i.RefKind == RefKind.Hitlist).ToList(), "Brush.Ink");
                if (!_collapsedSections.Contains("Readiness list"))
                    foreach (var r in _items.Where(i => i.RefKind == RefKind.Hitlist)
                                 .OrderBy(i => i.Ref, RefOrder.Comparer)) Lead(r);
                break;
            default: // Rules — program rules, T&Cs, policies, obligations, in their own cards
                // Rules groups rows by kind label under the plural heading from SectionLabel, and
                // the collapse key is that plural heading, not the raw kind.
                var rules = _items.Where(i => RequirementDisplay.SegmentIndex(i.RefKind) == 3).ToList();
                foreach (var kind in rules.Select(i => i.KindLabel).Distinct().ToList())
                {
                    Section(SectionLabel(kind), rules.Where(i => i.KindLabel == kind).ToList(), "Brush.Stone");
                    if (_collapsedSections.Contains(SectionLabel(kind))) continue;
                    foreach (var r in rules.Where(i => i.KindLabel == kind).OrderBy(i => i.Ref, RefOrder.Comparer)) Lead(r);
                }
                break;
        }
        // Shown only when the filter leaves no rows at all; a segment that is empty while other
        // segments still have matches gets no such line.
        if (_items.Count == 0)
            _entries.Add(new ListHeaderEntry { Label = "No requirements match this filter", Count = "", Collapsible = false });

        // Reassigning the same collection keeps the list bound to _entries.
        ReqList.ItemsSource = _entries;
        // Restores the highlight on the rebuilt row for the same requirement; setting SelectedItem
        // runs the selection handler, which reloads the detail.
        if (previous is not null && _selectedItem?.Id == previous.Id)
        {
            var back = _entries.FirstOrDefault(e => e is ListLeafEntry le && le.Leaf == previous);
            if (back is not null) ReqList.SelectedItem = back;
        }

        // A collapsible section header with its started count and hue brushes.
        void Section(string label, List<RequirementItem> members, string hueKey)
        {
            // Counts every member past NotStarted, so 5 members with 2 in progress and 1 verified
            // give "3 of 5 started" and "3 / 5"; a section with no members shows blank counts.
            var started = members.Count(m => m.Readiness != RequirementReadiness.NotStarted);
            var (band, pill) = BandTokens(hueKey);
            // Gap is false only for the first header added in this rebuild, because the check runs
            // before the new header joins _entries.
            _entries.Add(new ListHeaderEntry
            {
                Label = label,
                Collapsible = true,
                Collapsed = _collapsedSections.Contains(label),
                Count = members.Count == 0 ? "" : $"{started} of {members.Count} started",
                CountShort = members.Count == 0 ? "" : $"{started} / {members.Count}",
                HeaderBrush = Ui.Br(hueKey),
                BandBrush = Ui.Br(band),
                PillBrush = Ui.Br(pill),
                Gap = _entries.OfType<ListHeaderEntry>().Any(),
            });
        }

        // One requirement row.
        void Lead(RequirementItem i)
        {
            // Lead only receives items taken from _items, so each row's Leaf is the same object
            // RefillList and ToggleSection later look up.
            _entries.Add(new ListLeafEntry
            {
                Leaf = i,
                Headline = i.DisplayTitleText,
                StatusWord = i.ReadinessWord,
                RefCode = i.Ref,
                DotBrush = Ui.Br(i.AreaHueKey),
            });
        }
    }

    private void ToggleSection(string label)
    {
        // HashSet.Remove returns false when the label was absent, so the label is added instead,
        // toggling the section either way.
        if (!_collapsedSections.Remove(label)) _collapsedSections.Add(label);
        RefillList();
        var keep = _selectedItem;
        if (keep is not null)
        {
            // When the kept requirement now sits inside a collapsed section it has no row, and
            // nothing is re-selected.
            var it = _items.FirstOrDefault(i => i.Id == keep.Id);
            var entry = it is null ? null : _entries.FirstOrDefault(
                x => x is ListLeafEntry le && le.Leaf == it);
            if (entry is not null) ReqList.SelectedItem = entry;
        }
    }

    // ---------------------------------------------------------------------
    // Detail
    // ---------------------------------------------------------------------
    private void LoadDetail(Guid id)
    {
        // Any exception while fetching or building shows a toast and is also posted to the UI
        // thread queue, so the result bar message runs after the current handler finishes.
        try
        {
            _detail = App.Workspace.RequirementDetail(id, App.Session);
            // A missing detail empties the pane but leaves _currentDetailId at the previously
            // loaded id.
            if (_detail is null)
            {
                Detail.Content = null;
                ToastWindow.Show($"Requirement detail not found for id {id}", App.Main, true);
                return;
            }
            // The id is recorded before the build, so it is kept even when BuildDetail throws.
            _currentDetailId = id.ToString();
            Detail.Content = BuildDetail();
        }
        catch (Exception ex)
        {
            ToastWindow.Show("DETAIL BUILD ERROR: " + ex.Message, App.Main, true);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ShowResultSafe("DETAIL BUILD ERROR: " + ex.Message);
            });
        }
    }

    private void ShowResultSafe(string text)
    {
        // Behaves like ShowResult: nothing is shown while no detail has been built.
        if (_resultBar is not null) _resultBar.Show(NoticeTone.Info, text);
    }

    private Control BuildDetail()
    {
        // Reads the field rather than taking a parameter, so LoadDetail must have set _detail
        // first.
        var d = _detail;
        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24), Spacing = 14, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };

        // thin band-coloured accent rule that ties the detail to its list card
        root.Children.Add(new Border
        {
            Height = 3, CornerRadius = new Avalonia.CornerRadius(1.5), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Ui.Br(d.Display.AreaHueKey)
        });

        root.Children.Add(Header(d));

        // The state band: stepper on one line, an optional next-action and a ⋯
        // menu beside it, then an owner token on its own line beneath.
        root.Children.Add(StatusRow(d));

        // one tab panel at a time, directly under the tab row, each behind a
        // single ScrollViewer host.
        var tabs = new WrapPanel { Orientation = Orientation.Horizontal };
        var host = new ContentControl();
        // Tab labels are computed once per build: with 3 links and 5 tasks of which 2 are open,
        // the tabs read "Evidence (3)" and "Tasks (2)". Each Build is a delegate called only when
        // its tab is chosen.
        var tabDefs = new (string Label, Func<StackPanel> Build)[]
        {
            ("Overview", () => OverviewPanel(d)),
            ($"Evidence ({d.Links.Count})", () => EvidencePanel(d)),
            ($"Tasks ({d.Tasks.Count(t => t.State == TaskState.Open)})", () => TasksPanel(d)),
            ("Notes & issues", () => NotesPanel(d)),
        };
        var tabButtons = new List<Button>();
        // Each selection calls the tab's Build again, so a panel is made new from d every time
        // rather than cached, showing d's current values.
        void SelectTab(int index)
        {
            host.Content = Pad(tabDefs[index].Build());
            for (var t = 0; t < tabButtons.Count; t++)
            {
                if (t == index) tabButtons[t].Classes.Add("on");
                else tabButtons[t].Classes.Remove("on");
            }
        }
        for (var i = 0; i < tabDefs.Length; i++)
        {
            var index = i;
            var tab = new Button { Content = tabDefs[i].Label, Height = 26 };
            tab.Classes.Add("seg");
            tab.Click += (_, _) => SelectTab(index);
            tabButtons.Add(tab);
            tabs.Children.Add(tab);
        }
        // Runs after the loop so the Overview button exists and receives the "on" class.
        SelectTab(0);
        root.Children.Add(tabs);
        root.Children.Add(host);

        // result bar shown near the actions
        _resultBar = new NoticeHost();
        // Index 2 places the bar after the accent rule and the header and before the state band.
        // It is created after SelectTab(0), so until this line runs _resultBar still holds the
        // previous detail's bar.
        root.Children.Insert(2, _resultBar);

        // Horizontal scrolling is off, so the content is laid out to the pane's width.
        return new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    // ---------------- tabs ----------------
    private StackPanel OverviewPanel(RequirementDetail d)
    {
        var p = new StackPanel { Spacing = 12 };
        p.Margin = new Thickness(4);
        p.Children.Add(OverviewBody(d));
        return p;
    }

    private StackPanel EvidencePanel(RequirementDetail d)
    {
        var p = new StackPanel { Spacing = 12 };
        p.Margin = new Thickness(4);
        // The out argument stores the grid in _evidenceGrid, which EvidenceBody also assigns
        // itself.
        p.Children.Add(EvidenceBody(d, out _evidenceGrid));
        return p;
    }

    private StackPanel TasksPanel(RequirementDetail d)
    {
        var p = new StackPanel { Spacing = 12 };
        p.Margin = new Thickness(4);
        p.Children.Add(TasksBody(d));
        return p;
    }

    private StackPanel NotesPanel(RequirementDetail d)
    {
        var p = new StackPanel { Spacing = 12 };
        p.Margin = new Thickness(4);
        p.Children.Add(NotesBody(d));
        return p;
    }

    private static ScrollViewer Pad(StackPanel p)
    {
        // Each tab panel gets its own scroller capped at 900 pixels high, inside the detail's
        // outer scroller.
        var s = new ScrollViewer { Content = p, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        s.MaxHeight = 900;
        s.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        return s;
    }

    // A multi-line box whose scroll bar appears only when its text outgrows
    // MaxHeight.
    private static TextBox AutoGrow(TextBox b)
    {
        // Returns the same box so callers can wrap it inline while constructing it.
        ScrollViewer.SetVerticalScrollBarVisibility(b, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        return b;
    }

    // ---------------- header ----------------
    private Control Header(RequirementDetail d)
    {
        var t = d.Display;
        var panel = new StackPanel { Spacing = 5 };
        // HEADING: the requirement's source heading accompanied by its requirement
        // type (program rules). Other types show their type and area line instead.
        var kickerText = t.KindLabel == "Program rule"
            ? (HeadingSuffix(t.SourceTitle) is { Length: > 0 } suffix ? $"{t.KindLabel} · {suffix}" : t.KindLabel)
            : $"{t.KindLabel} · {t.Area}";
        panel.Children.Add(new TextBlock { Text = kickerText.ToUpperInvariant() }
            .With(k => { k.Classes.Add("eyebrow"); k.Foreground = Ui.Br("Brush.Muted"); }));
        panel.Children.Add(new TextBlock { Text = t.Title }
            .With(tb => { tb.Classes.Add("title2"); tb.TextWrapping = Avalonia.Media.TextWrapping.Wrap; }));
        // The "Plain title" note and its info dot appear only when the title's basis is Wording.
        if (t.Basis == DisplayTitleBasis.Wording)
        {
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal }.With(row =>
            {
                row.Children.Add(new TextBlock { Text = "Plain title" }
                    .With(l => { l.Classes.Add("footnote"); l.VerticalAlignment = VerticalAlignment.Center; l.Foreground = Ui.Br("Brush.Muted"); }));
                row.Children.Add(Ui.InfoDot(
                    "This shorter title is written by the pharmacy for reading speed. It adds nothing to, and replaces nothing in, the source: the official wording appears under 'What the source says', unaltered, and is what the assessor pack and printouts use.",
                    "About the plain title"));
                row.Spacing = 4;
            }));
        }
        return panel;
    }

    // Text after the "—" separator in a source title, empty when there is none.
    private static string HeadingSuffix(string sourceTitle)
    {
        // IndexOf returns -1 when there is no dash, and a dash at position 0 leaves no heading
        // before it; both cases return an empty string.
        var i = sourceTitle.IndexOf('—');
        return i <= 0 ? "" : sourceTitle[(i + 1)..].Trim();
    }

    // ---------------- state band: stepper, owner, next-action, menu ----------------
    private Control StatusRow(RequirementDetail d)
    {
        var band = new StackPanel { Spacing = 10 };
        var row = new WrapPanel { Orientation = Orientation.Horizontal };

        // The stepper is always present; the next-action and ⋯ buttons are added only when they
        // are not null.
        row.Children.Add(Stepper(d));

        var next = NextAction(d);
        if (next is not null) row.Children.Add(next);

        var more = MenuButton(d);
        if (more is not null) row.Children.Add(more);

        Ui.WrapGaps(row);
        band.Children.Add(row);
        band.Children.Add(OwnerToken(d));
        return band;
    }

    // A quiet 4-step track: filled circles up to the current step, a hollow circle
    // with a border after it, a thin divider between, and the current step in ink.
    private static StackPanel Stepper(RequirementDetail d)
    {
        // ManagerVerified and AssessorAccepted both map to the last step, "Verified"; any other
        // value shows as step 0.
        var current = d.State.Readiness switch
        {
            RequirementReadiness.NotStarted => 0,
            RequirementReadiness.InProgress => 1,
            RequirementReadiness.ReadyForReview => 2,
            RequirementReadiness.ManagerVerified or RequirementReadiness.AssessorAccepted => 3,
            _ => 0,
        };

        var labels = new[] { "Not started", "In progress", "Ready for review", "Verified" };
        var track = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 4; i++)
        {
            var dot = new Border { Width = 12, Height = 12, CornerRadius = new Avalonia.CornerRadius(6), VerticalAlignment = VerticalAlignment.Center };
            // Steps up to and including the current one are filled green. For ReadyForReview (2)
            // the first three dots are filled, the third label is semibold, and the fourth dot is
            // hollow and muted.
            if (i <= current)
            {
                dot.Background = Ui.Br("Brush.Green");
                dot.BorderThickness = new Thickness(0);
            }
            else
            {
                dot.Background = Ui.Br("Brush.Paper");
                dot.BorderBrush = Ui.Br("Brush.ControlBorder");
                dot.BorderThickness = new Thickness(1.2);
            }

            var step = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            step.Children.Add(dot);
            step.Children.Add(new TextBlock
            {
                Text = labels[i]
            }.With(l =>
            {
                l.Classes.Add("small");
                l.Foreground = i <= current ? Ui.Br("Brush.Ink") : Ui.Br("Brush.Muted");
                l.FontWeight = i == current ? FontWeight.SemiBold : FontWeight.Normal;
                l.VerticalAlignment = VerticalAlignment.Center;
            }));
            track.Children.Add(step);

            // A divider follows each of the first three steps only, so none trails the last.
            if (i < 3)
                track.Children.Add(new Border { Height = 1, Background = Ui.Br("Brush.Divider"), VerticalAlignment = VerticalAlignment.Center, MinWidth = 22, Margin = new Thickness(8, 0) });
        }
        return track;
    }

    // The one consistent forward action, visible from every readiness state, with
    // an explanation on hover. In the terminal state there is nothing forward.
    private Button NextAction(RequirementDetail d)
    {
        // Each state names its single forward target, button label and style class;
        // AssessorAccepted and any other value fall to an empty label, and no button is made.
        var (current, next, label, hue) = d.State.Readiness switch
        {
            RequirementReadiness.NotStarted => (RequirementReadiness.NotStarted, RequirementReadiness.InProgress, "Mark in progress", "primary"),
            RequirementReadiness.InProgress => (RequirementReadiness.InProgress, RequirementReadiness.ReadyForReview, "Ready for manager review", "primary"),
            RequirementReadiness.ReadyForReview => (RequirementReadiness.ReadyForReview, RequirementReadiness.ManagerVerified, "Manager verifies", "verify"),
            RequirementReadiness.ManagerVerified => (RequirementReadiness.ManagerVerified, RequirementReadiness.AssessorAccepted, "Record assessor outcome", "verify"),
            _ => (RequirementReadiness.AssessorAccepted, RequirementReadiness.AssessorAccepted, "", ""),
        };
        if (label == "") return null;

        var btn = new Button { Content = label, Height = 28 }.With(b => b.Classes.Add(hue));
        // The hover text explains the target state; it is replaced below when the button is
        // disabled.
        ToolTip.SetTip(btn, TransitionTip(next));

        // The button is disabled when the session is read-only, the state machine forbids the
        // move, or the session's role may not apply the target state; the tooltip then names the
        // roles for that step.
        if (App.Session.ReadOnly || !StateMachines.CanTransitionReadiness(current, next) || !StateMachines.MayApplyReadiness(next, App.Session.Role))
        {
            btn.IsEnabled = false;
            ToolTip.SetTip(btn, $"{label} needs the right role for this step ({ReadinessRoleHint(next)}).");
        }
        else
        {
            // The click uses the detail captured when the button was built.
            btn.Click += (_, _) => TransitionTo(d, next);
        }
        return btn;
    }

    // All other state transitions the machine permits from here, behind a ⋯ menu.
    private Button MenuButton(RequirementDetail d)
    {
        // No menu for a missing or read-only session.
        if (App.Session is not { ReadOnly: false }) return null;
        var current = d.State.Readiness;
        // Every readiness value the state machine allows from the current state, except the
        // forward target that NextAction already offers; with none left the ⋯ button is omitted.
        var targets = System.Enum.GetValues<RequirementReadiness>()
            .Where(t => t != NextTarget(current) && StateMachines.CanTransitionReadiness(current, t))
            .ToList();
        if (targets.Count == 0) return null;

        var menu = new MenuFlyout();
        foreach (var t in targets)
        {
            var item = new MenuItem { Header = ReadinessLabel(t) };
            var target = t;
            // Uses _detail at click time, which is the last detail loaded rather than the one this
            // menu was built for.
            item.Click += (_, _) => TransitionTo(_detail, target);
            menu.Items.Add(item);
        }
        return new Button { Content = "⋯", Height = 28 }.With(b =>
        {
            ToolTip.SetTip(b, "Other movements the state machine allows from here");
            b.Flyout = menu;
        });
    }

    // The single forward step from each readiness state; the terminal state
    // stays where it is.
    private static RequirementReadiness NextTarget(RequirementReadiness cur) => cur switch
    {
        RequirementReadiness.NotStarted => RequirementReadiness.InProgress,
        RequirementReadiness.InProgress => RequirementReadiness.ReadyForReview,
        RequirementReadiness.ReadyForReview => RequirementReadiness.ManagerVerified,
        RequirementReadiness.ManagerVerified => RequirementReadiness.AssessorAccepted,
        _ => RequirementReadiness.AssessorAccepted,
    };

    // A plain-English basis for the readiness action, shown on hover.
    private static string TransitionTip(RequirementReadiness target) => target switch
    {
        RequirementReadiness.InProgress => "Work has started on gathering the evidence.",
        RequirementReadiness.ReadyForReview => "The evidence is assembled and this hands it to the manager.",
        RequirementReadiness.ManagerVerified => "The manager has checked the evidence against the requirement.",
        RequirementReadiness.AssessorAccepted => "An external outcome (report or letter) has arrived.",
        _ => "",
    };

    // Plain-English clue for a role on the button that *advances* readiness.
    private static string ReadinessRoleHint(RequirementReadiness target) =>
        target is RequirementReadiness.ManagerVerified or RequirementReadiness.AssessorAccepted
            ? "owner, admin or manager"
            : "owner, admin, manager or contributor";

    private async void TransitionTo(RequirementDetail d, RequirementReadiness target)
    {
        var session = App.Session;
        // A missing or read-only session ends the call with no message.
        if (session is null || session.ReadOnly) return;
        var note = "";
        if (target == RequirementReadiness.AssessorAccepted)
        {
            // Recording an assessor outcome requires a reference; cancelling the prompt gives an
            // empty string, and a blank reference stops the transition before anything is written.
            note = await Dialogs.Prompt(this, "Assessor outcome reference",
                "Report / letter reference (required; only record an outcome that actually arrived)", "") ?? "";
            if (string.IsNullOrWhiteSpace(note)) return;
        }
        // Whether or not the workspace accepts the change, the message is shown and the list and
        // detail reload.
        var r = App.Workspace.SetReadiness(d.Requirement.Id, target, session, note);
        ShowResult(r.Ok ? "Readiness updated." : r.Error);
        Reload();
    }

    // The owner token: a 24px disc carrying the owner's initials beside the
    // owner's name, with a Change menu for anyone who may edit.
    private Control OwnerToken(RequirementDetail d)
    {
        var token = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        token.VerticalAlignment = VerticalAlignment.Top;

        // A blank owner name counts as no owner: the disc shows a muted dot with a border, and the
        // name reads "No owner yet".
        var initials = string.IsNullOrWhiteSpace(d.OwnerName) ? "" : OwnerInitials(d.OwnerName);
        var avatar = new Border { Width = 24, Height = 24, CornerRadius = new Avalonia.CornerRadius(12) };
        avatar.Background = Ui.Br("Brush.Sage");
        avatar.BorderBrush = Ui.Br(initials == "" ? "Brush.ControlBorder" : Ui.ToneBrushKey("ok"));
        avatar.BorderThickness = new Thickness(initials == "" ? 1.1 : 0);
        avatar.Child = new TextBlock
        {
            Text = initials == "" ? "·" : initials,
            FontSize = 10.5,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = initials == "" ? Ui.Br("Brush.Muted") : Ui.Br("Brush.Green"),
        };
        avatar.VerticalAlignment = VerticalAlignment.Center;
        token.Children.Add(avatar);

        token.Children.Add(new TextBlock { Text = initials == "" ? "No owner yet" : d.OwnerName }
            .With(t => { t.Classes.Add("small"); t.Foreground = initials == "" ? Ui.Br("Brush.Muted") : Ui.Br("Brush.Ink"); t.VerticalAlignment = VerticalAlignment.Center; }));

        ToolTip.SetTip(token, initials == ""
            ? "Nothing recorded: nobody currently owns gathering this evidence. Assessors read ownership as accountability for the evidence."
            : "The person accountable for collecting and verifying this evidence.");

        // The Change link appears only for an editing session, and its click captures that session
        // object.
        if (App.Session is { ReadOnly: false } session)
        {
            token.Children.Add(new Button { Content = "Change" }.With(b =>
            {
                b.Classes.Add("textlink");
                b.VerticalAlignment = VerticalAlignment.Center;
                var menu = new MenuFlyout();
                var mine = new MenuItem { Header = "Assign to me" };
                mine.Click += (_, _) =>
                {
                    // Assigns the current user as owner of this requirement, then reloads the list
                    // and detail so the token and counts update.
                    var res = App.Workspace.AssignOwner(d.Requirement.Id, session.UserId, session);
                    ShowResultSafe(res.Ok ? "Owner assigned to you." : res.Error);
                    Reload();
                };
                menu.Items.Add(mine);
                b.Flyout = menu;
            }));
        }
        return token;
    }

    // Two-letter initials from a display name.
    private static string OwnerInitials(string name) =>
        string.Join("", name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));

    // ---------------- tabs ----------------
    private Control OverviewBody(RequirementDetail d)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = "What the source requires (verbatim excerpt)" }
            .With(t => t.Classes.Add("label")));
        // The cast gives both branches of the conditional the common type Control.
        stack.Children.Add(string.IsNullOrWhiteSpace(d.Requirement.WordingExcerpt)
            ? (Control)new TextBlock
              {
                  Text = "(no verbatim excerpt was imported for this requirement; open the source document from the Library)",
                  Classes = { "callout" },
                  TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                  Margin = new Thickness(2, 6, 0, 2),
              }
            : Ui.QuoteBlock(d.Requirement.WordingExcerpt, 480));
        // When no document record is attached the stored file name is used; a page number is added
        // only when the requirement has one, marked verified or unverified.
        var source = "Source: " + (d.SourceDocument?.DisplayName ?? d.Requirement.SourceDocFile)
                                  + " · version " + d.Requirement.SourceVersion;
        if (d.Requirement.AnchorPage is { } anchorPage)
            source += d.Requirement.AnchorVerified
                ? $" · page {anchorPage} verified"
                : $" · page {anchorPage} (unverified)";
        stack.Children.Add(new TextBlock { Text = source }.With(t =>
        {
            t.Classes.Add("footnote");
            t.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            t.Foreground = Ui.Br("Brush.Muted");
        }));
        stack.Children.Add(SourceDetailsDisclosure(d));
        var excerpt = d.Requirement.WordingExcerpt ?? "";
        var plain = d.Requirement.PlainSummary ?? "";
        // The plain summary is hidden when it is blank, when its trimmed text already occurs in
        // the excerpt ignoring case, or when Similar finds most of its words there.
        var alreadyQuoted = plain.Trim().Length > 0
            && (excerpt.Trim().Contains(plain.Trim(), StringComparison.OrdinalIgnoreCase) || Similar(excerpt, plain));
        if (!string.IsNullOrWhiteSpace(plain) && !alreadyQuoted)
            stack.Children.Add(new TextBlock { Text = "Plain English: " + plain, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        // Each expected evidence example becomes a bullet, with a "Required" chip only on
        // mandatory ones.
        if (d.Requirement.EvidenceExamples.Count > 0)
        {
            stack.Children.Add(new TextBlock { Text = "Expected evidence (from the source; examples unless marked required)" }.With(t => t.Classes.Add("label")));
            foreach (var e in d.Requirement.EvidenceExamples)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
                row.Children.Add(new TextBlock { Text = "• " + e.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                if (e.Mandatory) row.Children.Add(Ui.Chip("Required", "review").With(c => c.HorizontalAlignment = HorizontalAlignment.Left));
                stack.Children.Add(row);
            }
        }

        stack.Children.Add(new TextBlock { Text = "Applies to us?" }.With(t => t.Classes.Add("h3")));
        stack.Children.Add(ApplicabilityBlock(d));
        stack.Children.Add(new TextBlock { Text = "Next action" }.With(t => t.Classes.Add("h3")));
        stack.Children.Add(NextActionField(d));

        return stack;
    }

    // Source details (file, version, PDF page, line anchor, hash, provenance
    // note) tucked under a "Source details" disclosure; empty lines drop out.
    private Control SourceDetailsDisclosure(RequirementDetail d)
    {
        var body = new StackPanel { Spacing = 6 };
        // Blank lines are dropped, but the "Source:" line always has text and is always shown.
        void Line(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                body.Children.Add(new TextBlock { Text = text }.With(t => { t.Classes.Add("footnote"); t.TextWrapping = Avalonia.Media.TextWrapping.Wrap; }));
        }

        Line("Source: " + (d.SourceDocument?.DisplayName ?? d.Requirement.SourceDocFile)
                        + " · version " + d.Requirement.SourceVersion);
        if (d.Requirement.AnchorPage is { } page)
            Line(d.Requirement.AnchorVerified
                ? $"PDF page {page} (verified)"
                : $"PDF page {page} (unverified: located by text search, not checked against the printed page)");
        // Line anchors are marked provisional when the requirement flags them as approximate.
        if (d.Requirement.AnchorLines is { } lines)
            Line(d.Requirement.AnchorApproximate ? "anchor approximately lines " + lines + " (provisional)" : "anchor lines " + lines);
        var sd = d.SourceDocument;
        if (sd is not null)
        {
            // The hash is shown only when it has at least 12 characters, cut to its first 12 and
            // followed by an ellipsis.
            if (sd.Sha256Hex is { Length: >= 12 } sha) Line("sha256 " + sha[..12] + "…");
            if (!string.IsNullOrWhiteSpace(sd.ProvenanceNote)) Line("provenance note: " + sd.ProvenanceNote);

            var openBtn = new Button { Content = "Open PDF via system viewer" };
            openBtn.Height = 26;
            openBtn.HorizontalAlignment = HorizontalAlignment.Left;
            // The stored relative path is resolved through App.Store when clicked; the button
            // exists only when a source document record is attached.
            openBtn.Click += (_, _) => Helpers.OpenWithSystemViewer(App.Store.AbsolutePath(sd.StoredRelativePath));
            body.Children.Add(openBtn);
        }

        return Ui.TextDisclosure("Source details", body);
    }

    /// <summary>
    /// Splits the summary on single spaces and counts words found anywhere in the excerpt as
    /// substrings, ignoring case, so a short word can match inside a longer one. With 10 words, 8
    /// hits return true and 7 return false.
    /// </summary>
    private static bool Similar(string excerpt, string plain)
    {
        // crude guard: most of the plain summary's words already appear in the excerpt
        var words = plain.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Summaries of fewer than five words never count as similar.
        if (words.Length < 5) return false;
        int hits = words.Count(w => excerpt.Contains(w, StringComparison.OrdinalIgnoreCase));
        return hits >= words.Length * 0.8;
    }

    private Control ApplicabilityBlock(RequirementDetail d)
    {
        // current and pending are locals captured by the handlers below; a click only highlights a
        // choice, and nothing is written until Save.
        var current = d.State.Applicability;
        Applicability? pending = null;
        var choices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var buttons = new List<(Applicability value, Button button)>();
        foreach (var (label, value) in new[] { ("Applies", Applicability.Applicable), ("Doesn't apply", Applicability.NotApplicable), ("Unsure", Applicability.Unknown) })
        {
            var b = new Button { Content = label, Height = 26 }.With(b => b.Classes.Add("seg"));
            if (value == current) b.Classes.Add("on");
            var captured = value;
            b.Click += (_, _) =>
            {
                pending = captured;
                foreach (var (val, btn) in buttons)
                    if (val == captured) btn.Classes.Add("on"); else btn.Classes.Remove("on");
            };
            buttons.Add((value, b));
            choices.Children.Add(b);
        }
        var reason = AutoGrow(new TextBox
            { Text = d.State.ApplicabilityReason ?? "", Watermark = "Reason for the decision (assessors and future staff need it)", TextWrapping = Avalonia.Media.TextWrapping.Wrap, AcceptsReturn = true }
            .With(b => { b.MinHeight = 48; b.MaxHeight = 240; b.MaxWidth = 760; b.HorizontalAlignment = HorizontalAlignment.Left; }));
        var save = new Button { Content = "Save" }.With(b =>
        {
            b.Height = 26;
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Click += (_, _) =>
            {
                if (App.Session is not { ReadOnly: false } session) return;
                // When no choice was clicked the current value is saved again, so Save can record
                // a changed reason alone.
                var value = pending ?? current;
                var r = App.Workspace.SetApplicability(d.Requirement.Id, value, reason.Text ?? "", App.Session);
                ShowResult(r.Ok ? "Applicability recorded." : r.Error);
                // On success the local value and d.State are updated so later saves and rebuilt
                // tabs see the new choice, and the list reloads; the detail itself is not rebuilt.
                if (r.Ok) { current = value; pending = null; d.State.Applicability = value; d.State.ApplicabilityReason = reason.Text ?? ""; RefreshSegmentVisual(); LoadList(); }
            };
            b.Margin = new Thickness(0, 8, 0, 0);
        });
        var s = new StackPanel { Spacing = 8 }; s.Children.Add(choices); s.Children.Add(reason); s.Children.Add(save);
        return s;
    }

    private Control NextActionField(RequirementDetail d)
    {
        var box = AutoGrow(new TextBox { Text = d.State.NextAction ?? "", Watermark = "What must happen next, and why it matters", TextWrapping = Avalonia.Media.TextWrapping.Wrap, AcceptsReturn = true }
            .With(b => { b.MinHeight = 48; b.MaxHeight = 220; b.MaxWidth = 760; b.HorizontalAlignment = HorizontalAlignment.Left; }));
        // The last saved text; Save does nothing when the box still matches it, so leaving the box
        // unchanged writes nothing.
        var original = d.State.NextAction ?? "";
        void Save()
        {
            if (box.Text == original) return;
            if (App.Session is not { ReadOnly: false } session) return;
            var res = App.Workspace.SetNextAction(d.Requirement.Id, box.Text ?? "", session);
            ShowResult(res.Ok ? "Next action saved." : res.Error);
            // original moves forward only after a successful save, so a failed save is tried again
            // on the next blur or Meta+Enter.
            if (res.Ok) { original = box.Text ?? ""; d.State.NextAction = original; }
        }
        box.LostFocus += (_, _) => Save();
        // Plain Enter adds a new line because the box accepts returns; only Enter with the Meta
        // modifier saves.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Meta)) Save(); };
        return box;
    }

    private Control EvidenceBody(RequirementDetail d, out DataGrid grid)
    {
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "Linked evidence" }.With(t => t.Classes.Add("h3")));
        // Height is 46 plus 32 per link, counting at least one, capped at 180: 2 links give 110,
        // and 5 links would give 206 and are held to 180.
        grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true }
            .With(g => g.Height = Math.Min(180, 46 + 32 * Math.Max(1, d.Links.Count)));
        // Rows are anonymous objects; ReviewEvidenceSelected reads EvidenceItemId from them by
        // reflection, so that property name must stay. The effective period shows a dash when
        // there is no start date and appends an arrow and end date only when one exists.
        grid.ItemsSource = d.Links.Select(l => new
        {
            State = l.State,
            EvidenceTitle = l.EvidenceTitle,
            ReviewState = l.ReviewState,
            FileName = l.FileName,
            EffectiveLabel = (l.EffectiveFrom?.ToString("dd MMM yyyy") ?? "—") + (l.EffectiveTo is { } to ? " → " + to.ToString("dd MMM yyyy") : ""),
            PatientDataLabel = l.ContainsPatientData ? "Flagged" : "",
            // The EvidenceItem behind this row, so the action bar can target the
            // selected record.
            EvidenceItemId = l.EvidenceItemId,
        }).ToList();
        grid.Columns.Add(new DataGridTextColumn { Header = "Link state",
            Binding = new Avalonia.Data.Binding("State"), Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Evidence",
            Binding = new Avalonia.Data.Binding("EvidenceTitle"), Width = new DataGridLength(250) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Review",
            Binding = new Avalonia.Data.Binding("ReviewState"), Width = new DataGridLength(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "File",
            Binding = new Avalonia.Data.Binding("FileName"), Width = new DataGridLength(180) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Effective period",
            Binding = new Avalonia.Data.Binding("EffectiveLabel"), Width = new DataGridLength(170) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Patient data",
            Binding = new Avalonia.Data.Binding("PatientDataLabel"), Width = new DataGridLength(100) });

        // With no links the grid is built but not shown; it is still stored in _evidenceGrid,
        // where it has no selection.
        if (d.Links.Count == 0)
        {
            root.Children.Add(new TextBlock { Text = "No evidence linked yet; attach the first document with the green action below." }.With(t => { t.Classes.Add("small"); t.TextWrapping = Avalonia.Media.TextWrapping.Wrap; }));
        }
        else
        {
            root.Children.Add(grid);
        }

        var actions = new WrapPanel();
        // Each action awaits its dialogs and reloads the page once it finishes.
        actions.Children.Add(PrimaryBtn("Attach and link a document", async (_, _) => await AttachAndLinkAsync(d)));
        actions.Children.Add(new Button { Content = "Link existing evidence", Height = 32 }.With(b => b.Click += async (_, _) => await LinkExistingAsync(d)));
        actions.Children.Add(new Button { Content = "Submit selected for review", Height = 32 }.With(b => b.Click += (_, _) => ReviewEvidenceSelected(EvidenceReviewState.ReadyForReview)));
        actions.Children.Add(new Button { Content = "Manager verifies selected", Height = 32 }.With(b =>
        { b.Classes.Add("verify"); b.Click += (_, _) => ReviewEvidenceSelected(EvidenceReviewState.ManagerVerified); }));
        actions.Children.Add(new Button { Content = "Needs rework", Height = 32 }.With(b => { b.Classes.Add("caution"); b.Click += (_, _) => ReviewEvidenceSelected(EvidenceReviewState.NeedsRework); }));
        _evidenceGrid = grid;
        Ui.WrapGaps(actions);
        root.Children.Add(actions);
        var hint = new TextBlock { Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        hint.Text = "One record may support several requirements; set the link rationale per link. Uploading a file never sets compliance: links are Proposed until the evidence is manager-verified.";
        root.Children.Add(hint);

        return root;
    }

    // ---------------- evidence actions ----------------
    private async Task AttachAndLinkAsync(RequirementDetail d)
    {
        // The flow is pick a file, require a local path, collect details in EvidenceDialog,
        // import, then link. Cancelling any step returns without writing.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Attach an evidence document",
        });
        if (files.Count == 0) return;
        var path = files[0].Path.LocalPath;
        if (string.IsNullOrEmpty(path))
        {
            ShowInfo("The chosen file has no local path; copy it somewhere on disk first.");
            return;
        }
        var dlg = new EvidenceDialog(this);
        await dlg.ShowDialog(App.Main);
        if (!dlg.Confirmed) return;
        var (res, item) = App.Workspace.ImportEvidence(path, dlg.TitleText, dlg.Kind, dlg.EffectiveFrom, dlg.EffectiveTo, dlg.HasPatientData, dlg.PatientDataAttestation, App.Session);
        // A failed import shows its error and stops before any link is attempted.
        if (!res.Ok || item is null) { ShowResult(res.Error); return; }
        // The link reuses the dialog's scope, dates and rationale; a link failure is reported, and
        // the page reloads either way.
        var link = App.Workspace.LinkEvidence(item.Id, d.Requirement.Id, dlg.Scope, dlg.EffectiveFrom, dlg.EffectiveTo, dlg.Rationale, App.Session);
        ShowResult(link.Ok ? "Attached and linked. The link is Proposed until the evidence is manager-verified." : link.Error);
        Reload();
    }

    private async Task LinkExistingAsync(RequirementDetail d)
    {
        var picker = new EvidencePickerDialog(this);
        await picker.ShowDialog(App.Main);
        // Closing the picker without a choice ends the action.
        if (picker.SelectedItem is not { } item) return;
        var rationale = await Dialogs.Prompt(this, "Rationale (required)", "Why does this evidence support this requirement?", "");
        if (string.IsNullOrWhiteSpace(rationale)) return;
        // An existing record is linked with an empty scope and its own effective dates; a blank or
        // cancelled rationale stops before this call.
        var r = App.Workspace.LinkEvidence(item.Id, d.Requirement.Id, "", item.EffectiveFrom, item.EffectiveTo, rationale, App.Session);
        ShowResult(r.Ok ? "Linked." : r.Error);
        Reload();
    }

    private async void ReviewEvidenceSelected(EvidenceReviewState target)
    {
        var row = _evidenceGrid?.SelectedItem;
        // Reads EvidenceItemId from the selected anonymous row by reflection; no selection, or a
        // value that is not a Guid, yields Guid.Empty and the prompt to pick a row.
        var id = row?.GetType().GetProperty("EvidenceItemId")?.GetValue(row) is Guid g ? g : Guid.Empty;
        if (id == Guid.Empty) { ShowResult("Select an evidence row first."); return; }
        var note = "";
        if (target == EvidenceReviewState.ManagerVerified)
        {
            // Only manager verification asks for a note, which is optional; cancelling saves an
            // empty note.
            note = await Dialogs.Prompt(this, "Verification note (optional)", "Note saved with the verification", "") ?? "";
        }
        var r = App.Workspace.SetEvidenceReview(id, target, App.Session, note);
        ShowResult(r.Ok ? "Review state updated." : r.Error);
        Reload();
    }

    // ---------------- tasks tab ----------------
    private Control TasksBody(RequirementDetail d)
    {
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "Tasks for this requirement" }.With(t => t.Classes.Add("h3")));
        // Unlike the evidence grid, the task grid is always shown at a fixed height, even with no
        // tasks.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true }.With(g => g.Height = 170);
        grid.ItemsSource = d.Tasks.Select(t => new
        {
            Title = t.Title,
            Priority = t.Priority.ToString(),
            DueLabel = t.DueDate?.ToString("dd MMM yyyy") ?? "",
            State = t.State.ToString(),
            Details = t.Details,
            Id = t.Id,
        }).ToList();
        grid.Columns.Add(new DataGridTextColumn { Header = "Title", Binding = new Avalonia.Data.Binding("Title"), Width = new DataGridLength(260) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Priority", Binding = new Avalonia.Data.Binding("Priority"), Width = new DataGridLength(90) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Due", Binding = new Avalonia.Data.Binding("DueLabel"), Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "State", Binding = new Avalonia.Data.Binding("State"), Width = new DataGridLength(80) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Details", Binding = new Avalonia.Data.Binding("Details"), Width = new DataGridLength(220) });
        root.Children.Add(grid);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The dialog is awaited and the detail reloaded afterwards, so a new task shows at once.
        actions.Children.Add(PrimaryBtn("Create task", async (_, _) => { await new TaskDialog(this, d.Requirement.Id).ShowDialog(App.Main); Reload(); }));
        actions.Children.Add(new Button { Content = "Complete selected" }.With(b =>
        {
            b.Height = 32;
            b.Click += async (_, _) =>
            {
                if (grid.SelectedItem != null)
                {
                    // Reads the anonymous row's Id by reflection, so that property name must stay.
                    var prop = grid.SelectedItem.GetType().GetProperty("Id");
                    if (prop != null && prop.GetValue(grid.SelectedItem) is Guid id)
                    {
                        await new CompleteTaskDialog(this, id).ShowDialog(App.Main);
                        Reload();
                        return;
                    }
                }
                // Reached when no row is selected or the row's Id is not a Guid.
                ShowInfo("Select a task to complete.");
            };
        }));
        root.Children.Add(actions);

        return root;
    }

    // ---------------- notes & issues tab ----------------
    private Control NotesBody(RequirementDetail d)
    {
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "Notes" }.With(t => t.Classes.Add("h3")));
        _notesBox = AutoGrow(new TextBox { Text = d.State.Notes ?? "", AcceptsReturn = true }.With(b => { b.MinHeight = 80; b.MaxHeight = 340; b.TextWrapping = Avalonia.Media.TextWrapping.Wrap; b.Watermark = "Working notes visible to the team"; }));
        root.Children.Add(_notesBox);
        var save = new Button { Content = "Save notes" }.With(b =>
        {
            b.Height = 32;
            b.Click += (_, _) =>
            {
                // Notes are written straight to the database context and audited here instead of
                // through the workspace, so the read-only session check the workspace makes runs
                // here first.
                if (App.Session is not { ReadOnly: false }) { ShowResult("Read-only reviewer accounts cannot edit notes."); return; }
                // The detail's state is loaded untracked (or made in memory when none is stored), so
                // the stored row is looked up, or the new one added, before the change is saved.
                var state = App.Db.RequirementStates.FirstOrDefault(s => s.Id == _detail.State.Id);
                // The assignment inside Add makes the in-memory state the row that is saved when
                // no stored row exists.
                if (state is null) App.Db.RequirementStates.Add(state = _detail.State);
                // Writes the text to the stored row and to the open detail, so a rebuilt Notes tab
                // shows the saved text.
                state.Notes = _detail.State.Notes = _notesBox.Text ?? "";
                state.UpdatedAtUtc = DateTime.UtcNow;
                App.Db.SaveChanges();
                // The audit entry is appended only after SaveChanges returns.
                App.Audit.Append(App.Session.DisplayName, App.Session.UserId, "requirement.notes", "requirement", d.Requirement.Id.ToString(), "notes updated");
                ShowResult("Notes saved.");
            };
        });
        root.Children.Add(save);

        // The issue section appears only when at least one related issue exists.
        if (d.RelatedIssues.Count > 0)
        {
            root.Children.Add(new TextBlock { Text = "Interpretation issues affecting this requirement" }.With(t => t.Classes.Add("h3")));
            foreach (var issue in d.RelatedIssues)
            {
                var box = new Border().With(b => b.Classes.Add("issuebox"));
                var card = new StackPanel { Spacing = 5 };
                card.Children.Add(new TextBlock { Text = issue.Title, FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = "Conservative planning: " + issue.ConservativePlanning }.With(t =>
                {
                    t.Classes.Add("small"); t.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                }));
                // Unreadable source JSON yields no entries, so the card just shows no source
                // lines.
                foreach (var (rf, txt, file, lines) in ParseSources(issue.SourcesJson))
                {
                    card.Children.Add(new TextBlock
                    {
                        Text = $"{rf} · “{txt}” ({file}{(lines == "-" ? "" : ", approx. lines " + lines)})"
                    }.With(t => { t.Classes.Add("small"); t.FontStyle = Avalonia.Media.FontStyle.Italic; t.TextWrapping = Avalonia.Media.TextWrapping.Wrap; }));
                }
                card.Children.Add(new TextBlock { Text = $"Status: {issue.Status} · retrieved {issue.RetrievedDate} · pack {issue.PackVersion}" }
                    .With(t => t.Classes.Add("small")));
                var issueCaptured = issue;
                card.Children.Add(new Button { Content = "Acknowledge (manager role required)" }.With(b =>
                {
                    b.Height = 30;
                    b.Click += (_, _) =>
                    {
                        // The acknowledgement result is shown, but the page is not reloaded
                        // afterwards.
                        var r = App.Workspace.AcknowledgeIssue(issueCaptured.Id, App.Session);
                        ShowResult(r.Ok ? "Acknowledgement recorded for the current interpretation issue." : r.Error);
                    };
                }));
                box.Child = card;
                root.Children.Add(box);
            }
        }
        return root;
    }

    private void Reload()
    {
        // Runs LoadList first so _items reflects fresh data and the current filter. If the open
        // requirement is still among the filtered rows, its sections are expanded and its row
        // selected; the detail is reloaded by id in every case, even when the filter hides it.
        LoadList();
        var currentId = _currentDetailId;
        if (currentId != null && Guid.TryParse(currentId, out var id))
        {
            var it = _items.FirstOrDefault(i => i.Id == id);
            if (it is not null)
            {
                foreach (var k in SegmentKeys(it)) _collapsedSections.Remove(k);
                _selectedItem = it;
                RefillList();
                var entry = _entries.FirstOrDefault(
                    x => x is ListLeafEntry le && le.Leaf == it);
                // Selecting the row also runs the selection handler, which loads the detail before
                // the call below.
                if (entry is not null) ReqList.SelectedItem = entry;
            }
            LoadDetail(id);
        }
    }

    private void ShowResult(string text) { if (_resultBar is not null) _resultBar.Show(NoticeTone.Info, text); }
    /// <summary>
    /// Goes through the same result bar as ShowResult.
    /// </summary>
    private void ShowInfo(string text) => ShowResult(text);

    /// <summary>
    /// Labels for the ⋯ readiness menu; a value outside these cases falls back to its enum name.
    /// </summary>
    private static string ReadinessLabel(RequirementReadiness r) => r switch
    {
        RequirementReadiness.NotStarted => "Not started",
        RequirementReadiness.InProgress => "In progress",
        RequirementReadiness.ReadyForReview => "Ready for review",
        RequirementReadiness.ManagerVerified => "Manager verified",
        RequirementReadiness.AssessorAccepted => "Assessor outcome recorded",
        _ => r.ToString(),
    };

    /// <summary>
    /// Any value other than Applicable and NotApplicable reads "Unknown".
    /// </summary>
    private static string ApplicabilityLabel(Applicability a) => a switch
    {
        Applicability.Applicable => "Applicable",
        Applicability.NotApplicable => "Not applicable",
        _ => "Unknown",
    };

    /// <summary>
    /// The primary style and 32px height match the other evidence and task action buttons.
    /// </summary>
    private static Button PrimaryBtn(string label, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        => new Button { Content = label }
            .With(b => { b.Classes.Add("primary"); b.Height = 32; b.Click += onClick; });

    // Source reference/excerpt JSON parser (list of {reference,text,file,approxLines}).
    private static List<(string reference, string text, string file, string approxLines)> ParseSources(string json)
    {
        // Any failure returns an empty list and drops entries already read: null text, input that
        // is not JSON, a top level that is not an array, or a property that is not a string.
        try
        {
            var el = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
            var list = new List<(string, string, string, string)>();
            foreach (var item in el.EnumerateArray())
            {
                list.Add((
                    item.TryGetProperty("reference", out var r) ? (r.GetString() ?? "") : "",
                    item.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "",
                    item.TryGetProperty("file", out var f) ? (f.GetString() ?? "") : "",
                    item.TryGetProperty("approxLines", out var a) ? (a.GetString() ?? "") : ""));
            }
            return list;
        }
        catch { return new List<(string, string, string, string)>(); }
    }
}
