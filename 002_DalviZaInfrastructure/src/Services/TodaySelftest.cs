using System;
using System.IO;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Headless checks for the "Today" surface. Runs without a UI: every rule —
/// the rollover, the featured clock, the due buckets, the working-day count
/// and the year-ahead months — is proven as plain logic with pinned dates.
/// Returns 0 only when every check passes.
/// </summary>
public static class TodaySelftest
{
    public static int Run(TextWriter w)
    {
        int failures = 0;
        // Each failure is counted and printed with its detail; a pass prints only the name.
        void Check(string name, bool ok, string detail = "")
        {
            w.WriteLine((ok ? "PASS" : "FAIL") + "  " + name + (ok ? "" : "  " + detail));
            if (!ok) failures++;
        }

        // 1. Melbourne rollover at the UTC boundary. 2026-10-23 13:00 UTC is
        // midnight on Saturday 24 October in Melbourne (AEDT, +11), so the
        // local date has already rolled over.
        var rollover = TodayPlanning.MelbourneToday(new DateTime(2026, 10, 23, 13, 0, 0, DateTimeKind.Utc));
        Check("Melbourne midnight rollover", rollover == new DateOnly(2026, 10, 24),
            $"got {rollover}");

        // Every later check is pinned to this date so the results never depend on the real clock.
        var today = new DateOnly(2026, 10, 24);
        DateOnly days(int delta) => today.AddDays(delta);

        // 2. Featured-countdown severity boundaries. The locked mapping is
        // >90 calm / 90..31 caution / 30..0 alert; 30 days reads alert
        // and 31 reads caution. The rule lives in the domain
        // (FeaturedTone), so the semantics are proven directly.
        var calm = TodayPlanning.FeaturedTone(days(91), today);
        // Despite its name, this checks the 90-day upper edge of caution.
        var caution30 = TodayPlanning.FeaturedTone(days(90), today);
        var caution31 = TodayPlanning.FeaturedTone(days(31), today);
        var alert30 = TodayPlanning.FeaturedTone(days(30), today);
        var alert1 = TodayPlanning.FeaturedTone(days(1), today);
        var todayTone = TodayPlanning.FeaturedTone(days(0), today);
        var overdue = TodayPlanning.FeaturedTone(days(-3), today);
        Check("91 days reads calm", calm.State == TodayPlanning.Tone.Calm
            && calm.DaysRemaining == 91);
        Check("90 days reads caution", caution30.State == TodayPlanning.Tone.Caution,
            caution30.State.ToString());
        Check("31 days reads caution", caution31.State == TodayPlanning.Tone.Caution);
        Check("30 days reads alert", alert30.State == TodayPlanning.Tone.Alert);
        Check("1 day reads alert", alert1.State == TodayPlanning.Tone.Alert);
        // At zero days the tone is still Alert, but the wording must change.
        Check("0 days reads 'Due today', never '0 days'",
            todayTone.State == TodayPlanning.Tone.Alert && todayTone.Word == "Due today");
        Check("past reads overdue with |N| days",
            overdue.State == TodayPlanning.Tone.Overdue
            && overdue.Word.Contains("3"));

        // 3. The 30-day sweep bucket's inclusive boundary: overdue and 30
        // are in the 30-day group, 31 moves out to 31–90.
        Check("bucket overdue lands in the 30-day group",
            TodayPlanning.Bucket(days(-2), today) == 0);
        Check("bucket today lands in the 30-day group",
            TodayPlanning.Bucket(today, today) == 0);
        Check("bucket 30 is inclusive",
            TodayPlanning.Bucket(days(30), today) == 0);
        Check("bucket 31 moves to the 31-90 group",
            TodayPlanning.Bucket(days(31), today) == 1);
        Check("bucket 90 is inclusive",
            TodayPlanning.Bucket(days(90), today) == 1);
        Check("bucket 91 moves to later",
            TodayPlanning.Bucket(days(91), today) == 2);
        // An undated item is bucketed with the later ones rather than treated as due.
        Check("no date reads later",
            TodayPlanning.Bucket(null, today) == 2);

        // 4. The working-day count is plain clock arithmetic, not a
        // language-modelled deadline.
        int d2026 = TodayPlanning.WorkingDaysBetween(
            new DateOnly(2026, 10, 24), new DateOnly(2026, 11, 10));
        // Melbourne Cup 2026 falls on Tuesday 3 November; over 24 Oct–10 Nov
        // the count leaves out the weekends and Cup Day: 11.
        var cup = new DateOnly(2026, 11, 3);
        // Checks the holiday date itself, so a wrong fixture date fails here and not only in the
        // count.
        Check("Melbourne Cup 2026 is the first Tuesday of November",
            cup.DayOfWeek == DayOfWeek.Tuesday && cup.Day <= 7);
        Check("working-day count excludes Nov weekends and Cup Day",
            d2026 == 11, $"got {d2026}");

        // 5. Year-ahead months start at the current month and run twelve
        // months on into the next year.
        var months = TodayPlanning.YearAheadMonths(today);
        // October 2026 through September 2027 gives exactly twelve months, crossing the year.
        Check("year ahead is 12 months from the current one",
            months.Count == 12 && months[0] == (2026, 10) && months[11] == (2027, 9));

        if (failures == 0)
            w.WriteLine("Today selftest: all checks pass.");
        else
            w.WriteLine($"Today selftest: {failures} check(s) FAILED.");
        // A non-zero exit code for any failure lets a script or build step detect it.
        return failures == 0 ? 0 : 1;
    }
}
