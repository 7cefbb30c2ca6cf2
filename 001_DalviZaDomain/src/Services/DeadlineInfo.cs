/*
 * Describes a resolved due date with its kind, source, explanation, planning-only flag and
 * optional interpretation issue key; each factory below fixes the kind.
 */
namespace DalviZa.Domain.Services;

/// <summary>
/// A resolved due date with its provenance.
/// </summary>
public record DeadlineInfo(
    DeadlineKind Kind,
    DateOnly Date,
    string Source,
    string Explanation,
    bool PlanningOnly,
    string? InterpretationIssueKey)
{
    /// <summary>
    /// Internal tasks carry the source "internal" and are never planning-only.
    /// </summary>
    public static DeadlineInfo Internal(DateOnly d, string what) =>
        new(DeadlineKind.InternalTask, d, "internal", what, false, null);

    public static DeadlineInfo Calculated(DateOnly d, string source, string explanation, bool planningOnly = false, string? issueKey = null) =>
        new(DeadlineKind.ProgramCalculated, d, source, explanation, planningOnly, issueKey);

    /// <summary>
    /// Provider-confirmed dates get a fixed explanation and no issue key.
    /// </summary>
    public static DeadlineInfo Confirmed(DateOnly d, string source) =>
        new(DeadlineKind.ProviderConfirmed, d, source, "Date confirmed by the assessment provider/program.", false, null);
}
