/*
 * Unit tests of the static domain rules on literal inputs, with no database. They cover readiness
 * and evidence permissions per role, recurrence and deadline arithmetic, Victorian holidays, the
 * Today page's helpers (featured deadline, buckets, tones, the year-ahead months, the Melbourne
 * date), training due dates, reference ordering, display titles, acronym expansion and expiry
 * detection in text. Every assertion compares an exact expected value, so a change to a rule shows
 * up as a concrete date or label mismatch.
 */
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Tests.Domain;

/// <summary>
/// CanTransitionReadiness checks the step graph between states, while MayApplyReadiness and
/// MayVerifyEvidence check whether a role may set a target state.
/// </summary>
public class StateMachinesTests
{
    [Fact]
    public void Readiness_moves_only_along_the_graph_and_verification_is_for_managers()
    {
        Assert.True(StateMachines.CanTransitionReadiness(RequirementReadiness.NotStarted, RequirementReadiness.InProgress));
        // Readiness cannot skip ahead: NotStarted may go to InProgress but not straight to
        // AssessorAccepted.
        Assert.False(StateMachines.CanTransitionReadiness(RequirementReadiness.NotStarted, RequirementReadiness.AssessorAccepted));
        Assert.True(StateMachines.MayApplyReadiness(RequirementReadiness.ReadyForReview, UserRole.Contributor));
        // Contributors may ask for review but not verify. The read-only role may not set even
        // InProgress, and only the manager role may set ManagerVerified.
        Assert.False(StateMachines.MayApplyReadiness(RequirementReadiness.ManagerVerified, UserRole.Contributor));
        Assert.False(StateMachines.MayApplyReadiness(RequirementReadiness.InProgress, UserRole.ReviewerReadOnly));
        Assert.True(StateMachines.MayApplyReadiness(RequirementReadiness.ManagerVerified, UserRole.ManagerReviewer));
    }

    [Fact]
    public void Evidence_verification_needs_a_manager_and_read_only_may_do_nothing()
    {
        // Evidence follows the same split: OwnerAdmin may verify, a Contributor may only mark
        // ReadyForReview, and ReviewerReadOnly may do neither.
        Assert.True(StateMachines.MayVerifyEvidence(EvidenceReviewState.ManagerVerified, UserRole.OwnerAdmin));
        Assert.False(StateMachines.MayVerifyEvidence(EvidenceReviewState.ManagerVerified, UserRole.Contributor));
        Assert.True(StateMachines.MayVerifyEvidence(EvidenceReviewState.ReadyForReview, UserRole.Contributor));
        Assert.False(StateMachines.MayVerifyEvidence(EvidenceReviewState.ReadyForReview, UserRole.ReviewerReadOnly));
    }
}

public class CalendarRulesTests
{
    [Fact]
    public void Monthly_recurrence_steps_from_the_anchor_so_a_clamp_does_not_carry()
    {
        var def = new RecurringTaskDef { Cadence = RecurrenceCadence.Monthly, AnchorDate = new DateOnly(2025, 1, 31) };
        // Each monthly date is computed from the 31 Jan anchor, not from the previous date.
        // February clamps to 28, yet March returns to 31. The list includes both the anchor and
        // the 30 Apr end date.
        var dates = RecurrenceCalculator.Occurrences(def, new DateOnly(2025, 4, 30));
        Assert.Equal(new[] { new DateOnly(2025, 1, 31), new DateOnly(2025, 2, 28), new DateOnly(2025, 3, 31), new DateOnly(2025, 4, 30) }, dates);
        var custom = new RecurringTaskDef { Cadence = RecurrenceCadence.CustomDays, CustomDays = 10, AnchorDate = new DateOnly(2025, 1, 1) };
        // CustomDays steps by the given count: 1 Jan plus 10 days is 11 Jan, the first date
        // strictly after the anchor.
        Assert.Equal(new DateOnly(2025, 1, 11), RecurrenceCalculator.NextAfter(custom, custom.AnchorDate));
    }

    [Fact]
    public void Business_days_skip_weekends_and_holidays_and_months_clamp()
    {
        // Friday 10 Jan 2025 plus one business day is Monday 13 Jan.
        Assert.Equal(new DateOnly(2025, 1, 13), DeadlineCalculator.AddBusinessDays(new DateOnly(2025, 1, 10), 1));
        // With the holiday predicate passed in, Friday 24 Jan plus one business day skips the
        // weekend and the observed Monday holiday on 27 Jan, landing on Tuesday 28 Jan.
        Assert.Equal(new DateOnly(2025, 1, 28), DeadlineCalculator.AddBusinessDays(new DateOnly(2025, 1, 24), 1, VicHolidays.IsHoliday));
        // 31 Jan 2024 plus one month clamps to 29 Feb because 2024 is a leap year.
        Assert.Equal(new DateOnly(2024, 2, 29), DeadlineCalculator.AddCalendarMonths(new DateOnly(2024, 1, 31), 1));
        // Only whole months count: 15 Jan to 14 Mar is one day short of two months, so the result
        // is 1.
        Assert.Equal(1, DeadlineCalculator.MonthsBetween(new DateOnly(2025, 1, 15), new DateOnly(2025, 3, 14)));
        // From 1 Jan 2025 the conservative mid-cycle window runs from 1 Apr 2026 to 1 Oct 2026.
        Assert.Equal((new DateOnly(2026, 4, 1), new DateOnly(2026, 10, 1)), DeadlineCalculator.ConservativeMidCycleWindow(new DateOnly(2025, 1, 1)));
    }

    [Fact]
    public void Victorian_holidays_are_the_observed_dates()
    {
        // 26 Jan 2025 falls on a Sunday, so the holiday is observed on Monday 27 Jan, and only
        // that Monday is reported.
        Assert.True(VicHolidays.IsHoliday(new DateOnly(2025, 1, 27)));
        Assert.False(VicHolidays.IsHoliday(new DateOnly(2025, 1, 26)));
        // 7 Jan 2040 is a Saturday, so it is a non-business day even that far out.
        Assert.True(VicHolidays.IsNonBusinessDay(new DateOnly(2040, 1, 7)));
        // TodayPlanning keeps its own holiday check. It reports 4 Nov 2025 (the first Tuesday of
        // November) but not 25 Dec 2040, so its dates cover a limited span of years.
        Assert.True(TodayPlanning.IsVictorianHoliday(new DateOnly(2025, 11, 4)));
        Assert.False(TodayPlanning.IsVictorianHoliday(new DateOnly(2040, 12, 25)));
        // Friday before the Labour Day Monday (10 Mar 2025) to the Tuesday: only the Tuesday counts.
        Assert.Equal(1, TodayPlanning.WorkingDaysBetween(new DateOnly(2025, 3, 7), new DateOnly(2025, 3, 11)));
    }
}

public class TodayPlanningTests
{
    /// <summary>
    /// A fixed date keeps every offset below independent of the day the tests run.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 3, 1);

    [Fact]
    public void Featured_deadline_prefers_a_confirmed_date_and_drops_context_and_past_ones()
    {
        var calculated = DeadlineInfo.Calculated(Today.AddDays(10), "program", "why");
        var confirmed = DeadlineInfo.Confirmed(Today.AddDays(40), "provider");
        var context = new DeadlineInfo(DeadlineKind.ContextOnly, Today.AddDays(2), "program", "x", false, null);
        var past = DeadlineInfo.Confirmed(Today.AddDays(-1), "provider");
        // A confirmed date wins over an earlier calculated one (40 days against 10). ContextOnly
        // entries are never featured even when they are soonest, and past dates are dropped.
        Assert.Same(confirmed, TodayPlanning.PickFeatured([calculated, confirmed, context, past], Today));
        Assert.Same(calculated, TodayPlanning.PickFeatured([calculated, context], Today));
        var planning = DeadlineInfo.Calculated(Today.AddDays(5), "program", "why", planningOnly: true);
        // A planning-only calculated date is still eligible when it is the only one that is not
        // context.
        Assert.Same(planning, TodayPlanning.PickFeatured([planning, context], Today));
        Assert.Null(TodayPlanning.PickFeatured([context, past], Today));
        // NextAfterFeatured skips the ContextOnly entry and returns the next eligible deadline
        // after the featured one.
        Assert.Same(confirmed, TodayPlanning.NextAfterFeatured([calculated, confirmed, context], calculated));
    }

    [Fact]
    public void Buckets_tones_and_the_year_ahead()
    {
        // Overdue dates and dates up to 30 days ahead share bucket 0, 31 days ahead is bucket 1,
        // and 91 days is bucket 2. A missing date also goes to the last bucket.
        Assert.Equal(0, TodayPlanning.Bucket(Today.AddDays(-3), Today));
        Assert.Equal(0, TodayPlanning.Bucket(Today.AddDays(30), Today));
        Assert.Equal(1, TodayPlanning.Bucket(Today.AddDays(31), Today));
        Assert.Equal(2, TodayPlanning.Bucket(Today.AddDays(91), Today));
        Assert.Equal(2, TodayPlanning.Bucket(null, Today));
        Assert.Equal(TodayPlanning.Tone.Overdue, TodayPlanning.FeaturedTone(Today.AddDays(-2), Today).State);
        Assert.Equal(TodayPlanning.Tone.Caution, TodayPlanning.FeaturedTone(Today.AddDays(60), Today).State);
        Assert.Equal("documents", TodayPlanning.CategoryKey("Evidence"));
        // The year ahead is twelve months starting with the given date's month, so 20 Nov 2026
        // yields Nov 2026 through Oct 2027.
        var months = TodayPlanning.YearAheadMonths(new DateOnly(2026, 11, 20));
        Assert.Equal((2026, 11), months[0]);
        Assert.Equal((2027, 10), months[11]);
        // At 14:30 UTC on 1 Mar 2026, Melbourne is on daylight time (UTC+11), so the local time is
        // 01:30 on 2 Mar.
        Assert.Equal(new DateOnly(2026, 3, 2), TodayPlanning.MelbourneToday(new DateTime(2026, 3, 1, 14, 30, 0, DateTimeKind.Utc)));
    }
}

public class TrainingRulesTests
{
    [Fact]
    public void Initial_is_due_183_days_after_first_supply_and_refresher_a_year_after_the_later_completion()
    {
        var s = new StaffMember { S2S3FirstSupplyDate = new DateOnly(2024, 1, 1) };
        // First supply on 1 Jan 2024 plus 183 days is 2 Jul 2024, because 2024 has 29 February.
        // Checked on 1 Aug that date has passed, so the note starts with OVERDUE.
        var (due, note) = TrainingRules.InitialStatus(s, new DateOnly(2024, 8, 1));
        Assert.Equal(new DateOnly(2024, 7, 2), due);
        Assert.StartsWith("OVERDUE", note);
        // Without a first-supply date there is no initial due date.
        Assert.Null(TrainingRules.InitialStatus(new StaffMember(), new DateOnly(2024, 8, 1)).DueDate);

        s.S2S3InitialCompleted = new DateOnly(2024, 3, 1);
        // The refresher is due one year after the initial completion, on 1 Mar 2025. On the due
        // day itself the status is not overdue; the next day it is.
        var refresher = TrainingRules.RefresherStatus(s, new DateOnly(2025, 3, 1));
        Assert.Equal(new DateOnly(2025, 3, 1), refresher.DueDate);
        Assert.DoesNotContain("OVERDUE", refresher.Note);
        Assert.StartsWith("OVERDUE", TrainingRules.RefresherStatus(s, new DateOnly(2025, 3, 2)).Note);

        // A recorded refresher more than a year old is overdue too.
        s.S2S3RefresherCompleted = new DateOnly(2025, 2, 20);
        // With the refresher recorded on 20 Feb 2025, the next one is due on 20 Feb 2026, so 1 Jun
        // 2025 is fine and 1 Mar 2026 is overdue.
        Assert.DoesNotContain("OVERDUE", TrainingRules.RefresherStatus(s, new DateOnly(2025, 6, 1)).Note);
        Assert.StartsWith("OVERDUE", TrainingRules.RefresherStatus(s, new DateOnly(2026, 3, 1)).Note);
    }
}

public class DisplayRulesTests
{
    [Fact]
    public void Refs_order_numerically()
    {
        var refs = new List<string> { "1.3.10", "1.3.4(2)", "1.20", "1.3.4", "1.19" };
        // Each dotted part compares as a number: plain string order would put "1.3.10" before
        // "1.3.4" and "1.19" after "1.20". A parenthesised suffix sorts right after its base
        // reference.
        refs.Sort(RefOrder.Comparer);
        Assert.Equal(new[] { "1.3.4", "1.3.4(2)", "1.3.10", "1.19", "1.20" }, refs);
    }

    [Fact]
    public void Display_titles_follow_each_kind_and_editorial_wins()
    {
        var tc = new Requirement { RefKind = RefKind.Tc, Ref = "TC-4", Title = "TC-4: keeping records current" };
        var hit = new Requirement { RefKind = RefKind.Hitlist, Ref = "H-1", Title = "Hitlist item", PlainSummary = "Fridge log reviewed weekly." };
        var std = new Requirement { RefKind = RefKind.Std, Ref = "1.1", Title = "Standard title", Domain = DomainPart.Domain2 };
        // Resolve returns titles in input order. The editorial dictionary is keyed by the
        // requirement Id as a string and overrides every other source.
        var titles = RequirementDisplay.Resolve([tc, hit, std], new Dictionary<string, string> { [std.Id.ToString()] = "Reviewed title" });
        // A TC title loses its "TC-4: " prefix and gets a capital first letter. A hitlist item
        // uses its plain summary without the final full stop, with basis Wording.
        Assert.Equal("Keeping records current", titles[0].Title);
        Assert.Equal("Fridge log reviewed weekly", titles[1].Title);
        Assert.Equal(DisplayTitleBasis.Wording, titles[1].Basis);
        Assert.Equal(("Reviewed title", DisplayTitleBasis.Editorial), (titles[2].Title, titles[2].Basis));
        // Domain2 maps to the "Service delivery" label and the Brush.Clay hue key.
        Assert.Equal(("Standard", "Service delivery", "Brush.Clay"), (titles[2].KindLabel, titles[2].DomainLabel, titles[2].AreaHueKey));
        Assert.Equal("Terms and conditions", titles[0].KindLabel);

        // A green path's "All conditions met." falls back to the stored title.
        var green = new Requirement { RefKind = RefKind.Hitlist, Ref = "H-2", Title = "Cold chain kept", PlainSummary = "All conditions met." };
        var greenTitle = RequirementDisplay.Resolve([green], new Dictionary<string, string>())[0];
        Assert.Equal(("Cold chain kept", DisplayTitleBasis.Source), (greenTitle.Title, greenTitle.Basis));
    }

    [Fact]
    public void Acronyms_expand_ignoring_case_and_unknown_ones_stay()
    {
        // Lookup ignores case, so "uag" finds the entry. An unknown acronym returns false and is
        // left as written.
        Assert.True(AcronymMap.TryExpand("uag", out var e));
        Assert.Equal("User Assessment Guide", e);
        Assert.False(AcronymMap.TryExpand("XYZ", out _));
    }
}

public class FolioExpiryTests
{
    [Fact]
    public void Detect_finds_the_date_after_an_expiry_or_review_cue()
    {
        // Dates after the cues "Valid until", "Next review" and "Expiry date" are read in
        // day/month/year, day-month-name-year and ISO forms.
        Assert.Equal(new DateOnly(2027, 3, 31), FolioExpiry.Detect("Certificate of calibration. Valid until 31/03/2027. Signed.")!.ExpiresOn);
        Assert.Equal(new DateOnly(2026, 7, 1), FolioExpiry.Detect("Policy v3\nNext review: 1 July 2026")!.ExpiresOn);
        Assert.Equal(new DateOnly(2028, 2, 14), FolioExpiry.Detect("Expiry date 2028-02-14")!.ExpiresOn);
        // "Issued" is not an expiry cue, so a document whose only date follows it yields null.
        Assert.Null(FolioExpiry.Detect("Issued 31/03/2025, no end date"));
    }
}
