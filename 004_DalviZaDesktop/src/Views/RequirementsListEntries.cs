using Avalonia;
using Avalonia.Media;
using DalviZa.Application;
using DalviZa.Domain;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Item model for the per-Kind requirements list. The list flattens into two row species — a
/// `ListHeaderEntry` for each Kind band and a `ListLeafEntry` for each loaded requirement — so the
/// view passes `ListEntry` items into a generic `ItemsControl`.
/// </summary>
public abstract class ListEntry { }

/// <summary>
/// Kind band header row. The chevron is `rotate(0deg)` collapsed and `rotate(90deg)` expanded;
/// `Gap` inserts an 8px top margin between bands; `BandBrush` tints the whole row.
/// </summary>
public sealed class ListHeaderEntry : ListEntry
{
    public string Label { get; init; } = "";
    public IBrush? HeaderBrush { get; init; }
    /// <summary>
    /// Never null after construction is assumed; the initializer only silences the nullable
    /// warning, so the builder of each header must supply a brush.
    /// </summary>
    public IBrush BandBrush { get; init; } = null!;
    public string Count { get; init; } = "";
    public string CountShort { get; init; } = "";
    public bool Collapsible { get; init; } = true;
    public bool Collapsed { get; init; }
    public IBrush PillBrush { get; init; } = null!;
    public bool Gap { get; init; }
    /// <summary>
    /// Only the top margin is set; bands without Gap get a zero Thickness, so the first band can
    /// sit flush with the list top.
    /// </summary>
    public Thickness BandGap => Gap ? new Thickness(0, 8, 0, 0) : default;
    public string ChevronTransform => Collapsed ? "rotate(0deg)" : "rotate(90deg)";
}

/// <summary>
/// One requirement row. `Selected` raises a change notification so the view can restyle the row.
/// </summary>
public sealed class ListLeafEntry : ListEntry, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Same rule as the header brushes: every leaf row must be built with its requirement, since
    /// the default is null.
    /// </summary>
    public RequirementItem Leaf { get; init; } = null!;
    public string Headline { get; init; } = "";
    public string StatusWord { get; init; } = "";
    public string RefCode { get; init; } = "";
    public IBrush DotBrush { get; init; } = Brushes.Transparent;
    private bool _selected;
    /// <summary>
    /// Notifies only on an actual change, so setting the same value again raises no event and
    /// causes no restyle.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); } } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// `RequirementItem` carries a stable id plus domain triage state already projected into the
/// list view model.
/// </summary>
public record RequirementItem
{
    public System.Guid Id { get; init; }
    public RefKind RefKind { get; init; }
    public string Ref { get; init; } = "";
    public string Title { get; init; } = "";
    public string DisplayTitleText { get; init; } = "";
    public string SourceTitle { get; init; } = "";
    public string Area { get; init; } = "";
    public string KindLabel { get; init; } = "";
    public string DomainLabel { get; init; } = "";
    /// <summary>
    /// Used as a resource key when the row is projected; the stone key is the fallback if the
    /// constructor never runs.
    /// </summary>
    public string AreaHueKey { get; init; } = "Brush.Stone";
    public RequirementReadiness Readiness { get; init; }
    public string ReadinessWord { get; init; } = "";
    public string Tone { get; init; } = "";
    public bool OwnerUnassigned { get; init; }
    public Applicability Applicability { get; init; }

    /// <summary>
    /// Copies all list state from the row once; later changes to the row are not reflected in this
    /// item.
    /// </summary>
    public RequirementItem(RequirementRow r)
    {
        Id = r.Id; RefKind = r.RefKind; Ref = r.Ref; Title = r.Title; DisplayTitleText = r.DisplayTitleText; Area = r.Area;
        KindLabel = r.KindLabel; DomainLabel = r.DomainLabel;
        AreaHueKey = r.AreaHueKey;
        Readiness = r.Readiness;
        // Tone follows readiness. Not-applicable wins over readiness and reads neutral.
        Tone = r.Applicability switch
        {
            Applicability.NotApplicable => "neutral",
            _ => r.Readiness switch { RequirementReadiness.ManagerVerified or RequirementReadiness.AssessorAccepted => "ok", RequirementReadiness.ReadyForReview => "review", RequirementReadiness.InProgress => "warn", _ => "neutral" },
        };
        // Readiness word ignores applicability, so a not-applicable requirement can read
        // "verified" while its tone stays neutral.
        ReadinessWord = r.Readiness switch
        {
            RequirementReadiness.InProgress => "in progress", RequirementReadiness.ReadyForReview => "ready for review",
            RequirementReadiness.ManagerVerified => "verified", RequirementReadiness.AssessorAccepted => "assessor outcome recorded", _ => "not started",
        };
        // Source title stays empty here because the constructor never sets it.
        OwnerUnassigned = r.OwnerUnassigned;
        Applicability = r.Applicability;
    }
}
