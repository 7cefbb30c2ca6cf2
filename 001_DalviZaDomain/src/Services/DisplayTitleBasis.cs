namespace DalviZa.Domain.Services;

/// <summary>Where a triaged source's display title came from — approved wording always wins.</summary>
public enum DisplayTitleBasis
{
    /// <summary>
    /// Listed in the order of precedence the summary implies, with approved wording first.
    /// </summary>
    Wording,
    Source,
    Editorial
}
