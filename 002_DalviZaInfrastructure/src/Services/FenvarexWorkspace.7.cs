/*
 * Builds read-only views over the workspace database for the pharmacy returned by
 * EnsurePharmacy(false): surveillance round-pack items, a journey snapshot of readiness counts, a
 * review of retired evidence, and plain evidence and source-document listings. Entity queries use
 * AsNoTracking, so changes to returned objects are not saved through the context. Requirement
 * states are filtered to that pharmacy, while most other counts and lists span the whole database.
 */
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Infrastructure.Services;

public partial class FenvarexWorkspace
{
    public partial record TodayObligation(
        Guid RecordId, string Category, string CategoryKey, string Item, string Caption,
        string Action, DateOnly? Due, string Owner, string EvidenceState);

    public List<RoundPackItem> SurveillanceRoundPackItems()
    {
        var ph = EnsurePharmacy(false);
        // Ordering by Ref here fixes the order of the returned pack items.
        var rems = dbContext.Requirements.AsNoTracking().Where(r => r.RefKind == Domain.RefKind.Surveillance).OrderBy(r => r.Ref).ToList();
        var remIds = rems.Select(r => r.Id).ToList();
        var owners = dbContext.Users.AsNoTracking().ToDictionary(u => u.Id, u => u.DisplayName);
        // Keyed by requirement, so ToDictionary throws if this pharmacy holds two states for one
        // requirement.
        var states = dbContext.RequirementStates.AsNoTracking().Where(s => s.PharmacyId == ph.Id).ToDictionary(s => s.RequirementId);
        var examples = dbContext.RequirementEvidenceExamples.AsNoTracking().Where(e => remIds.Contains(e.RequirementId)).ToList();
        // Superseded links are dropped, and the join keeps only the evidence fields the pack
        // needs.
        var links = dbContext.EvidenceLinks.AsNoTracking().Where(l => remIds.Contains(l.RequirementId) && l.State != Domain.LinkState.Superseded)
                        .Join(dbContext.EvidenceItems.AsNoTracking(), l => l.EvidenceItemId, e => e.Id, (l, e) => new { l.RequirementId, e.Title, e.FileName, e.ReviewState, e.EffectiveFrom, e.EffectiveTo }).ToList();
        var packs = new List<RoundPackItem>();
        foreach (var r in rems)
        {
            // When no state exists, s stays null and the defaults below apply.
            states.TryGetValue(r.Id, out var s);
            // Mandatory examples sort first because they map to 0 and optional ones to 1.
            var exReqs = examples.Where(e => e.RequirementId == r.Id).OrderBy(e => e.Mandatory ? 0 : 1).Select(e => (e.Text, e.Mandatory)).ToList();
            // Dates use the dd MMM yyyy format; the arrow and end date are added only when
            // EffectiveTo is set, so open-ended evidence shows just its start.
            var prEx = links.Where(l => l.RequirementId == r.Id).Select(l => (l.Title, l.FileName ?? "", $"{l.EffectiveFrom:dd MMM yyyy}" + (l.EffectiveTo is null ? "" : $" → {l.EffectiveTo:dd MMM yyyy}"), l.ReviewState.ToString())).ToList();
            // Owner is empty when there is no state, the owner is unassigned, or the user id has
            // no matching user.
            packs.Add(new RoundPackItem(r.Ref, r.Title, r.WordingExcerpt, r.PlainSummary ?? "", exReqs, s?.Notes ?? "", s?.NextAction ?? "",
                (s?.Readiness ?? Domain.RequirementReadiness.NotStarted).ToString(), (s?.Applicability ?? Domain.Applicability.NotApplicable).ToString(),
                s is not null && !s.OwnerUnassigned && owners.TryGetValue(s.OwnerUserId, out var o) ? o : "", prEx));
        }
        return packs;
    }

    public Application.JourneySnapshot Journey()
    {
        var ph = EnsurePharmacy(false);
        var states = dbContext.RequirementStates.AsNoTracking().Where(s => s.PharmacyId == ph.Id).ToList();
        // Counts every requirement, not only those with a state for this pharmacy.
        var total = dbContext.Requirements.Count();
        var assigned = states.Count(s => !s.OwnerUnassigned);
        var applicable = states.Count(s => s.Applicability != Domain.Applicability.NotApplicable);
        // Counts distinct requirements with at least one non-superseded link; this is not filtered
        // by pharmacy.
        var withEvidence = dbContext.EvidenceLinks.AsNoTracking().Where(l => l.State != Domain.LinkState.Superseded).Select(l => l.RequirementId).Distinct().Count();
        var ready = states.Count(s => s.Readiness == Domain.RequirementReadiness.ManagerVerified);
        var staleEv = dbContext.EvidenceItems.Count(e => e.ReviewState == Domain.EvidenceReviewState.ReadyForReview);
        var today = Application.Clock.Today();
        // Tasks without a due date are never overdue, and a task due today is not yet overdue.
        var overdue = dbContext.Tasks.Count(t => t.State == Domain.TaskState.Open && t.DueDate != null && t.DueDate < today);
        var issues = dbContext.InterpretationIssues.AsNoTracking().ToList();
        // Unresolved counts every status other than the exact string "resolved", so "acknowledged"
        // issues fall into both counts.
        return new Application.JourneySnapshot(
            total, applicable, assigned, withEvidence, ready,
            states.Count(s => s.Readiness == Domain.RequirementReadiness.InProgress),
            states.Count(s => s.Readiness == Domain.RequirementReadiness.NotStarted),
            staleEv, overdue,
            issues.Count(i => i.Status != "resolved"), issues.Count(i => i.Status == "acknowledged"), issues.Count,
            ph.OnsiteAssessmentDate, ph.AccreditationExpiryDate);
    }

    public List<Application.SupersessionRow> SupersessionReview()
    {
        var rows = new List<Application.SupersessionRow>();
        foreach (var old in dbContext.EvidenceItems.AsNoTracking().Where(e => e.ReviewState == Domain.EvidenceReviewState.Retired))
        {
            // Each retired item costs its own lookups, and newer stays null when no SupersededById
            // is set.
            var newer = old.SupersededById is { } nid ? dbContext.EvidenceItems.AsNoTracking().FirstOrDefault(e => e.Id == nid) : null;
            int staleLinks = dbContext.EvidenceLinks.Count(l => l.EvidenceItemId == old.Id && l.State == Domain.LinkState.Superseded);
            int opens = dbContext.Tasks.Count(t => t.EvidenceItemId == old.Id && t.State == Domain.TaskState.Open);
            rows.Add(new Application.SupersessionRow(old.Id, old.Title, old.SupersededReason, newer?.Title ?? "(no replacement recorded)", staleLinks, opens));
        }
        // Because false sorts before true, rows with open tasks come first, then each group is
        // ordered by title.
        return rows.OrderBy(r => r.OpenTaskCount == 0).ThenBy(r => r.OldTitle).ToList();
    }

    /// <summary>
    /// Newest evidence comes first.
    /// </summary>
    public List<Domain.Entities.EvidenceItem> AllEvidence() => dbContext.EvidenceItems.AsNoTracking().OrderByDescending(e => e.CreatedAtUtc).ToList();
    public List<Domain.Entities.SourceDocument> AllSourceDocuments() => dbContext.SourceDocuments.AsNoTracking().OrderBy(d => d.Role).ThenBy(d => d.DisplayName).ToList();
    public Domain.Entities.EvidenceItem? EvidenceById(Guid id) => dbContext.EvidenceItems.AsNoTracking().FirstOrDefault(e => e.Id == id);
}
