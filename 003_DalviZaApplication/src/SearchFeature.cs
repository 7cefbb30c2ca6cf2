using DalviZa.Domain.Entities;

namespace DalviZa.Application;

/// <summary>
/// One row in a unified search result list. <see cref="Kind"/> is a human-friendly
/// category for the result. <see cref="Id"/> is the navigation key.
/// </summary>
public record SearchResultRow(
    string Kind,
    string Title,
    string Excerpt,
    Guid Id,
    string Meta,
    string RefCode = "");

/// <summary>
/// A snapshot of the user's progress through the app's main workflow, made up of
/// requirement, evidence, task and issue counts plus the key assessment dates.
/// </summary>
public record JourneySnapshot(
    int RequirementsTotal,
    int ApplicabilityDecided,
    int OwnedCount,
    int RequirementsWithEvidence,
    int ManagerVerified,
    int InProgress,
    int NotStarted,
    int EvidenceAwaitingReview,
    int OverdueTasks,
    int UnresolvedIssues,
    int AcknowledgedIssues,
    int TotalIssues,
    DateOnly? OnsiteAssessmentDate,
    DateOnly? AccreditationExpiryDate);

/// <summary>
/// One row in the supersession audit panel: a retired requirement, the
/// replacement title, how many requirement links reference the old id, and
/// how many tasks are counted as open for it.
/// </summary>
public record SupersessionRow(
    Guid OldId,
    string OldTitle,
    string? Reason,
    string ReplacementTitle,
    int AffectedRequirementLinks,
    int OpenTaskCount);
