using System;

namespace DalviZa.Domain.Services;

/// <summary>
/// Business-day and calendar-day arithmetic. Pure functions — no I/O — so the
/// rules stay testable.
/// </summary>
public static class DeadlineCalculator
{
    /// <summary>
    /// Saturday and Sunday never count as business days; the holiday callback can only exclude
    /// further days.
    /// </summary>
    public static bool IsWeekend(DateOnly d) =>
        d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    public static DateOnly AddBusinessDays(DateOnly start, int days, Func<DateOnly, bool>? isHoliday = null)
    {
        isHoliday ??= _ => false;
        // Zero returns start unchanged even when start is a weekend or holiday; any other count
        // never lands on a non-business day.
        if (days == 0) return start;
        int step = days > 0 ? 1 : -1;
        int remaining = Math.Abs(days);
        var d = start;
        while (remaining > 0)
        {
            d = d.AddDays(step);
            // The start day itself is never counted. Example: Friday plus one business day is
            // Monday.
            if (!IsWeekend(d) && !isHoliday(d)) remaining--;
        }
        return d;
    }

    public static DateOnly AddCalendarDays(DateOnly start, int days) => start.AddDays(days);

    public static DateOnly AddCalendarMonths(DateOnly start, int months)
    {
        if (months == 0) return start;
        // Months are flattened to a single count so year rollover is plain division. Example: Nov
        // 2024 plus 3 gives 2024*12+10+3, so Feb 2025.
        int totalMonths = start.Year * 12 + (start.Month - 1) + months;
        int year = totalMonths / 12;
        int month = totalMonths % 12 + 1;
        // Days past the end of the target month clamp to its last day. Example: 31 Jan plus one
        // month is 28 or 29 Feb.
        int day = Math.Min(start.Day, DateTime.DaysInMonth(year, month));
        return new DateOnly(year, month, day);
    }

    public static int MonthsBetween(DateOnly a, DateOnly b)
    {
        int months = (b.Year - a.Year) * 12 + (b.Month - a.Month);
        // A month only counts once the day of month is reached. Example: 15 Jan to 14 Mar is 1,
        // and 15 Mar gives 2.
        if (b.Day < a.Day) months--;
        return months;
    }

    /// <summary>
    /// The ±3-month window around the mid-cycle 18-month mark.
    /// </summary>
    public static (DateOnly windowStart, DateOnly windowEnd) ConservativeMidCycleWindow(DateOnly cycleStart) =>
        (AddCalendarMonths(cycleStart, 15), AddCalendarMonths(cycleStart, 21));

    /// <summary>
    /// Conservative trigger for the "intend to cancel?" prompt: ten business days
    /// before the assessment date.
    /// </summary>
    public static DateOnly ConservativeCancelCutoff(DateOnly assessmentDate) => AddBusinessDays(assessmentDate, -10);
}
