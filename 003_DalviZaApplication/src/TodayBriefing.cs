using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Application;

/// <summary>
/// Read-only snapshot for one pharmacy on one day; the three requirement counts are separate
/// tallies, and ExpiringEvidence pairs each item with its possibly missing end date.
/// </summary>
public record TodayBriefing(string PharmacyName, DateOnly Today,
    List<TaskItem> Overdue, List<TaskItem> DueThisWeek,
    List<EvidenceLinkRow> EvidenceAwaitingReview,
    List<(EvidenceItem EvidenceItem, DateOnly? EffectiveTo)> ExpiringEvidence,
    List<DeadlineInfo> UpcomingDeadlines,
    int UnresolvedIssues, int RequirementsVerified, int RequirementsInProgress,
    int RequirementsNotStarted,
    // The pharmacy's most recent audit events, for the "Recent work" dashboard list.
    List<AuditEvent>
        RecentWork);
