/*
 * Builds the dashboard figures for the pharmacy that EnsurePharmacy returns. SurveillanceRound and
 * ReadinessSummary count requirements by readiness. TodayBrief picks a featured deadline through
 * TodayPlanning, adds markers from the current cycle start, and includes the rows from
 * TodayObligations. TodayObligations gathers dated rows from equipment, staff, evidence, the
 * pharmacy record, assessment events and attestation deadlines, then sorts them so undated rows
 * come last.
 */
using Microsoft.EntityFrameworkCore;
using DalviZa.Application.Services;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

public partial class FenvarexWorkspace
{
    /// <summary>Surveillance round: how many Remote requirements, how much is lodged.</summary>
    public RemoteRoundSummary SurveillanceRound()
    {
        var ph = EnsurePharmacy();
        // Remote-Review kind requirements
        var remIds = dbContext.Requirements.AsNoTracking().Where(r => r.RefKind == RefKind.Surveillance).Select(r => r.Id).ToList();
        // Only this pharmacy's state rows are read. A surveillance requirement with no state row
        // lands in neither readiness count, so the two counts can add up to less than the total.
        var states = dbContext.RequirementStates.AsNoTracking().Where(s => s.PharmacyId == ph.Id && remIds.Contains(s.RequirementId)).ToList();
        // Counts distinct requirements that have at least one link past Proposed. Three lodged
        // links on one requirement count once.
        var lodgedIds = dbContext.EvidenceLinks.AsNoTracking().Where(l => remIds.Contains(l.RequirementId) && l.State != LinkState.Proposed)
            .Select(l => l.RequirementId).Distinct().Count();

        // Takes the earliest Planned event dated today or later, using the local clock. Earlier
        // Planned events are ignored.
        var nextVisit = dbContext.AssessmentEvents.AsNoTracking()
            .Where(e => e.State == AssessmentEventStates.Planned && e.ScheduledDate >= DateOnly.FromDateTime(DateTime.Today))
            .OrderBy(e => e.ScheduledDate).FirstOrDefault();
        // Formats as kind, then the date as day, abbreviated month and four-digit year. The note
        // is appended only when it is not blank.
        string? nextLine = nextVisit is null ? null : $"{nextVisit.Kind} · {nextVisit.ScheduledDate:dd MMM yyyy}" +
            (string.IsNullOrWhiteSpace(nextVisit.Note) ? "" : $" · {nextVisit.Note}");

        // Argument order is total, lodged, open (NotStarted or InProgress), done (ManagerVerified
        // or AssessorAccepted), next visit. Readiness values outside these four are counted in
        // neither bucket.
        return new RemoteRoundSummary(remIds.Count,
            lodgedIds,
            states.Count(s => s.Readiness == RequirementReadiness.NotStarted || s.Readiness == RequirementReadiness.InProgress),
            states.Count(s => s.Readiness == RequirementReadiness.ManagerVerified || s.Readiness == RequirementReadiness.AssessorAccepted),
            nextLine);
    }

    /// <summary>How many requirements are met by evidence, out of all requirements.</summary>
    public (int Achieved, int Total) ReadinessSummary()
    {
        var ph = EnsurePharmacy();
        // The total covers every requirement of every kind. The achieved count takes only
        // ManagerVerified, so AssessorAccepted states count here as not achieved.
        var total = dbContext.Requirements.Count();
        var achieved = dbContext.RequirementStates.AsNoTracking().Count(s => s.PharmacyId == ph.Id && s.Readiness == RequirementReadiness.ManagerVerified);
        return (achieved, total);
    }

    /// <summary>Today screen data: the featured deadline, the next one, mid-cycle markers, obligations and the year ahead.</summary>
    public TodayScreenBrief TodayBrief(DateOnly today)
    {
        var ph = EnsurePharmacy();

        var candidates = TodayDeadlineCandidates(today);
        var featured = TodayPlanning.PickFeatured(candidates, today);
        // A next deadline and a tone exist only when a featured deadline was picked.
        var next = featured is null ? null : TodayPlanning.NextAfterFeatured(candidates, featured);
        TodayPlanning.FeaturedState? featuredTone = featured is null ? null : TodayPlanning.FeaturedTone(featured.Date, today);

        // Mid-cycle markers (conservative reading).
        DateOnly? cycleStart = ph.CycleStartDate, visibleCycleStart = cycleStart.HasValue && cycleStart.Value <= today ? cycleStart.Value : null;
        // Each marker is a date, a label and a flag that is true for the conservative window
        // marker.
        var midCycle = new List<(DateOnly Date, string Note, bool IsWindow)>();
        // Markers need a cycle start that is not in the future and a featured deadline, because
        // the featured date is the upper bound for every marker.
        if (visibleCycleStart is { } start && featured is not null)
        {
            // Planned or InProgress events are kept when dated from the cycle start through the
            // featured date, both inclusive. The filter runs in memory after ToList.
            foreach (var ev in dbContext.AssessmentEvents.AsNoTracking().Where(e => e.State == AssessmentEventStates.Planned || e.State == AssessmentEventStates.InProgress).ToList())
                if (ev.ScheduledDate >= start && ev.ScheduledDate <= featured.Date) midCycle.Add((ev.ScheduledDate, $"Planned {ev.Kind}", false));
            // Only the window's opening date is used. It becomes a marker when it falls on or
            // before the featured date, after the event markers.
            var (lo, _) = DeadlineCalculator.ConservativeMidCycleWindow(start);
            if (lo <= featured.Date) midCycle.Add((lo, "Mid-cycle window opens (conservative reading)", true));
        }

        var months = TodayPlanning.YearAheadMonths(today);

        // A future cycle start is passed on as null through visibleCycleStart.
        return new TodayScreenBrief(featured, featuredTone, next, visibleCycleStart, midCycle,
            TodayObligations(today), months);
    }

    /// <summary>
    /// One row = one thing with a date, for the Today "this week" card — across Equipment
    /// recal, training refreshers, evidence expiries, the accreditation expiry, program-visit
    /// milestones, and the attestation statement. Re-derives on read; never caches.
    /// </summary>
    public List<TodayObligation> TodayObligations(DateOnly today)
    {
        var ph = EnsurePharmacy();
        // Most sources keep dates from 90 days back through one year ahead, inclusive.
        var horizon = today.AddYears(1);
        var lookback = today.AddDays(-90);
        var rows = new List<TodayObligation>();

        // For non-retired equipment, a due date inside the window gives a dated row that carries
        // the evidence state. A missing due date gives an undated row. A due date outside the
        // window gives no row.
        foreach (var e in dbContext.Equipment.AsNoTracking().Where(x => x.State != "Retired").ToList())
            if (e.CalibrationDue is { } cd && cd >= lookback && cd <= horizon)
                rows.Add(new(e.Id, "Equipment", "equipment", e.Name, e.Model, "Recalibrate", cd, "", EvidenceForTaskDef(e.CalibrationTaskDefId)));
            else if (e.CalibrationDue is null) rows.Add(new(e.Id, "Equipment", "equipment", e.Name, e.Model, "Recalibrate", null, "", ""));

        // Staff with neither S2/S3 completion date are skipped. The refresher due date is not
        // limited by the window.
        foreach (var s in dbContext.StaffMembers.AsNoTracking().Where(x => x.Active).ToList())
        {
            if (s.S2S3InitialCompleted == null && s.S2S3RefresherCompleted == null) continue;
            var (due, _) = TrainingRules.RefresherStatus(s, today);
            rows.Add(new(s.Id, "People", "people", $"{s.Name} — S2/S3 refresher", s.Role, "Recertify", due, s.Name, ""));
        }

        foreach (var x in dbContext.EvidenceItems.AsNoTracking()
            .Where(x => x.EffectiveTo != null && x.ReviewState != EvidenceReviewState.Retired).ToList())
            if (x.EffectiveTo is { } to && to >= lookback && to <= horizon)
                rows.Add(new(x.Id, "Evidence", "documents", x.Title, x.Kind.ToString(), "Expires", to, "", x.ReviewState.ToString()));

        if (ph.AccreditationExpiryDate is { } ax && ax >= lookback && ax <= horizon)
            rows.Add(new(ph.Id, "Program", "program", "Accreditation expiry", "Program Rules Rule 5", "Re-accredit", ax, "", ""));

        // Assessment events use a 30-day lookback instead of 90.
        foreach (var e in dbContext.AssessmentEvents.AsNoTracking().Where(x => x.State == AssessmentEventStates.Planned || x.State == AssessmentEventStates.InProgress).ToList())
            if (e.ScheduledDate >= today.AddDays(-30) && e.ScheduledDate <= horizon)
                rows.Add(new(e.Id, "Program", "program", $"Assessment — {e.Kind}", e.State, "Attend", e.ScheduledDate, "", ""));

        // PharmacyDeadlines is asked for planning-only entries too, but only attestation dates from today
        // up to the horizon are kept; the 90-day lookback does not apply here. Each row gets a
        // fresh Guid, so its Id differs on every read and cannot be used to match rows between
        // calls.
        foreach (var d in PharmacyDeadlines(includePlanningOnly: true).Where(d => d.Source.StartsWith("T&C Clause 5c")).ToList())
            if (d.Date >= today && d.Date <= horizon)
                rows.Add(new(Guid.NewGuid(), "Program", "program", "Annual attestation statement", "T&C Clause 5c", "Lodge", d.Date, "", ""));

        // Undated rows map to DateOnly.MaxValue, so they sort last. OrderBy is stable, so rows
        // with equal dates keep the order in which they were added.
        return rows.OrderBy(o => o.Due ?? DateOnly.MaxValue).ToList();
    }

    /// <summary>
    /// Returns the review state name of the evidence attached to the most recently completed task
    /// for this definition. Returns an empty string when there is no definition or no such task.
    /// </summary>
    private string EvidenceForTaskDef(Guid? taskDefId)
    {
        if (taskDefId is null) return "";
        Guid? evId = dbContext.Tasks.AsNoTracking().Where(t => t.RecurrenceDefId == taskDefId && t.EvidenceItemId != null)
            .OrderByDescending(t => t.CompletedAtUtc).Select(t => t.EvidenceItemId).FirstOrDefault();
        if (evId is null) return "";
        return dbContext.EvidenceItems.AsNoTracking().Where(e => e.Id == evId).Select(e => e.ReviewState).FirstOrDefault().ToString();
    }
}
