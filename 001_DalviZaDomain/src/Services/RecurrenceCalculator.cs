using DalviZa.Domain.Entities;

namespace DalviZa.Domain.Services;

public static class RecurrenceCalculator
{
    /// <summary>
    /// Occurrence anchor dates of a recurring task, from AnchorDate forward, up to
    /// a horizon and at most <paramref name="max"/> dates.
    /// </summary>
    public static List<DateOnly> Occurrences(RecurringTaskDef def, DateOnly horizon, int max = 200)
    {
        var list = new List<DateOnly>();
        // The anchor date itself is always the first occurrence; an anchor past the horizon, or a
        // max of zero or less, gives an empty list.
        var current = def.AnchorDate;
        while (current <= horizon && list.Count < max)
        {
            list.Add(current);
            // Each date comes from the previous one, so the loop ends once dates pass the horizon
            // or max is reached.
            current = NextAfter(def, current);
        }
        return list;
    }

    public static DateOnly NextAfter(RecurringTaskDef def, DateOnly current) => def.Cadence switch
    {
        RecurrenceCadence.Weekly => current.AddDays(7),
        RecurrenceCadence.Fortnightly => current.AddDays(14),
        RecurrenceCadence.CustomDays => current.AddDays(Math.Max(1, def.CustomDays)),
        RecurrenceCadence.Monthly => NextAnchorAfter(def.AnchorDate, current, 1),
        RecurrenceCadence.Quarterly => NextAnchorAfter(def.AnchorDate, current, 3),
        RecurrenceCadence.PerAnnum => NextAnchorAfter(def.AnchorDate, current, 12),
        _ => current.AddDays(Math.Max(1, def.CustomDays)),
    };

    /// <summary>
    /// Next occurrence from a fixed anchor, stepping whole months. Days past the end
    /// of a shorter month clamp to its last day, then return to the anchor day when
    /// the calendar date is valid again; no manual correction is needed.
    /// </summary>
    public static DateOnly NextAnchorAfter(DateOnly anchor, DateOnly current, int stepMonths)
    {
        // Steps are always taken from the anchor, never from current, so a clamp does not carry
        // forward. Example: anchor 31 Jan gives 28 Feb and then 31 Mar, not 28 Mar.
        for (int n = 1; n <= 240; n++)
        {
            var candidate = DeadlineCalculator.AddCalendarMonths(anchor, n * stepMonths);
            if (candidate > current) return candidate;
        }
        // Nothing found within 240 steps returns current unchanged, and an Occurrences loop then
        // adds the same date until max is reached.
        return current;
    }
}
