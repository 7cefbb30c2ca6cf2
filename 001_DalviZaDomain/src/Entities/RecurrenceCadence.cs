namespace DalviZa.Domain.Entities;

/// Recurrence cadence for a TaskTemplate. Expansion lives in PlannerService.
public enum RecurrenceCadence
{
    /// Every 7 days from the template's NextDueOn.
    Weekly,
    /// Every 14 days.
    Fortnightly,
    /// Calendar month — NextDueOn := NextDueOn.AddMonths(1). NOT 30 days.
    Monthly,
    /// Every 3 calendar months — NextDueOn := NextDueOn.AddMonths(3).
    Quarterly,
    /// Every 12 calendar months — NextDueOn := NextDueOn.AddMonths(12).
    PerAnnum,
    /// Custom day interval: NextDueOn := NextDueOn.AddDays(CustomDays).
    CustomDays
}
