/*
 * Drives the workspace service the way the app's pages do, over a database seeded by
 * Workbench.Seeded. Each test owns its workbench and disposes it at the end. Tests add users of
 * different roles, call workspace methods that return results with Ok, EntityId or Item, and check
 * the role gates and the rule that blank reasons are refused. They then read the effect back
 * through the workspace's listing methods or directly from w.Db.
 */
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;

namespace DalviZa.Tests.Infrastructure;

/// <summary>The jobs of the Requirements, Documents, Registers, People, Assessments and Library
/// pages, through the workspace calls those pages make, over the shipped seed.</summary>
public class PageJobTests
{

    [Fact]
    public void Requirements_applicability_owner_next_action_and_issue_acknowledgement()
    {
        // Seeded returns the workbench and its owner user. The owner is the actor for privileged
        // calls, and the added users test the role gates.
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var staff = w.AddUser(owner, "cora", UserRole.Contributor);
        var reader = w.AddUser(owner, "rita", UserRole.ReviewerReadOnly);
        var id = w.Db.Requirements.Single(r => r.Ref == "Rule 10").Id;

        // A reason is required: whitespace fails even for the owner, and the read-only role is
        // refused even with a reason.
        Assert.False(w.Workspace.SetApplicability(id, Applicability.NotApplicable, " ", owner).Ok);
        Assert.False(w.Workspace.SetApplicability(id, Applicability.NotApplicable, "no onsite", reader).Ok);
        Assert.True(w.Workspace.SetApplicability(id, Applicability.NotApplicable, "no onsite", owner).Ok);
        Assert.True(w.Workspace.AssignOwner(id, staff.UserId, owner).Ok);
        Assert.True(w.Workspace.SetNextAction(id, "Check the booking", staff).Ok);
        var row = w.Workspace.RequirementRows(owner).Single(r => r.Id == id);
        Assert.Equal((Applicability.NotApplicable, "cora", "Check the booking"), (row.Applicability, row.OwnerName, row.NextAction));
        // The bulk assignment returns the number of requirements changed and writes one audit
        // event, whose details end with the new owner's name.
        Assert.True(w.Workspace.AssignAllOwnersToUser(staff.UserId, owner) > 10);
        Assert.EndsWith("to=cora", w.Db.AuditEvents.Single(e => e.Action == "requirement.owner.bulk").Details);

        var detail = w.Workspace.RequirementDetail(id, owner)!;
        // In the seed, Rule 10 has exactly one related issue.
        var issue = Assert.Single(detail.RelatedIssues);
        Assert.Equal("ISSUE-CANCELWINDOW", issue.Key);
        // Acknowledging an issue is refused for a contributor, and resolving one needs a non-empty
        // note.
        Assert.False(w.Workspace.AcknowledgeIssue(issue.Id, staff).Ok);
        Assert.True(w.Workspace.AcknowledgeIssue(issue.Id, owner).Ok);
        Assert.False(w.Workspace.ResolveIssue(issue.Id, "", owner).Ok);
        Assert.True(w.Workspace.ResolveIssue(issue.Id, "Confirmed with the provider", owner).Ok);
    }

    [Fact]
    public void Evidence_review_rework_link_rationale_and_supersession()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var staff = w.AddUser(owner, "cora", UserRole.Contributor);
        var req = w.Db.Requirements.Single(r => r.Ref == "3.1.1");
        // The date 20 days ahead is what later makes this item appear in ExpiringEvidence.
        var old = w.Workspace.ImportEvidence(w.WriteFile("privacy-v1.pdf", Workbench.Pdf("v1")), "Privacy policy v1", EvidenceKind.PolicyOrSop, new DateOnly(2025, 1, 1), DateOnly.FromDateTime(DateTime.Today).AddDays(20), false, "", staff).Item!;
        // A link with an empty rationale is refused.
        Assert.False(w.Workspace.LinkEvidence(old.Id, req.Id, "whole", null, null, "", staff).Ok);
        Assert.True(w.Workspace.LinkEvidence(old.Id, req.Id, "whole", null, null, "It is the policy", staff).Ok);

        // This walks the full review loop. A contributor may submit but not verify, and the owner
        // sends the item back with a reason. The contributor returns it to Draft and resubmits,
        // then the owner verifies.
        Assert.True(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.ReadyForReview, staff, "").Ok);
        Assert.Contains(w.Workspace.EvidenceAwaitingReview(), l => l.EvidenceItemId == old.Id);
        Assert.False(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.ManagerVerified, staff, "").Ok);
        Assert.True(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.NeedsRework, owner, "wrong year").Ok);
        Assert.True(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.Draft, staff, "").Ok);
        Assert.True(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.ReadyForReview, staff, "").Ok);
        Assert.True(w.Workspace.SetEvidenceReview(old.Id, EvidenceReviewState.ManagerVerified, owner, "ok").Ok);
        Assert.Contains(w.Workspace.ExpiringEvidence(), e => e.E.Id == old.Id);

        var newer = w.Workspace.ImportEvidence(w.WriteFile("privacy-v2.pdf", Workbench.Pdf("v2")), "Privacy policy v2", EvidenceKind.PolicyOrSop, null, null, false, "", staff).Item!;
        // Supersession is owner-only and retires the old item. It then appears in the supersession
        // review, which is matched here through each row's text.
        Assert.False(w.Workspace.SupersedeEvidence(old.Id, newer.Id, "new version", staff).Ok);
        Assert.True(w.Workspace.SupersedeEvidence(old.Id, newer.Id, "new version", owner).Ok);
        Assert.Equal(EvidenceReviewState.Retired, w.Workspace.EvidenceById(old.Id)!.ReviewState);
        Assert.Contains(w.Workspace.SupersessionReview(), r => r.ToString().Contains("Privacy policy v1"));
    }

    [Fact]
    public void Registers_equipment_incidents_suppliers_recalls_and_potency()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var staff = w.AddUser(owner, "cora", UserRole.Contributor);
        // A blank equipment name is refused.
        Assert.False(w.Workspace.AddEquipment(" ", "", "", "", "", owner).Ok);
        var fridge = w.Workspace.AddEquipment("Vaccine fridge", "VF-2", "123", "Dispensary", "", owner).EntityId!.Value;
        Assert.True(w.Workspace.SetCalibrationDue(fridge, DateOnly.FromDateTime(DateTime.Today).AddDays(10), owner).Ok);
        // Changing equipment state needs the owner. The fridge is returned to InService before the
        // check that its calibration, due in 10 days, shows up as a Recalibrate obligation for
        // today.
        Assert.False(w.Workspace.SetEquipmentState(fridge, "Maintenance", staff).Ok);
        Assert.True(w.Workspace.SetEquipmentState(fridge, "Maintenance", owner).Ok);
        Assert.True(w.Workspace.SetEquipmentState(fridge, "InService", owner).Ok);
        Assert.Contains(w.Workspace.TodayObligations(DateOnly.FromDateTime(DateTime.Today)), o => o.RecordId == fridge && o.Action == "Recalibrate");

        var incident = w.Workspace.AddIncident(DateOnly.FromDateTime(DateTime.Today), "Minor", "Wrong strength dispensed", "Patient called", "", staff).EntityId!.Value;
        Assert.Equal(w.Db.Requirements.Single(r => r.Ref == "1.1.2.4").Id, w.Workspace.Incidents().Single().RequirementId);
        // Closing an incident needs a closing note.
        Assert.False(w.Workspace.SetIncidentState(incident, "Closed", "", owner).Ok);
        Assert.True(w.Workspace.SetIncidentState(incident, "Closed", "Second check added", owner).Ok);

        var supplier = w.Workspace.AddSupplier("Compounding Co", "bases", "", owner).EntityId!.Value;
        Assert.True(w.Workspace.SetSupplierReviewed(supplier, null, DateOnly.FromDateTime(DateTime.Today), owner).Ok);
        var recall = w.Workspace.AddRecall("Product X", "B12", DateOnly.FromDateTime(DateTime.Today), "Quarantined", staff).EntityId!.Value;
        Assert.True(w.Workspace.CloseRecall(recall, "Returned to supplier", owner).Ok);
        Assert.Equal("Closed", w.Workspace.Recalls().Single().State);

        var tech = w.Workspace.AddStaffMember("Pat Tech", "Compounding technician", owner).EntityId!.Value;
        foreach (var (drug, form) in new[] { ("Drug A", "Cream"), ("Drug B", "Capsule") })
            Assert.True(w.Workspace.AddPotencyRecord(tech, "Compounding technician", drug, form, DateOnly.FromDateTime(DateTime.Today), "Pass", owner).Ok);
        // Two passing records for different drugs and forms bring the technician to "coverage
        // met". The reading text names ISSUE-POTENCY.
        var (people, reading) = w.Workspace.PotencyCoverage();
        Assert.StartsWith("coverage met", people.Single().Coverage);
        Assert.Contains("ISSUE-POTENCY", reading);
    }

    [Fact]
    public void Schedules_of_every_cadence_pause_and_resume()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var anchor = DateOnly.FromDateTime(DateTime.Today);
        foreach (var cadence in Enum.GetValues<RecurrenceCadence>())
            Assert.True(w.Workspace.CreateRecurringDef($"Check {cadence}", "", null, null, owner.UserId, cadence, 3, anchor, TaskPriority.Normal, owner).Ok);
        var weekly = w.Workspace.RecurringDefs().Single(d => d.Cadence == RecurrenceCadence.Weekly);
        Assert.True(w.Workspace.SetRecurringDefActive(weekly.Id, false, owner).Ok);
        // While the weekly definition is paused, generation over the next 14 days creates no tasks
        // for it.
        w.Workspace.GenerateRecurringOccurrences(anchor.AddDays(14), owner);
        Assert.DoesNotContain(w.Db.Tasks, t => t.RecurrenceDefId == weekly.Id);
        Assert.True(w.Workspace.SetRecurringDefActive(weekly.Id, true, owner).Ok);
        // After the first call has generated everything else, only the weekly definition has new
        // dates, so 3 is its anchor, day 7 and day 14.
        Assert.Equal(3, w.Workspace.GenerateRecurringOccurrences(anchor.AddDays(14), owner));
    }

    [Fact]
    public void People_training_status_and_policy_acknowledgement_once_per_version()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        Assert.False(w.Workspace.AddStaffMember(" ", "Pharmacist", owner).Ok);
        var id = w.Workspace.AddStaffMember("Alex Pharm", "Pharmacist", owner).EntityId!.Value;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Training dates more than a year ago make the refresher overdue and add a Recertify
        // obligation for today.
        Assert.True(w.Workspace.SetStaffTraining(id, today.AddDays(-400), today.AddDays(-380), null, owner).Ok);
        var s = w.Workspace.Staff().Single();
        Assert.StartsWith("OVERDUE", DalviZa.Domain.Services.TrainingRules.RefresherStatus(s, today).Note);
        Assert.Contains(w.Workspace.TodayObligations(today), o => o.RecordId == id && o.Action == "Recertify");

        Assert.True(w.Workspace.AcknowledgePolicy(id, "Privacy", "2", null, owner).Ok);
        // A policy may be acknowledged only once per version. A new version needs a new
        // acknowledgement, which leaves two records.
        Assert.False(w.Workspace.AcknowledgePolicy(id, "Privacy", "2", null, owner).Ok);
        Assert.True(w.Workspace.AcknowledgePolicy(id, "Privacy", "3", null, owner).Ok);
        Assert.Equal(2, w.Workspace.Acknowledgements().Count);
    }

    [Fact]
    public void Assessments_events_outcome_findings_and_journey()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var ev = w.Workspace.AddAssessmentEvent("Onsite", DateOnly.FromDateTime(DateTime.Today).AddDays(30), "first visit", owner).EntityId!.Value;
        Assert.Contains("Onsite", w.Workspace.SurveillanceRound().NextEvent);
        // OutcomeReceived is refused while the event is still planned and has no note. After
        // Completed, it is accepted with a report reference.
        Assert.False(w.Workspace.SetAssessmentEventState(ev, "OutcomeReceived", "", owner).Ok);
        Assert.True(w.Workspace.SetAssessmentEventState(ev, "Completed", "", owner).Ok);
        Assert.True(w.Workspace.SetAssessmentEventState(ev, "OutcomeReceived", "Report 7", owner).Ok);

        // A finding needs a description, and closing it needs a closing note.
        Assert.False(w.Workspace.AddFinding(ev, "2.3.1", " ", "Minor", owner.UserId, owner).Ok);
        var finding = w.Workspace.AddFinding(ev, "2.3.1", "Log gaps in July", "Minor", owner.UserId, owner).EntityId!.Value;
        Assert.False(w.Workspace.SetFindingState(finding, "Closed", "", owner).Ok);
        Assert.True(w.Workspace.SetFindingState(finding, "Closed", "Alarm fitted", owner).Ok);
        Assert.Equal("Closed", w.Workspace.FindingsFor(ev).Single().State);

        var journey = w.Workspace.Journey();
        Assert.Equal(w.Db.Requirements.Count(), journey.RequirementsTotal);
        // The journey summary must expose exactly three integer properties whose names contain
        // "Issue".
        Assert.Equal(3, journey.GetType().GetProperties().Count(p => p.Name.Contains("Issue") && p.PropertyType == typeof(int)));
    }

    [Fact]
    public void Library_extracts_indexes_compares_and_refuses_images()
    {
        var (w, _) = Workbench.Seeded();
        using var _w = w;
        // The text index works over the database, the file store and the search service, caching
        // extracted text in a document-text folder under the workbench root.
        var index = new DocumentTextIndex(w.Db, w.Store, w.Search, Path.Combine(w.Root, "document-text"));
        var docs = w.Workspace.AllSourceDocuments();
        var png = docs.Single(d => d.FileName.EndsWith(".png"));
        // The PNG source has no extractable text, so both its extraction and any comparison that
        // includes it report not ready.
        Assert.False(index.Extract(png.Id).Ok);
        var rules = docs.Single(d => d.FileName == "folio-program-rules.pdf");
        var terms = docs.Single(d => d.FileName == "folio-terms.pdf");
        Assert.False(SourceCompare.DiffDocuments(index, rules, png).Ready);
        Assert.True(index.Extract(terms.Id).Ok);
        Assert.Contains(w.Search.Query("mid-cycle"), r => r.Kind == "Source" || r.Title.Contains("rules", StringComparison.OrdinalIgnoreCase));

        // Comparing the rules and terms PDFs yields a headline and difference lines, one of which
        // mentions Rule 10.
        var (ready, _, headline, lines) = SourceCompare.DiffDocuments(index, rules, terms);
        Assert.True(ready);
        Assert.NotEmpty(headline);
        Assert.Contains(lines, l => l.Contains("Rule 10"));

        w.Search.RebuildIndex();
        var fresh = new DocumentTextIndex(w.Db, w.Store, w.Search, Path.Combine(w.Root, "document-text"));
        // A fresh index over the same folder reindexes the cached texts after the search rebuild.
        // The test expects 2, one for each PDF whose text has been cached by this point.
        Assert.Equal(2, fresh.ReindexCached());
    }
}
