/*
 * A sidebar row's view model: the label and target page are fixed at construction, and the icon
 * name and accent-hue flags are derived from that page. The active flag and optional badge change
 * afterwards through SetProperty.
 */
namespace DalviZa.Desktop.ViewModels;

/// <summary>One row of the sidebar. Active state is set by the shell.</summary>
public class NavItem : ViewModelBase
{
    private bool _isActive;
    private string? _badge;

    public NavItem(string label, ShellPage page)
    {
        Label = label;
        Page = page;
        // Each named page maps to its own icon name, and any other page value falls back to
        // "circle-dashed".
        Icon = page switch
        {
            ShellPage.Today => "house",
            ShellPage.Requirements => "list-checks",
            ShellPage.Documents => "files",
            ShellPage.Tasks => "calendar-days",
            ShellPage.Registers => "clipboard-list",
            ShellPage.People => "users",
            ShellPage.Assessments => "clipboard-check",
            ShellPage.Library => "book-open",
            ShellPage.PrintCentre => "printer",
            ShellPage.Settings => "settings",
            _ => "circle-dashed",
        };
    }

    public string Label { get; }
    public ShellPage Page { get; }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    // Per-page hue, for the row's accent.
    public bool IsHueOchre => Page == ShellPage.Today;
    public bool IsHueForest => Page == ShellPage.Requirements;
    public bool IsHueTeal => Page == ShellPage.Documents;
    public bool IsHueClay => Page == ShellPage.Tasks;
    public bool IsHueUmber => Page == ShellPage.Registers;
    public bool IsHueBerry => Page == ShellPage.People;
    public bool IsHueViolet => Page == ShellPage.Assessments;
    /// <summary>
    /// Page is get-only, so these flags never change after construction. At most one is true:
    /// Library and PrintCentre share stone, and Settings or any other page gets none.
    /// </summary>
    public bool IsHueStone => (Page == ShellPage.Library || Page == ShellPage.PrintCentre);
    public string? Badge { get => _badge; internal set => SetProperty(ref _badge, value); }
    public string? Icon { get; }
}
