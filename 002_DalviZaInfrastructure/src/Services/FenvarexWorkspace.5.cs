/*
 * Records and updates recalls, potency tests, assessment events and findings, and builds the
 * deadline lists the screens read. Each write method checks the caller's session first, validates
 * input, saves through the shared database context and only then appends an audit entry naming the
 * user, an action key, an entity kind and the new record's id. Creating records needs any session
 * that is not read-only, while closing recalls or changing event and finding states needs a
 * session with CanVerify. Deadline rows are computed on every call from the pharmacy record and
 * today's date rather than read from storage.
 */
using Microsoft.EntityFrameworkCore;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Application;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Work the app layers on top of the domain core: recording assessment events and findings,
/// the deadline view, and the today/notifications screen. All writes are audited the same
/// way requirement changes are; the deadline view is computed (never stored) because every
/// date in it is either recorded input or a conservative calculation.
/// </summary>
public partial class FenvarexWorkspace
{
    /// <summary>
    /// Records a newly received recall in the default state the entity gives it. Only the product
    /// is required; a null batch or action is stored as an empty string.
    /// </summary>
    public ServiceResult AddRecall(string product, string batch, DateOnly received,
        string action, UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record recalls.");
        if (string.IsNullOrWhiteSpace(product))
            return ServiceResult.Fail("Name the recalled product.");
        // The product is trimmed for storage, but the audit detail below uses the argument as
        // passed.
        var r = new ProductRecall { Product = product.Trim(), Batch = batch ?? "",
            ReceivedDate = received, Action = action ?? "" };
        dbContext.ProductRecalls.Add(r); dbContext.SaveChanges();
        // The audit entry follows SaveChanges, so if the save throws, no audit entry is written.
        auditService.Append(session.DisplayName, session.UserId, "recall.recorded", "product-recall",
            r.Id.ToString(), $"{product} batch {batch}");
        return ServiceResult.Succeed(r.Id);
    }

    /// <summary>
    /// Closing requires a verifying account and a non-blank action. The action replaces whatever
    /// was entered when the recall was recorded.
    /// </summary>
    public ServiceResult CloseRecall(Guid recallId, string action, UserSession? session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can close recalls.");
        if (string.IsNullOrWhiteSpace(action))
            return ServiceResult.Fail("Record what was done with the affected stock before closing (quarantined/returned/destroyed).");
        var rec = dbContext.ProductRecalls.FirstOrDefault(x => x.Id == recallId);
        if (rec is null) return ServiceResult.Fail("Recall not found.");
        // State is compared as an exact string, so a second close attempt fails here and leaves
        // the first closing action and timestamp untouched.
        if (rec.State == "Closed") return ServiceResult.Fail("Recall is already closed.");
        rec.Action = action; rec.State = "Closed"; rec.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "recall.closed", "product-recall",
            recallId.ToString(), $"{rec.Product}: {action}");
        return ServiceResult.Succeed();
    }

    // ---- Potency (measurable quality-control excellence) ----
    public List<PotencyRecord> PotencyRecords() =>
        dbContext.PotencyRecords.AsNoTracking().OrderByDescending(p => p.TestedOn).ToList();

    /// <summary>
    /// Adds one potency test for an existing staff member, with drug and dosage form both required.
    /// </summary>
    public ServiceResult AddPotencyRecord(Guid staffId, string role, string drug,
        string dosageForm, DateOnly testedOn, string outcome, UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record potency testing.");
        if (!dbContext.StaffMembers.Any(s => s.Id == staffId))
            return ServiceResult.Fail("Select the person who performed the testing.");
        if (string.IsNullOrWhiteSpace(drug) || string.IsNullOrWhiteSpace(dosageForm))
            return ServiceResult.Fail("Record WHICH drug and WHICH dosage form were tested.");
        // The role is normalised to one of two values. Only the exact string "Compounding
        // pharmacist" is kept, and anything else becomes "Compounding technician", including
        // "compounding pharmacist" written in lower case.
        var p = new PotencyRecord { StaffMemberId = staffId, Role = role == "Compounding pharmacist" ? role : "Compounding technician",
            Drug = drug.Trim(), DosageForm = dosageForm.Trim(), TestedOn = testedOn, Outcome = outcome ?? "" };
        dbContext.PotencyRecords.Add(p); dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "potency.recorded", "potency-record",
            p.Id.ToString(), $"{drug}/{dosageForm} on {testedOn:dd MMM yyyy} by {staffId}");
        return ServiceResult.Succeed(p.Id);
    }

    /// <summary>
    /// Per-person coverage for the CURRENT calendar year — raw facts only, never a claimed
    /// milestone. The cadence interpretation (ISSUE-POTENCY) is shown alongside the counts so
    /// nobody reads agreement where there is none.
    /// </summary>
    public (List<(string Name, List<string> Drugs, List<string> Forms, string Coverage)> People,
        string Reading) PotencyCoverage()
    {
        // The year comes from the server's local date, so records are counted per local calendar
        // year and the counts reset when that year turns over.
        var year = DateTime.Today.Year;
        // Only active staff get a row. Tests recorded against inactive staff are loaded but never
        // shown.
        var staff = dbContext.StaffMembers.AsNoTracking().Where(s => s.Active).ToList();
        var records = dbContext.PotencyRecords.AsNoTracking().Where(p => p.TestedOn.Year == year).ToList();
        var people = new List<(string, List<string>, List<string>, string)>();
        foreach (var s in staff)
        {
            var mine = records.Where(p => p.StaffMemberId == s.Id).ToList();
            // Distinct counts ignore case, so "Morphine" and "morphine" count as one drug.
            var drugs = mine.Select(p => p.Drug).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var forms = mine.Select(p => p.DosageForm).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Coverage needs at least two distinct drugs and two distinct forms. For example, two
            // drugs tested in one form gives "partial: 2 distinct drug(s), 1 distinct form(s)". A
            // person with no records this year gets the "no testing recorded" text.
            var coverage = drugs.Count >= 2 && forms.Count >= 2
                ? $"coverage met: {drugs.Count} drugs × {forms.Count} forms"
                : (drugs.Count == 0 && forms.Count == 0)
                    ? "no testing recorded this year"
                    : $"partial: {drugs.Count} distinct drug(s), {forms.Count} distinct form(s) — planning target is two different drugs across two different forms per person";
            people.Add((s.Name, drugs, forms, coverage));
        }
        // The reading text is fixed and returned with every call, whatever the counts are.
        var reading = "Cadence interpretation is ISSUE-POTENCY (unresolved): the UAG wording reads 'two different drugs and two different dosage forms per compounding technician and per compounding pharmacist per year'. This screen shows per-person coverage and does not resolve the interpretation.";
        return (people, reading);
    }

    // ---- Assessment events: planned onsite / mid-cycle / re-accreditation ----
    public List<AssessmentEvent> AssessmentEvents() =>
        dbContext.AssessmentEvents.AsNoTracking().OrderBy(e => e.ScheduledDate).ToList();

    public ServiceResult AddAssessmentEvent(string kind, DateOnly date, string note,
        UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record assessment events.");
        // The kind must match one of four exact, case-sensitive strings, so "onsite" is rejected.
        if (kind is not ("Onsite" or "MidCycle" or "ReAccreditation" or "Other"))
            return ServiceResult.Fail("Unknown assessment kind.");
        var ev = new AssessmentEvent { Kind = kind, ScheduledDate = date, Note = note ?? "",
            CreatedByUserId = session.UserId };
        dbContext.AssessmentEvents.Add(ev); dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "assessment.recorded", "assessment-event",
            ev.Id.ToString(), $"{kind} on {date:dd MMM yyyy}");
        return ServiceResult.Succeed(ev.Id);
    }

    /// <summary>
    /// Moves an event to any of four states in any order, since the previous state is not checked.
    /// </summary>
    public ServiceResult SetAssessmentEventState(Guid eventId, string state, string outcomeRef,
        UserSession? session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can update assessment events.");
        if (state is not ("Planned" or "InProgress" or "Completed" or "OutcomeReceived"))
            return ServiceResult.Fail("Unknown event state.");
        // This check runs before the event lookup, so a missing reference is reported even when
        // the event id is unknown.
        if (state == "OutcomeReceived" && string.IsNullOrWhiteSpace(outcomeRef))
            return ServiceResult.Fail("Recording an outcome requires the report or letter reference. Never claim an outcome that has not arrived.");
        var ev = dbContext.AssessmentEvents.FirstOrDefault(e => e.Id == eventId);
        if (ev is null) return ServiceResult.Fail("Assessment event not found.");
        ev.State = state;
        // The reference is stored only for OutcomeReceived. Any other state keeps the earlier
        // reference rather than clearing it.
        ev.OutcomeRef = state == "OutcomeReceived" ? outcomeRef.Trim() : ev.OutcomeRef;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "assessment.state", "assessment-event",
            eventId.ToString(), $"{ev.State}" + (state == "OutcomeReceived" ? $"; ref={ev.OutcomeRef}" : ""));
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// State is a string, so this sorts alphabetically (Actioned, Closed, Open) and then by
    /// creation time within each state.
    /// </summary>
    public List<Finding> FindingsFor(Guid eventId) =>
        dbContext.Findings.AsNoTracking().Where(f => f.EventId == eventId).OrderBy(f => f.State).ThenBy(f => f.CreatedAtUtc).ToList();


    /// <summary>
    /// A finding is attached to an existing event. The requirement reference is trimmed, while the
    /// severity is stored as given, with null stored as empty.
    /// </summary>
    public ServiceResult AddFinding(Guid eventId, string requirementRef, string description,
        string severity, Guid ownerUser, UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record findings.");
        if (!dbContext.AssessmentEvents.Any(e => e.Id == eventId)) return ServiceResult.Fail("Assessment event not found.");
        if (string.IsNullOrWhiteSpace(description))
            return ServiceResult.Fail("Describe the finding — the record is what an assessor (and future staff) must see.");
        var f = new Finding { EventId = eventId, RequirementRef = requirementRef?.Trim() ?? "",
            Description = description, Severity = severity ?? "", OwnerUserId = ownerUser };
        dbContext.Findings.Add(f); dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "finding.recorded", "finding",
            f.Id.ToString(), $"{severity}; {description[..Math.Min(120, description.Length)]}");
        return ServiceResult.Succeed(f.Id);
    }

    /// <summary>
    /// States can be set in any order, including reopening a closed finding.
    /// </summary>
    public ServiceResult SetFindingState(Guid findingId, string state, string correctiveAction,
        UserSession? session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can update findings.");
        if (state is not ("Open" or "Actioned" or "Closed"))
            return ServiceResult.Fail("Unknown finding state.");
        var f = dbContext.Findings.FirstOrDefault(x => x.Id == findingId);
        if (f is null) return ServiceResult.Fail("Finding not found.");
        // Closing is allowed if either this call supplies a corrective action or one was saved
        // earlier. Only when both are blank is it refused.
        if (state == "Closed" && string.IsNullOrWhiteSpace(correctiveAction)
            && string.IsNullOrWhiteSpace(f.CorrectiveAction))
            return ServiceResult.Fail("A finding cannot close without a recorded corrective action.");
        f.State = state;
        // A blank action never overwrites a stored one, so later state changes keep the earlier
        // action.
        if (!string.IsNullOrWhiteSpace(correctiveAction)) f.CorrectiveAction = correctiveAction;
        f.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "finding.state", "finding",
            findingId.ToString(), $"{state}" + (correctiveAction is {Length:>0} ? $"; action={correctiveAction}" : ""));
        return ServiceResult.Succeed();
    }

    // ---- Deadlines ----

    /// <summary>
    /// Planning checkpoints derived from a requirement's own state. Intentionally simple and
    /// clearly internal — the point is a visible rhythm: reminders that are computed from
    /// recorded state, not stored ticks that can go stale.
    /// </summary>
    public List<DeadlineInfo> DeadlinesFor(Requirement r, RequirementState state)
    {
        var list = new List<DeadlineInfo>();
        // Only requirements that are in progress or ready for review get a checkpoint, always 14
        // days after the current local date, so it moves forward each day it is viewed.
        if (state.Readiness is RequirementReadiness.InProgress or RequirementReadiness.ReadyForReview)
        {
            list.Add(DeadlineInfo.Internal(
                DateOnly.FromDateTime(DateTime.Today).AddDays(14),
                "Next internal review checkpoint (14 days from today)"));
        }
        return list;
    }


    /// <summary>
    /// Deadline view for the SINGLE accreditation (Community Pharmacy FENVAREX Accreditation
    /// Program). Every row names its source and whether it is (a) a booked fact, (b) a
    /// calculated date, or (c) a DISPUTED planning date where sources conflict — and disputed
    /// rows say so. Calendar math is workspace code, not AI math.
    /// </summary>
    public List<DeadlineInfo> PharmacyDeadlines(bool includePlanningOnly = true)
    {
        // Reads the pharmacy record that the date rows below are built from.
        var p = EnsurePharmacy(false);
        // The certificate upload row is added on every call, even when the pharmacy has no dates
        // recorded.
        var rows = new List<DeadlineInfo>();
        // PPA-published key dates (ppaonline.com.au notice, pack KB "Key dates"): FENVAREX
        // certificate upload deadline for 8CPA programs — applies from 1 Jul 2027 and is
        // independent of the pharmacy's accreditation/assessment dates (confirmed fact).
        rows.Add(DeadlineInfo.Confirmed(new DateOnly(2027, 6, 30),
            "PPA: deadline for uploading the FENVAREX certificate (ppaonline.com.au notice, pack KB 'Key dates') — applies from 1 Jul 2027 8CPA programs"));

        // A recorded expiry yields three calculated rows: 90 days before expiry, the expiry
        // itself, and 120 days before expiry, which is therefore the earliest of the three.
        if (p.AccreditationExpiryDate is { } expiry)
        {
            rows.Add(DeadlineInfo.Calculated(expiry.AddDays(-90), "internal planning",
                "90 days before accreditation expiry — start re-accreditation preparation"));
            rows.Add(DeadlineInfo.Calculated(expiry, "Program Rules definitions: Accreditation Expiry Date",
                "Accreditation expires; re-accreditation assessment must occur within 3 calendar months BEFORE expiry per Rule 5"));
            DeadlineCalculator.ConservativeCancelCutoff(expiry);
            rows.Add(DeadlineInfo.Calculated(DeadlineCalculator.AddCalendarDays(expiry, -120), "internal planning",
                "Latest sensible date to book a re-accreditation assessment safely outside cancellation fee windows"));
        }
        // A booked onsite date is shown as confirmed. The change/cancel cutoff derived from it is
        // marked planning-only, so it is dropped when planning rows are excluded.
        if (p.OnsiteAssessmentDate is { } onsite)
        {
            rows.Add(DeadlineInfo.Confirmed(onsite, "Assessment provider (recorded booking)"));
            var conservativeCancel = DeadlineCalculator.ConservativeCancelCutoff(onsite);
            rows.Add(DeadlineInfo.Calculated(conservativeCancel,
                "ISSUE-CANCELWINDOW (conservative planning)",
                "Last date to change/cancel this assessment without an assumed cancellation fee — PLANNING ONLY: sources disagree (10 business days per Rule 10 vs 10 calendar days per Assessments Policy/Fees page)",
                planningOnly: true, issueKey: "ISSUE-CANCELWINDOW"));
        }
        // A cycle start adds one planning-only mid-cycle row, dated at the window's start with the
        // end given only in the text, plus three attestation rows at the first, second and third
        // anniversaries.
        if (p.CycleStartDate is { } cycle)
        {
            var (mcStart, mcEnd) = DeadlineCalculator.ConservativeMidCycleWindow(cycle);
            rows.Add(DeadlineInfo.Calculated(mcStart, "ISSUE-MIDCYCLE (conservative planning)",
                $"Mid-Cycle Review window under the conservative reading (months 15–21, Rule 8 + T&C definition). Window: {mcStart:dd MMM yyyy} – {mcEnd:dd MMM yyyy}. PLANNING ONLY — sources disagree.",
                planningOnly: true, issueKey: "ISSUE-MIDCYCLE"));
            // Annual attestation rows (T&C Clause 5c) for the first three cycle years.
            for (int i = 0; i < 3; i++)
                rows.Add(DeadlineInfo.Calculated(cycle.AddYears(i + 1),
                    "T&C Clause 5c — Annual Attestation Statement",
                    $"Annual attestation due at the cycle anniversary (year {i + 1})"));
        }
        // Excluding planning rows removes only the rows flagged planning-only. Confirmed rows and
        // plain calculated rows stay.
        if (!includePlanningOnly)
            rows.RemoveAll(d => d.PlanningOnly);
        // Rows are sorted by date ascending, and rows on the same date keep the order in which
        // they were added.
        return rows.OrderBy(d => d.Date).ToList();
    }

    /// <summary>
    /// The deadline rows the today screen can use: every pharmacy deadline, planning-only rows
    /// included, except those of the first date class.
    /// </summary>
    public List<DeadlineInfo> TodayDeadlineCandidates(DateOnly today) =>
        PharmacyDeadlines(true).Where(d => d.Kind != DeadlineKind.ContextOnly).ToList();
}
