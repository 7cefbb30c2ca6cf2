using System.Collections.Generic;

namespace DalviZa.Application;

/// <summary>
/// 维州(Victoria)公共节假日,用于截止日期计算的"往前调整"规则。
///
/// 收录年份:2025-2028。收录的假期:
///   - New Year's Day
///   - Australia Day(1 月 26 日;若落周末则登记调休日)
///   - Labour Day(3 月第二个周一)
///   - Good Friday / Easter Monday
///   - ANZAC Day(4 月 25 日)
///   - Queen's Birthday(6 月第二个周一)
///   - Friday before AFL Grand Final
///   - Melbourne Cup Day(2026-2028)
///   - Christmas Day(12 月 25)
///   - Boxing Day(12 月 26)
///   落在周末的圣诞/节礼日登记调休日。未来年如需扩展只需在此表里追加年份。
///
/// 设计原则:
///   - 本类只提供节假日事实数据,接口为
///     VicHolidays.IsHoliday(date) 与 VicHolidays.IsNonBusinessDay(date)
///   - 静态只读表,无需依赖注入
/// </summary>
public static class VicHolidays
{
    /// <summary>
    /// Keyed by calendar year; each array holds only that year's dates, so a year with no key
    /// yields no holidays at all and IsHoliday returns false for every date in it. Observed
    /// substitute days are listed in place of the weekend date, e.g. 2027 lists 27 and 28 December,
    /// not 25 and 26.
    /// </summary>
    public static readonly Dictionary<int, DateOnly[]> PublicHolidays = new()
    {
        [2025] = new[]
        {
            new DateOnly(2025,  1,  1),  // New Year's Day
            new DateOnly(2025,  1, 27),  // Australia Day observed
            new DateOnly(2025,  3, 10),  // Labour Day (Victoria)
            new DateOnly(2025,  4, 18),  // Good Friday
            new DateOnly(2025,  4, 21),  // Easter Monday
            new DateOnly(2025,  4, 25),  // ANZAC Day
            new DateOnly(2025,  6,  9),  // Queen's Birthday
            new DateOnly(2025,  9, 26),  // AFL Grand Final holiday
            new DateOnly(2025, 12, 25),  // Christmas Day
            new DateOnly(2025, 12, 26),  // Boxing Day
        },
        [2026] = new[]
        {
            new DateOnly(2026,  1, 1),    // New Year's Day
            new DateOnly(2026,  1, 26),   // Australia Day
            new DateOnly(2026,  3, 9),    // Labour Day
            new DateOnly(2026,  4, 3),    // Good Friday
            new DateOnly(2026,  4, 6),    // Easter Monday
            new DateOnly(2026,  4, 25),   // ANZAC Day
            new DateOnly(2026,  6, 8),    // Queen's Birthday
            new DateOnly(2026,  9, 25),   // AFL Grand Final holiday
            new DateOnly(2026, 11, 3),    // Melbourne Cup Day
            new DateOnly(2026, 12, 25),   // Christmas Day
            new DateOnly(2026, 12, 28),   // Boxing Day observed (Boxing Day 26/12/26 is Sat; observed Mon 28/12)
        },
        [2027] = new[]
        {
            new DateOnly(2027,  1, 1),    // New Year's Day
            new DateOnly(2027,  1, 26),   // Australia Day
            new DateOnly(2027,  3, 8),    // Labour Day
            new DateOnly(2027,  3, 26),   // Good Friday
            new DateOnly(2027,  3, 29),   // Easter Monday
            new DateOnly(2027,  6, 14),   // Queen's Birthday
            new DateOnly(2027,  9, 24),   // AFL Grand Final holiday
            new DateOnly(2027, 11, 2),    // Melbourne Cup Day
            new DateOnly(2027, 12, 27),   // Christmas Day Holiday (25/12/27 is Sat)
            new DateOnly(2027, 12, 28),   // Boxing Day Holiday
        },
        [2028] = new[]
        {
            new DateOnly(2028,  1, 1),    // New Year's Day
            new DateOnly(2028,  1, 3),    // New Year's Day observed (1/1/28 is Sat)
            new DateOnly(2028,  1, 26),   // Australia Day
            new DateOnly(2028,  3, 13),   // Labour Day
            new DateOnly(2028,  4, 14),   // Good Friday
            new DateOnly(2028,  4, 17),   // Easter Monday
            new DateOnly(2028,  4, 25),   // ANZAC Day
            new DateOnly(2028,  6, 12),   // Queen's Birthday
            new DateOnly(2028,  9, 22),   // AFL Grand Final holiday
            new DateOnly(2028, 11, 7),    // Melbourne Cup Day
            new DateOnly(2028, 12, 25),   // Christmas Day
            new DateOnly(2028, 12, 26),   // Boxing Day
        },
    };

    /// <summary>
    /// A date is a holiday only when its own year's array contains it exactly; no year rollover or
    /// weekend shifting happens here, so the stored entries must already be the observed dates.
    /// </summary>
    public static bool IsHoliday(DateOnly d)
    {
        // TryGetValue keeps years outside the table from throwing; Array.Exists is a linear scan,
        // which is fine at roughly ten entries per year.
        return PublicHolidays.TryGetValue(d.Year, out var arr)
            && Array.Exists(arr, h => h == d);
    }

    /// <summary>
    /// Weekend test comes first and needs no table, so Saturdays and Sundays count as non-business
    /// days even in years the table does not cover.
    /// </summary>
    public static bool IsNonBusinessDay(DateOnly d)
    {
        return DalviZa.Domain.Services.DeadlineCalculator.IsWeekend(d)
            || IsHoliday(d);
    }
}
