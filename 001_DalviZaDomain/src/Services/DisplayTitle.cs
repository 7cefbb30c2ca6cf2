namespace DalviZa.Domain.Services;

/// <summary>
/// A requirement's display title, with the basis it was taken from and its labels.
/// </summary>
public sealed record DisplayTitle(
    string Id,
    string RefCode,
    string Title,
    DisplayTitleBasis Basis,
    string Area,
    string DomainLabel,
    string KindLabel,
    string SourceTitle,
    string AreaHueKey)
{
    /// <summary>True when a source-based title is just the non-empty source title and
    /// the kind is neither an obligation nor a remote assessment.</summary>
    public bool NeedsHumanTitle =>
        Basis == DisplayTitleBasis.Source && Title == SourceTitle && SourceTitle != ""
        && KindLabel is not ("Obligation" or "Remote assessment");
}
