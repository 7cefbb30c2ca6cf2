using DalviZa.Domain.Entities;

namespace DalviZa.Domain.Services;

/// <summary>
/// Schedule 2/3 training computed status.
/// </summary>
public static class TrainingRules
{
    public const string InitialNotNeeded = "No first-supply date recorded — record one when staff begin Schedule 2/3 supply.";

    public static (DateOnly? DueDate, string Note) InitialStatus(StaffMember s, DateOnly today)
    {
        if (s.S2S3FirstSupplyDate is null) return (null, InitialNotNeeded);
        // 183 days stands in for six months. Example: first supply 1 Jan 2024 gives due 2 Jul
        // 2024.
        var due = s.S2S3FirstSupplyDate.Value.AddDays(183);
        // A recorded completion replaces the overdue check; a late completion is flagged and not
        // reported as overdue.
        if (s.S2S3InitialCompleted is { } done)
            return (due, done <= due
                ? $"Initial completed {done:dd MMM yyyy} (in time)"
                : $"Initial completed {done:dd MMM yyyy} (AFTER the six-month deadline — check with the manager)");
        return (due, today > due ? $"OVERDUE — initial was due by {due:dd MMM yyyy}" : $"Initial due by {due:dd MMM yyyy}");
    }

    public static (DateOnly? DueDate, string Note) RefresherStatus(StaffMember s, DateOnly today)
    {
        if (s.S2S3InitialCompleted is null && s.S2S3RefresherCompleted is null)
            return (null, "Awaiting initial completion.");
        // The later of the two completions drives the next due date; Max ignores nulls, and the
        // guard above ensures one is set.
        var anchor = new[] { s.S2S3InitialCompleted, s.S2S3RefresherCompleted }.Max();
        var anchorDate = anchor!.Value;
        var due = anchorDate.AddDays(365);
        // A refresher counts as current only when it is no more than 31 days before the anchor and
        // its next one is not yet past due; once it is, the overdue line below reports it.
        if (s.S2S3RefresherCompleted is { } r && r >= anchorDate.AddDays(-31) && today <= due)
            return (due, r >= today
                ? $"Refresher completed {r:dd MMM yyyy} — next not expected until {due:dd MMM yyyy}"
                : $"Refresher completed {r:dd MMM yyyy}; next due {due:dd MMM yyyy}");
        // The due day itself is not overdue; only later days are.
        return (due, today > due ? $"OVERDUE — refresher was due {due:dd MMM yyyy}" : $"Refresher due {due:dd MMM yyyy}");
    }
}
