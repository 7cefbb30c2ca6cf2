/*
 * Runs the desktop shell: which page is showing, the sidebar, the session and the search palette.
 * Every page change goes through Navigate, which redirects to sign-in when no one is signed in,
 * updates the sidebar highlight and builds a new view for the page. Changing SelectedNav navigates
 * only while App.Session is set, so SignIn sets the session before touching the selection and
 * SignOut clears it first. ViewModelBase supplies change notification, and RelayCommand wraps
 * delegates as bindable commands.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Markup.Xaml;
using DalviZa.Application;
using DalviZa.Desktop.Views;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Services;

namespace DalviZa.Desktop.ViewModels;

/// <summary>
/// A section of the sidebar grouping: "Prepare", "Operate", "Assess".
/// </summary>
public sealed record NavGroup(string Label, NavItem[] Items);

/// <summary>
/// Pages reach the shell through the reference passed to most views, and call back into SignIn,
/// OpenResult and similar methods.
/// </summary>
public class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Order matters: NavGroups, SettingsItem and RefreshTodayBadge pick items by index, so
    /// inserting or reordering entries changes what those return.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new()
    {
        new NavItem("Today", ShellPage.Today),
        new NavItem("Requirements", ShellPage.Requirements),
        new NavItem("Evidence & documents", ShellPage.Documents),
        new NavItem("Tasks & calendar", ShellPage.Tasks),
        new NavItem("Registers", ShellPage.Registers),
        new NavItem("People & training", ShellPage.People),
        new NavItem("Assessments", ShellPage.Assessments),
        new NavItem("Library", ShellPage.Library),
        new NavItem("Print centre", ShellPage.PrintCentre),
        new NavItem("Settings", ShellPage.Settings),
    };

    /// <summary>
    /// The last page Navigate rendered, including Login and Onboarding; RebuildCurrentPage and
    /// IsSettingsActive read it.
    /// </summary>
    private ShellPage _currentPageEnum;
    private NavItem? _selectedNav;
    public NavItem? SelectedNav
    {
        get => _selectedNav;
        set
        {
            // SetProperty returns false for the same item, so reselecting does nothing; navigation
            // also waits for a session, so selection changes made while signed out only move the
            // highlight.
            if (SetProperty(ref _selectedNav, value) && value is not null &&
                App.Session is not null)
            {
                Navigate(value.Page);
            }
        }
    }

    /// <summary>The sidebar sections: Settings is excluded — it sits in the
    /// sidebar foot (<see cref="SettingsItem"/>).</summary>
    public IReadOnlyList<NavGroup> NavGroups
    {
        get
        {
            // Indexes 0–8 are the main items in declaration order; index 9, Settings, is left out
            // here and shown through SettingsItem.
            var all = NavItems;
            return new[]
            {
                new NavGroup("Prepare", new[] { all[0], all[1], all[2], all[3] }), // Today, Requirements, Evidence, Tasks
                new NavGroup("Operate", new[] { all[4], all[5] }),                 // Registers, People
                new NavGroup("Assess", new[] { all[6], all[7], all[8] }),          // Assessments, Library, Print centre
            };
        }
    }

    public NavItem SettingsItem => NavItems[9];

    /// <summary>The sidebar-foot Settings button reads as "on" whenever Settings is the current page,
    /// independent of the nav ListBox selection (which covers main-nav items only).</summary>
    public bool IsSettingsActive => _currentPageEnum == ShellPage.Settings;

    /// <summary>The licensed pharmacy's name for the sidebar brand.</summary>
    public string PharmacyName
    {
        // Any exception from EnsurePharmacy, not just a missing record, falls back to the
        // placeholder name.
        get { try { return App.Workspace.EnsurePharmacy().Name; } catch { return "Your pharmacy"; } }
    }

    /// <summary>Upper-cased initials of the signed-in person (two letters, or one if single-word);
    /// "" when no one is signed in.</summary>
    public string Initials
    {
        get
        {
            // Empty and whitespace-only pieces are dropped, so extra spaces never produce blank
            // parts. For example, a three-word name gives the first letters of the first and last
            // words, while a single word "bo" gives "BO" and "x" gives "X".
            var parts = (_session?.DisplayName ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length switch
            {
                0 => "",
                1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
                _ => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
            };
        }
    }

    private RelayCommand? _navigateCommand;
    /// <summary>
    /// Created on first use and then reused; parameters that are not a ShellPage are ignored.
    /// </summary>
    public ICommand NavigateCommand => _navigateCommand ??= new RelayCommand(p =>
    {
        if (p is ShellPage page)
        {
            Navigate(page);
        }
    });

    /// <summary>
    /// A placeholder until the constructor's first Navigate replaces it.
    /// </summary>
    private Avalonia.Controls.Control _currentPage = new LoadingView();
    public Avalonia.Controls.Control CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// The starting state comes from saved config; ToggleSidebar writes changes back.
    /// </summary>
    private bool _sidebarCollapsed = App.Config.SidebarCollapsed;

    public bool SidebarCollapsed
    {
        get => _sidebarCollapsed;
        set
        {
            // Width and the expanded flag are computed from the field, so they need their own
            // notifications only when the value really changed.
            if (SetProperty(ref _sidebarCollapsed, value))
            {
                OnPropertyChanged(nameof(SidebarWidth));
                OnPropertyChanged(nameof(SidebarExpanded));
            }
        }
    }

    /// <summary>232 px expanded / 52 px collapsed.</summary>
    public double SidebarWidth => _sidebarCollapsed ? 52 : 232;

    /// <summary>True when the sidebar shows full labels; false when collapsed to icon-only rail.</summary>
    public bool SidebarExpanded => !_sidebarCollapsed;

    /// <summary>True when the app runs on demo data.</summary>
    public bool IsDemo => App.DemoMode;

    public string SessionLabel { get; private set; } = "";
    /// <summary>
    /// Fixed when the shell is created; RefreshSessionAwareUi re-raises it but the text does not
    /// change.
    /// </summary>
    public string DataViewLabel { get; private set; } = App.DemoMode ? "DEMO DATA · fictional pharmacy" : "Production data";

    private RelayCommand? _toggleSidebar;
    public ICommand ToggleSidebarCommand => _toggleSidebar ??= new RelayCommand(_ => ToggleSidebar());

    private RelayCommand? _togglePalette;
    public ICommand TogglePaletteCommand => _togglePalette ??= new RelayCommand(_ => TogglePalette());

    public void ToggleSidebar()
    {
        // Going through the property raises the dependent width notifications before the new state
        // is saved.
        SidebarCollapsed = !SidebarCollapsed;
        App.Config.SidebarCollapsed = SidebarCollapsed;
        App.Config.Save();
    }

    private string _searchText = "";
    public bool SignedIn { get; private set; }
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Every change that alters the text re-runs the query, including the reset to "" in
            // ClosePalette, which leaves the results empty.
            if (SetProperty(ref _searchText, value))
            {
                RunSearch();
            }
        }
    }
    /// <summary>Search results, up to 40 per query.</summary>
    public ObservableCollection<SearchResultRow> SearchResults { get; } = new();
    public SearchResultRow? SelectedSearchResult { get; set; }

    private bool _paletteOpen;
    public bool PaletteOpen
    {
        get => _paletteOpen;
        private set => SetProperty(ref _paletteOpen, value);
    }

    public void TogglePalette()
    {
        // Opening re-runs the search so results match any text left from before; closing keeps the
        // old results.
        PaletteOpen = !PaletteOpen;
        if (PaletteOpen)
        {
            RunSearch();
        }
    }

    public string PageTitle { get; private set; } = "Today";

    public ShellViewModel()
    {
        // Raises the session-dependent labels while no session exists, so bindings start from the
        // signed-out values.
        RefreshSessionAwareUi();
        RefreshTodayBadge();
        // With no user accounts the first-run flow is shown; otherwise the sign-in page is shown.
        // Both are allowed while signed out.
        if (App.Auth.ListUsers().Count == 0)
        {
            Navigate(ShellPage.Onboarding);
        }
        else
        {
            Navigate(ShellPage.Login);
        }
    }

    /// <summary>The Today sidebar badge shows the number of open tasks that are overdue;
    /// 0 clears it.</summary>
    public void RefreshTodayBadge()
    {
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Only tasks due strictly before today count; tasks with no due date or due today are
            // not overdue. Three such tasks make the badge "3".
            var overdue = App.Workspace.OpenTasks().Count(t => t.DueDate is { } dueDate && dueDate < today);
            NavItems[0].Badge = overdue > 0 ? overdue.ToString() : null;
        }
        catch
        {
            // Any failure reading tasks hides the badge rather than showing a stale count.
            NavItems[0].Badge = null;
        }
    }

    public void SignIn(UserSession session)
    {
        // The session must be in place before SelectedNav is set below, because the setter
        // navigates only when App.Session is set; SignedIn must also be true before navigating, or
        // Navigate redirects to Login.
        App.Session = session;
        _session = session;
        SignedIn = true;
        // Builds "display name · role label", plus " · DEMO DATA" in demo mode; this property
        // raises no notification itself, so the refresh call that follows is needed.
        SessionLabel = session.DisplayName + " · " + RoleLabel(session.Role) + (App.DemoMode ? " · DEMO DATA" : "");
        RefreshSessionAwareUi();
        try
        {
            // Any failure here is swallowed so sign-in still finishes.
            App.Workspace.GenerateRecurringOccurrences(session: session);
        }
        catch { }
        RefreshTodayBadge();

        // The first item (Today) is selected on sign-in when nothing is selected yet.
        if (SelectedNav is null)
        {
            SelectedNav = NavItems[0];
        }

        // Ensures Today is shown even when a selection already existed and the setter did not
        // navigate.
        Navigate(ShellPage.Today);
    }

    public void SignOut()
    {
        // The session is cleared first so later selection changes cannot navigate; Login is exempt
        // from the redirect in Navigate.
        App.Session = null;
        _session = null;
        SignedIn = false;
        SessionLabel = "";
        RefreshSessionAwareUi();
        Navigate(ShellPage.Login);
    }

    public ICommand SignOutCommand => new RelayCommand(_ => SignOut());

    private UserSession? _session;

    /// <summary>
    /// These properties are computed or have private setters that raise nothing, so listeners learn
    /// of session changes only through this method.
    /// </summary>
    private void RefreshSessionAwareUi()
    {
        OnPropertyChanged(nameof(SignedIn));
        OnPropertyChanged(nameof(SessionLabel));
        OnPropertyChanged(nameof(DataViewLabel));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(PharmacyName));
    }

    public void Navigate(ShellPage page)
    {
        // Signed out, any page but Login or Onboarding is replaced: Login when no session is held,
        // otherwise Today.
        if (!SignedIn && page is not (ShellPage.Login or ShellPage.Onboarding))
        {
            page = _session is null ? ShellPage.Login : ShellPage.Today;
        }
        _currentPageEnum = page;

        // Settings is also in NavItems, so it becomes the selected item here, but the loop below
        // marks no item active for it and the sidebar-foot button uses IsSettingsActive instead.
        var item = NavItems.FirstOrDefault(n => n.Page == page);
        if (item is not null && !ReferenceEquals(_selectedNav, item))
        {
            // Write the backing field directly to avoid re-navigating; only the ListBox
            // <-> SelectedNav binding needs updating, which happens anyway.
            _selectedNav = item;
        }
        // Raised even when the item did not change, so the list selection re-syncs after the field
        // was set directly.
        OnPropertyChanged(nameof(SelectedNav));
        var isSettings = page == ShellPage.Settings; // no main-nav ListBox item covers Settings
        foreach (var n in NavItems)
        {
            n.IsActive = n.Page == page && !isSettings;
        }
        OnPropertyChanged(nameof(IsSettingsActive));

        // A new view is built on every call, which lets RebuildCurrentPage reload the visible
        // page; any page not listed falls back to the loading view.
        CurrentPage = page switch
        {
            ShellPage.Onboarding => new OnboardingView(this),
            ShellPage.Login => new LoginView(this),
            ShellPage.Today => new TodayView(this),
            ShellPage.Requirements => new RequirementsView(this),
            ShellPage.Documents => new DocumentsView(this),
            ShellPage.Tasks => new TasksView(this),
            ShellPage.Registers => new RegistersView(),
            ShellPage.People => new PeopleView(),
            ShellPage.Assessments => new AssessmentsView(this),
            ShellPage.Library => new LibraryView(this),
            ShellPage.PrintCentre => new PrintCentreView(this),
            ShellPage.Settings => new SettingsView(this),
            _ => new LoadingView()
        };

        // Pages listed here get an explicit title; others use their sidebar label, and the last
        // string is used only when no sidebar item matches the page.
        PageTitle = page switch
        {
            ShellPage.Login => "Sign in",
            ShellPage.Onboarding => "Welcome",
            ShellPage.Documents => "Evidence & documents",
            ShellPage.Tasks => "Tasks & calendar",
            ShellPage.People => "People & training",
            ShellPage.PrintCentre => "Print centre",
            _ => NavItems.FirstOrDefault(n => n.Page == page)?.Label ?? "FENVAREX Folio"
        };
        OnPropertyChanged(nameof(PageTitle));
    }

    /// <summary>Rebuild whatever page is currently on screen so a change
    /// made elsewhere shows up without a restart.</summary>
    public void RebuildCurrentPage()
    {
        Navigate(_currentPageEnum);
    }

    /// <summary>Focus the current page's own search box when it has one
    /// (<see cref="IPageSearchFocus"/>), otherwise toggle the search palette.</summary>
    public void RequestFind()
    {
        // Pages that implement IPageSearchFocus handle find themselves; every other page opens or
        // closes the palette.
        if (CurrentPage is IPageSearchFocus focusable)
        {
            focusable.FocusSearch();
        }
        else
        {
            TogglePalette();
        }
    }

    /// <summary>Open the print-request flow on the current page when it supports it
    /// (<see cref="IPagePrintRequest"/>); otherwise navigate to the print centre.</summary>
    public void RequestPrint()
    {
        if (CurrentPage is not IPagePrintRequest printable)
        {
            // When already on the print centre, a page without print support does nothing.
            // Otherwise, while signed in, setting the selection already navigates; the explicit
            // Navigate renders the page in any case, and the final assignment keeps the selection
            // on the print centre.
            if (SelectedNav?.Page != ShellPage.PrintCentre)
            {
                SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.PrintCentre);
                Navigate(ShellPage.PrintCentre);
                SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.PrintCentre);
            }
            return;
        }
        printable.OpenPrintRequest();
    }

    public void ClosePalette()
    {
        // Closing also resets the query text, so reopening starts empty.
        PaletteOpen = false;
        SearchText = "";
    }

    public void OpenResult(SearchResultRow row)
    {
        ClosePalette();
        switch (row.Kind)
        {
            // These kinds open in Requirements. Changing the selection navigates and replaces
            // CurrentPage, so the type check below sees the new view; when already on the page the
            // existing view is reused.
            case "Std" or "Uag" or "UagKeyTask" or "Obligation" or "Rule" or "Tc" or "Policy" or "Hitlist" or "Surveillance":
                if (SelectedNav?.Page != ShellPage.Requirements)
                {
                    SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.Requirements);
                }
                if (CurrentPage is RequirementsView rv)
                {
                    rv.OpenById(row.Id);
                }
                break;
            // Library results only switch to the Library page; no item inside it is opened.
            case "Issue" or "Source":
                if (SelectedNav?.Page != ShellPage.Library)
                {
                    SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.Library);
                }
                break;
            // Every kind not named above is treated as evidence and opened in Documents.
            default:
                if (SelectedNav?.Page != ShellPage.Documents)
                {
                    SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.Documents);
                }
                if (CurrentPage is DocumentsView dv)
                {
                    dv.OpenEvidence(row.Id);
                }
                break;
        }
    }

    public void OpenRequirementsFiltered(string filterText)
    {
        if (SelectedNav?.Page != ShellPage.Requirements)
        {
            SelectedNav = NavItems.FirstOrDefault(n => n.Page == ShellPage.Requirements);
        }
        // The filter is applied only if a RequirementsView is actually on screen, for example not
        // while signed out.
        if (CurrentPage is RequirementsView rv)
        {
            rv.SetFilter(filterText);
        }
    }

    private void RunSearch()
    {
        SearchResults.Clear();
        // Queries shorter than two non-space characters are skipped: "a " trims to "a" and clears
        // the results without searching.
        if (_searchText.Trim().Length < 2)
        {
            return;
        }
        // The untrimmed text is passed, results are capped at 40, and the read-only flag is false
        // when there is no session.
        foreach (var r in App.Search.Query(_searchText, 40, App.Session?.ReadOnly ?? false))
        {
            SearchResults.Add(r);
        }
    }

    /// <summary>
    /// Roles not listed here show their enum name.
    /// </summary>
    private static string RoleLabel(UserRole r) => r switch
    {
        UserRole.OwnerAdmin => "Owner / Admin",
        UserRole.ManagerReviewer => "Manager / Reviewer",
        UserRole.Contributor => "Contributor",
        UserRole.ReviewerReadOnly => "Reviewer (read-only)",
        _ => r.ToString()
    };
}

/// <summary>
/// Shared base that provides change notification for view models.
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only when the value changed, so callers can chain dependent notifications; the
    /// property name comes from the calling member.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    public void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Wraps delegates as a bindable command; with no predicate it can always execute.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// Call this when whatever the predicate reads has changed, so bound controls check CanExecute
    /// again.
    /// </summary>
    public void RaiseCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
