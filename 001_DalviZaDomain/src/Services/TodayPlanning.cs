/*
 * Turns a UTC instant into a Melbourne calendar date, decides which dates are Victorian public
 * holidays, counts working days, and chooses and grades the deadline to feature.
 * IsVictorianHoliday combines private date rules built on NextMonday, NthWeekday, LastWeekday and
 * EasterSunday, and WorkingDaysBetween uses it when no other holiday test is given. PickFeatured
 * picks one deadline from a candidate list and NextAfterFeatured finds the next one after it.
 * FeaturedTone and Bucket grade a date by days remaining using the same 30 and 90 day cut-offs.
 * All methods are static and keep no state.
 */
namespace DalviZa.Domain.Services
{
    using System.Linq;

    public static class TodayPlanning
    {
        /// <summary>
        /// Returns the calendar date in the given zone, or in Melbourne when zone is null.
        /// ConvertTime reads utcNow's Kind to choose the source zone, so a DateTimeKind.Utc value
        /// is expected. Example at UTC+10: 14:30 UTC becomes 00:30 local, one date later than the
        /// UTC date.
        /// </summary>
        public static System.DateOnly MelbourneToday(
            System.DateTime utcNow,
            System.TimeZoneInfo? zone = null)
        {
            if (zone is null)
            {
                // Only the two time-zone exceptions are caught, and anything else propagates. The
                // fallback is a fixed UTC+10 with no daylight saving, so while Melbourne runs at
                // UTC+11, the hour from 13:00 to 14:00 UTC gives the earlier date.
                try
                {
                    zone = System.TimeZoneInfo.FindSystemTimeZoneById("Australia/Melbourne");
                }
                catch (System.Exception ex) when (ex is System.TimeZoneNotFoundException or System.InvalidTimeZoneException)
                {
                    zone = System.TimeZoneInfo.CreateCustomTimeZone(
                        "vic-fallback",
                        System.TimeSpan.FromHours(10),
                        "VIC fallback",
                        "VIC fallback (UTC+10, no DST)");
                }
            }

            var local = System.TimeZoneInfo.ConvertTime(utcNow, zone);
            return System.DateOnly.FromDateTime(local.Date);
        }

        /// <summary>
        /// Years outside 2025 to 2035 always return false, even for the fixed-date rules. Inside
        /// that range a date is a holiday if any single rule matches it.
        /// </summary>
        public static bool IsVictorianHoliday(System.DateOnly d)
        {
            var y = d.Year;
            if (y < 2025 || y > 2035) return false;
            return MelbourneCup(d) || NewYear(d) || AustraliaDay(d) || LabourDay(d)
                || GoodFriday(d) || EasterMonday(d) || AnzacDay(d) || KingsBirthday(d)
                || GrandFinalFriday(d) || Christmas(d) || BoxingDay(d);
        }

        /// <summary>
        /// Leaves Monday to Friday unchanged and moves Saturday forward two days and Sunday forward
        /// one, both landing on Monday.
        /// </summary>
        private static System.DateOnly NextMonday(System.DateOnly d)
        {
            if (d.DayOfWeek != System.DayOfWeek.Saturday && d.DayOfWeek != System.DayOfWeek.Sunday) return d;
            while (d.DayOfWeek != System.DayOfWeek.Monday) d = d.AddDays(1);
            return d;
        }

        /// <summary>
        /// Returns the nth (1-based) given weekday of the month by walking from the 1st to the
        /// first match and adding whole weeks. Example: if the 1st is a Wednesday, the first Monday
        /// is the 6th and the second Monday is the 13th.
        /// </summary>
        private static System.DateOnly NthWeekday(int year, int month, System.DayOfWeek dow, int n)
        {
            var d = new System.DateOnly(year, month, 1);
            while (d.DayOfWeek != dow) d = d.AddDays(1);
            return d.AddDays(7 * (n - 1));
        }

        /// <summary>
        /// Walks back from the month's last day to the latest matching weekday.
        /// </summary>
        private static System.DateOnly LastWeekday(int year, int month, System.DayOfWeek dow)
        {
            var d = new System.DateOnly(year, month, System.DateTime.DaysInMonth(year, month));
            while (d.DayOfWeek != dow) d = d.AddDays(-1);
            return d;
        }

        /// <summary>
        /// Computes the Gregorian Easter Sunday with the standard integer computus. Every division
        /// is integer division, and month and day both come from one sum, as its quotient by 31 and
        /// its remainder plus one.
        /// </summary>
        private static System.DateOnly EasterSunday(int year)
        {
            var a = year % 19;
            var b = year / 100;
            var c = year % 100;
            var d = b / 4;
            var e = b % 4;
            var f = (b + 8) / 25;
            var g = (b - f + 1) / 3;
            var h = (19 * a + b - d - g + 15) % 30;
            var i = c / 4;
            var k = c % 4;
            var l = (32 + 2 * e + 2 * i - h - k) % 7;
            var m = (a + 11 * h + 22 * l) / 451;
            var month = (h + l - 7 * m + 114) / 31;
            var day = (h + l - 7 * m + 114) % 31 + 1;
            return new System.DateOnly(year, month, day);
        }

        /// <summary>
        /// Melbourne Cup is the first Tuesday of November.
        /// </summary>
        private static bool MelbourneCup(System.DateOnly d)
            => d == NthWeekday(d.Year, 11, System.DayOfWeek.Tuesday, 1);

        /// <summary>
        /// Fixed-date rule with a Monday substitute: it matches the date itself and, when that
        /// falls on a weekend, also the following Monday. Australia Day, Anzac Day and Christmas
        /// below follow the same pattern.
        /// </summary>
        private static bool NewYear(System.DateOnly d)
            => d == new System.DateOnly(d.Year, 1, 1) || d == NextMonday(new System.DateOnly(d.Year, 1, 1));

        private static bool AustraliaDay(System.DateOnly d)
            => d == new System.DateOnly(d.Year, 1, 26) || d == NextMonday(new System.DateOnly(d.Year, 1, 26));

        /// <summary>
        /// Second Monday of March.
        /// </summary>
        private static bool LabourDay(System.DateOnly d)
            => d == NthWeekday(d.Year, 3, System.DayOfWeek.Monday, 2);

        /// <summary>
        /// Good Friday is two days before Easter Sunday and Easter Monday one day after.
        /// </summary>
        private static bool GoodFriday(System.DateOnly d)
            => d == EasterSunday(d.Year).AddDays(-2);

        private static bool EasterMonday(System.DateOnly d)
            => d == EasterSunday(d.Year).AddDays(1);

        private static bool AnzacDay(System.DateOnly d)
            => d == new System.DateOnly(d.Year, 4, 25) || d == NextMonday(new System.DateOnly(d.Year, 4, 25));

        /// <summary>
        /// Second Monday of June.
        /// </summary>
        private static bool KingsBirthday(System.DateOnly d)
            => d == NthWeekday(d.Year, 6, System.DayOfWeek.Monday, 2);

        /// <summary>
        /// Last Friday of September.
        /// </summary>
        private static bool GrandFinalFriday(System.DateOnly d)
            => d == LastWeekday(d.Year, 9, System.DayOfWeek.Friday);

        private static bool Christmas(System.DateOnly d)
            => d == new System.DateOnly(d.Year, 12, 25) || d == NextMonday(new System.DateOnly(d.Year, 12, 25));

        /// <summary>
        /// The substitute day is set so it does not land on the same day as Christmas's substitute.
        /// If Christmas is Sunday, Christmas is kept on Monday the 26th, so Boxing Day moves one
        /// day to Tuesday. If the 26th is Saturday it moves to Monday, and if Sunday it moves to
        /// Tuesday. The base day itself also always matches.
        /// </summary>
        private static bool BoxingDay(System.DateOnly d)
        {
            var baseDay = new System.DateOnly(d.Year, 12, 26);
            var shifted = (baseDay.DayOfWeek == System.DayOfWeek.Saturday || baseDay.DayOfWeek == System.DayOfWeek.Sunday)
                ? baseDay.AddDays(2)
                : baseDay.DayOfWeek == System.DayOfWeek.Monday ? baseDay.AddDays(1) : baseDay;
            return d == baseDay || d == shifted;
        }

        /// <summary>
        /// Counts days after from, up to and including to, skipping days
        /// DeadlineCalculator.IsWeekend reports and days isHoliday accepts. Returns 0 when to is
        /// not after from. Example: Friday to the next Monday gives 1 when the weekend is skipped
        /// and Monday is no holiday. The loop runs once per calendar day in the span.
        /// </summary>
        public static int WorkingDaysBetween(
            System.DateOnly from,
            System.DateOnly to,
            System.Func<System.DateOnly, bool>? isHoliday = null)
        {
            if (to <= from) return 0;
            // A null isHoliday uses the Victorian rules, which count no holidays outside 2025 to
            // 2035.
            isHoliday ??= VictorianNoopHolidays;

            var count = 0;
            for (var d = from.AddDays(1); d <= to; d = d.AddDays(1))
            {
                if (DeadlineCalculator.IsWeekend(d)) continue;
                if (isHoliday(d)) continue;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Delegates straight to IsVictorianHoliday, so it applies the full Victorian list despite
        /// its name.
        /// </summary>
        private static bool VictorianNoopHolidays(System.DateOnly d) => IsVictorianHoliday(d);

        /// <summary>
        /// Grades by whole days from today to deadline. Below 0 gives Overdue, for example -3 gives
        /// "Overdue by 3 days". Exactly 0 gives Alert "Due today", 1 to 30 gives Alert "Due soon",
        /// 31 to 90 gives Caution, and over 90 gives Calm. Example: 45 gives Caution "Due in 45
        /// days".
        /// </summary>
        public static FeaturedState FeaturedTone(System.DateOnly deadline, System.DateOnly today)
        {
            var days = deadline.DayNumber - today.DayNumber;
            if (days < 0) return new FeaturedState(days, Tone.Overdue, $"Overdue by {System.Math.Abs(days)} days");
            if (days == 0) return new FeaturedState(0, Tone.Alert, "Due today");
            if (days <= 30) return new FeaturedState(days, Tone.Alert, "Due soon");
            if (days <= 90) return new FeaturedState(days, Tone.Caution, $"Due in {days} days");
            return new FeaturedState(days, Tone.Calm, $"Due in {days} days");
        }

        /// <summary>
        /// Keeps candidates dated today or later that are not ContextOnly, not PlanningOnly and
        /// whose Source is not "internal planning", sorted by date. OrderBy is stable, so ties keep
        /// list order.
        /// </summary>
        public static DeadlineInfo? PickFeatured(
            System.Collections.Generic.IReadOnlyList<DeadlineInfo> candidates,
            System.DateOnly today)
        {
            var hard = candidates
                .Where(c => c.Date >= today)
                .Where(c => c.Kind != DeadlineKind.ContextOnly)
                .Where(c => Source(c) != "internal planning")
                .Where(c => !c.PlanningOnly)
                .OrderBy(c => c.Date)
                .ToList();
            // With no such candidate, it falls back to the earliest PlanningOnly, non-ContextOnly
            // candidate from today on. This fallback does not filter on Source, and it returns
            // null when nothing qualifies.
            if (hard.Count == 0)
            {
                var sentinel = candidates
                    .Where(c => c.Date >= today)
                    .Where(c => c.Kind != DeadlineKind.ContextOnly)
                    .Where(c => c.PlanningOnly)
                    .OrderBy(c => c.Date)
                    .ToList();
                return sentinel.Count == 0 ? null : sentinel[0];
            }

            // Kind outranks date. Example: a ProgramCalculated deadline in 10 days and a
            // ProviderConfirmed one in 60 days yield the ProviderConfirmed one. Without any
            // ProviderConfirmed candidate it takes the earliest ProgramCalculated, and otherwise
            // the earliest overall.
            return hard.FirstOrDefault(c => c.Kind == DeadlineKind.ProviderConfirmed)
                ?? hard.FirstOrDefault(c => c.Kind == DeadlineKind.ProgramCalculated && c.Date >= today)
                ?? hard[0];
        }

        /// <summary>
        /// Finds the earliest candidate strictly after the featured date, excluding ContextOnly and
        /// "internal planning" sources. PlanningOnly candidates are not excluded here. Candidates
        /// on the same date as featured are skipped, and it returns null when none remain.
        /// </summary>
        public static DeadlineInfo? NextAfterFeatured(
            System.Collections.Generic.IReadOnlyList<DeadlineInfo> candidates,
            DeadlineInfo featured)
        {
            var next = candidates
                .Where(c => c.Date > featured.Date)
                .Where(c => c.Kind != DeadlineKind.ContextOnly)
                .Where(c => Source(c) != "internal planning")
                .OrderBy(c => c.Date)
                .FirstOrDefault();
            return next is not null && next.Date > featured.Date ? next : null;
        }

        /// <summary>
        /// Returns the Source text unchanged. The "internal planning" comparisons above are ordinal
        /// and case-sensitive.
        /// </summary>
        private static string Source(DeadlineInfo c) => c.Source;

        /// <summary>
        /// Matches exactly and case-sensitively. "Evidence" maps to "documents", and null or any
        /// unlisted value maps to "program".
        /// </summary>
        public static string CategoryKey(string? raw)
        {
            return raw switch
            {
                "Equipment" => "equipment",
                "People" => "people",
                "Evidence" => "documents",
                "Program" => "program",
                "Reference" => "reference",
                _ => "program",
            };
        }

        /// <summary>
        /// Returns 0 for overdue dates or those within 30 days, 1 for 31 to 90 days, and 2 for
        /// later dates or no date. Example: 31 days ahead gives 1 and 91 gives 2. The cut-offs
        /// match FeaturedTone, but overdue and due-soon share bucket 0.
        /// </summary>
        public static int Bucket(System.DateOnly? due, System.DateOnly today)
        {
            if (due is null) return 2;
            var d = due.Value;
            if (d < today) return 0;
            var gap = d.DayNumber - today.DayNumber;
            if (gap <= 30) return 0;
            if (gap <= 90) return 1;
            return 2;
        }

        /// <summary>
        /// Returns 12 (Year, Month) pairs starting with today's month; the day is ignored. Stepping
        /// from the 1st with AddMonths rolls into the next year, so starting in November gives
        /// November, December, then January to October.
        /// </summary>
        public static System.Collections.Generic.List<(int Year, int Month)> YearAheadMonths(System.DateOnly today)
        {
            var months = new System.Collections.Generic.List<(int Year, int Month)>();
            var start = new System.DateOnly(today.Year, today.Month, 1);
            for (var i = 0; i < 12; i++)
            {
                months.Add((start.Year, start.Month));
                start = start.AddMonths(1);
            }

            return months;
        }

        /// <summary>
        /// Values rise with urgency, from Calm as 0 to Overdue as 3.
        /// </summary>
        public enum Tone { Calm, Caution, Alert, Overdue }

        /// <summary>
        /// DaysRemaining is negative when overdue, and Word is the display text FeaturedTone picks.
        /// </summary>
        public record FeaturedState(int DaysRemaining, Tone State, string Word);
    }
}
