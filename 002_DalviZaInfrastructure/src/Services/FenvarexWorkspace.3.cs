/*
 * Implements the evidence-review, task and interpretation-issue operations on the shared
 * dbContext: each write checks the caller's UserSession, loads and changes tracked entities, calls
 * SaveChanges once at the end (EnsurePharmacyOwner can also save mid-flow), then appends an audit
 * entry and, for evidence, asks the optional corpusIndexer to re-index. Evidence moves through
 * StateMachines-checked review states, and verifying or superseding an item changes the state of
 * its EvidenceLinks. Superseding raises a TaskItem per affected link. Read methods use
 * AsNoTracking, so their results are detached snapshots that changes do not write back.
 */
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Tasks, evidence links and review workflow — closing the loops the dashboard and reports act on.
/// </summary>
public partial class FenvarexWorkspace
{
    /// <summary>
    /// Checks run in a fixed order: session, evidence, requirement, retired state, rationale, then
    /// duplicates. The first failure is returned and nothing is saved. Any existing link between
    /// the pair blocks a second one, whatever that link's state.
    /// </summary>
    public ServiceResult LinkEvidence(Guid evidenceId, Guid requirementId, string scope,
        DateOnly? from, DateOnly? to, string rationale, UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Sign in as Contributor or above to link evidence.");
        // Loaded as a tracked entity because its ReviewState decides the exemption and the initial
        // link state. The requirement is only tested for existence.
        var ev = dbContext.EvidenceItems.FirstOrDefault(e => e.Id == evidenceId);
        if (ev is null) return ServiceResult.Fail("Evidence not found.");
        if (!dbContext.Requirements.Any(r => r.Id == requirementId)) return ServiceResult.Fail("Requirement not found.");
        // Retired (superseded) evidence must not silently support anything.
        if (ev.ReviewState == EvidenceReviewState.Retired)
            return ServiceResult.Fail("Retired (superseded) evidence cannot be linked. Link the current version instead.");
        // A short reviewer-facing rationale is required — this is the "explain the link" PM step.
        // (Exempt when the evidence is already ManagerVerified: that is a re-link of already-accepted support.)
        if (string.IsNullOrWhiteSpace(rationale) && ev.ReviewState != EvidenceReviewState.ManagerVerified)
            return ServiceResult.Fail("Add a short rationale for this link (why this document supports this requirement).");
        // Link born as Verified when the evidence is already ManagerVerified (so the requirement can
        // reach Ready); otherwise a Draft link for review first.
        var state = ev.ReviewState == EvidenceReviewState.ManagerVerified ? LinkState.Active : LinkState.Proposed;
        if (dbContext.EvidenceLinks.Any(l => l.EvidenceItemId == evidenceId && l.RequirementId == requirementId))
            return ServiceResult.Fail("This evidence is already linked to that requirement.");
        // The rationale is stored as given. For ManagerVerified evidence it may be empty or
        // whitespace.
        dbContext.EvidenceLinks.Add(new EvidenceLink
        {
            EvidenceItemId = evidenceId, RequirementId = requirementId, Scope = scope,
            PeriodFrom = from, PeriodTo = to, Rationale = rationale, State = state, CreatedByUserId = session.UserId
        });
        // The audit entry is appended only after SaveChanges returns, so a failed save leaves no
        // "evidence.linked" record.
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "evidence.linked", "evidence-link",
            $"{evidenceId}:{requirementId}", $"state={state}; rationale={rationale}");
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// The transition table is checked before the role, so an impossible move reports the
    /// transition error even to an unauthorised role. The privacy gate applies only when the target
    /// is ReadyForReview.
    /// </summary>
    public ServiceResult SetEvidenceReview(Guid evidenceId, EvidenceReviewState target, UserSession? session, string note)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot change evidence review state.");
        var ev = dbContext.EvidenceItems.FirstOrDefault(e => e.Id == evidenceId);
        if (ev is null) return ServiceResult.Fail("Evidence not found.");
        if (!StateMachines.CanTransitionEvidence(ev.ReviewState, target))
            return ServiceResult.Fail($"Evidence cannot move from '{ev.ReviewState}' to '{target}'.");
        // Verifying is deliberately a Manager/Reviewer (or Owner) decision.
        if (!StateMachines.MayVerifyEvidence(target, session.Role))
            return ServiceResult.Fail($"Only Owner/Admin or Manager/Reviewer accounts can mark evidence '{target}'.");
        // Privacy gate: patient-identifiable material needs a recorded de-identification attestation
        // before it can be submitted for review.
        if (target is EvidenceReviewState.ReadyForReview && ev.ContainsPatientData
            && string.IsNullOrWhiteSpace(ev.PatientDataAttestation))
            return ServiceResult.Fail("Privacy gate: evidence contains patient data without a redaction attestation. Redact the underlying content (not a black box), replace the file, then retry.");
        // Reviewer is recorded only on ManagerVerified. The review timestamp is set on
        // ManagerVerified or NeedsRework and otherwise kept, so other moves leave earlier review
        // details in place.
        ev.ReviewState = target;
        ev.ReviewerUserId = target is EvidenceReviewState.ManagerVerified ? session.UserId : ev.ReviewerUserId;
        ev.ReviewedAtUtc = target is EvidenceReviewState.ManagerVerified or EvidenceReviewState.NeedsRework ? DateTime.UtcNow : ev.ReviewedAtUtc;
        // A null note keeps the previous ReviewNote, but the audit line below still logs the raw
        // note value.
        ev.ReviewNote = note ?? ev.ReviewNote;
        // Verifying the document also accepts its links to requirements (single decision).
        if (target == EvidenceReviewState.ManagerVerified)
        {
            // The query returns tracked links, so these assignments are saved by the single
            // SaveChanges below together with the evidence change.
            foreach (var l in dbContext.EvidenceLinks.Where(l => l.EvidenceItemId == evidenceId && l.State == LinkState.Proposed))
                l.State = LinkState.Active;
        }
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "evidence.review", "evidence", evidenceId.ToString(), $"to={target}; note={note}");
        // The indexer is optional and is called only after the save succeeds.
        corpusIndexer?.IndexEvidence(evidenceId);   // keep the local knowledge store current after a review decision
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// EVIDENCE SUPERSESSION (the "update rather than overwrite" workflow).
    /// The old version is retired with an audit trail linking it to its replacement; every link to it
    /// that is not already rejected is revoked and a high-priority task is raised to re-link the
    /// requirement against the current version — nothing is silently overwritten.
    /// </summary>
    public ServiceResult SupersedeEvidence(Guid oldId, Guid newId, string reason, UserSession? session)
    {
        // This uses CanVerify rather than ReadOnly, so Contributors cannot supersede even though
        // they can link.
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can supersede evidence.");
        var old = dbContext.EvidenceItems.FirstOrDefault(e => e.Id == oldId);
        var @new = dbContext.EvidenceItems.FirstOrDefault(e => e.Id == newId);
        if (old is null || @new is null) return ServiceResult.Fail("Evidence item not found.");
        // Both lookups run before this check, so an unknown id reports "not found" even when the
        // two ids are equal.
        if (newId == oldId) return ServiceResult.Fail("Choose a different, current version to supersede with.");
        if (old.ReviewState != EvidenceReviewState.ManagerVerified)
            return ServiceResult.Fail("Only ManagerVerified evidence gets the formal supersession flow; retire drafts instead.");

        old.ReviewState = EvidenceReviewState.Retired;
        old.SupersededById = newId;
        old.SupersededReason = reason;
        // ToList materialises the links before their state changes, so the same list drives task
        // creation and the affectedLinks count in the audit. Example: three links, one already
        // Superseded, gives two affected links, two tasks and affectedLinks=2.
        var affected = dbContext.EvidenceLinks.Where(l => l.EvidenceItemId == oldId && l.State != LinkState.Superseded).ToList();
        foreach (var l in affected) l.State = LinkState.Superseded; // links to retired evidence are no longer valid
        foreach (var l in affected)
        {
            // Looked up per link. A missing requirement only changes the task title, to the
            // generic word "requirement".
            var req = dbContext.Requirements.FirstOrDefault(r => r.Id == l.RequirementId);
            var st = dbContext.RequirementStates.FirstOrDefault(s => s.RequirementId == l.RequirementId);
            // One High-priority task per affected link, carrying the old evidence id so it points
            // at the retired item.
            var re = new TaskItem
            {
                Title = $"Evidence superseded — re-link current version for {req?.Ref ?? "requirement"}",
                Details = $"Superseded evidence '{old.Title}' was replaced ({reason}). Choose the current version, link it with a rationale, and mark the link reviewed so readiness reflects reality.",
                RequirementId = l.RequirementId, EvidenceItemId = oldId,
                AssignedToUserId = st?.OwnerUnassigned == false ? st.OwnerUserId : EnsurePharmacyOwner(),
                Priority = TaskPriority.High, CreatedByUserId = session.UserId
            };
            // The task is added, not saved yet. If EnsurePharmacyOwner creates a user, its
            // SaveChanges also persists everything pending so far, including the retirement and
            // the superseded links.
            dbContext.Tasks.Add(re);
        }
        dbContext.SaveChanges();
        // Both items are re-indexed after SaveChanges, so the indexer reads the new state.
        corpusIndexer?.IndexEvidence(old.Id);   // retired
        corpusIndexer?.IndexEvidence(@new.Id);  // replacement
        auditService.Append(session.DisplayName, session.UserId, "evidence.superseded", "evidence", oldId.ToString(),
            $"old={oldId} new={newId} reason={reason} affectedLinks={affected.Count}");
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// Returns the first OwnerAdmin user found. If none exists, it creates an "owner" account and
    /// saves it at once, so later calls find and reuse it instead of creating another.
    /// </summary>
    private Guid EnsurePharmacyOwner()
    {
        // Called first, before the user lookup.
        EnsurePharmacy(false);
        var o = dbContext.Users.FirstOrDefault(u => u.Role == UserRole.OwnerAdmin);
        if (o is null) { o = new AppUser { UserName = "owner", DisplayName = "Pharmacy Owner", Role = UserRole.OwnerAdmin, PassphraseHash = "-" }; dbContext.Users.Add(o); dbContext.SaveChanges(); }
        return o.Id;
    }

    /// <summary>
    /// Builds one row per ReadyForReview evidence item rather than per link. The link id is
    /// therefore Guid.Empty, the link state is fixed at Active and the two text fields are empty.
    /// </summary>
    public List<EvidenceLinkRow> EvidenceAwaitingReview() =>
        dbContext.EvidenceItems.AsNoTracking().Where(e => e.ReviewState == EvidenceReviewState.ReadyForReview)
            .Select(e => new EvidenceLinkRow(Guid.Empty, e.Id, e.Title, e.Kind, e.ReviewState, LinkState.Active,
                e.FileName, e.Sha256, e.FileBytes, e.EffectiveFrom, e.EffectiveTo, "", "", e.ContainsPatientData))
            .ToList();

    // ---- expiry alerts ---------------------------------------------------------------------

    public List<(EvidenceItem E, DateOnly? Expiry)> ExpiringEvidence(int withinDays = 60)
    {
        // Only verified items with an end date are loaded. The date cut-off is then applied in
        // memory.
        var today = Clock.Today();
        // The comparison is strict and has no lower bound, so already-expired items are included.
        // Example with withinDays 60: an item ending in 59 days is listed, but one ending in
        // exactly 60 days is not.
        return dbContext.EvidenceItems.AsNoTracking()
            .Where(e => e.ReviewState == EvidenceReviewState.ManagerVerified && e.EffectiveTo != null)
            .ToList()
            .Where(e => e.EffectiveTo!.Value < today.AddDays(withinDays))
            .Select(e => ((EvidenceItem E, DateOnly? Expiry))(e, e.EffectiveTo!.Value))
            .ToList();
    }

    // ---- tasks -----------------------------------------------------------------------------

    public ServiceResult CreateTask(string title, string details, Guid? requirementId, Guid assignedTo,
        TaskPriority priority, DateOnly? due, UserSession? session)
    {
        // On success the new task id is returned in the result.
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Sign in as Contributor or above to create tasks.");
        if (string.IsNullOrWhiteSpace(title)) return ServiceResult.Fail("Give the task a title.");
        if (requirementId is not null && !dbContext.Requirements.Any(r => r.Id == requirementId))
            return ServiceResult.Fail("Linked requirement not found.");
        // The stored title is trimmed, but the audit entry below receives the untrimmed title.
        var t = new TaskItem { Title = title.Trim(), Details = details, RequirementId = requirementId,
            AssignedToUserId = assignedTo, Priority = priority, DueDate = due, CreatedByUserId = session.UserId };
        dbContext.Tasks.Add(t);
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "task.created", "task", t.Id.ToString(), title);
        return ServiceResult.Succeed(t.Id);
    }

    /// <summary>
    /// Done and Cancelled tasks are rejected. Any other state moves straight to Done, recording who
    /// completed it, when, and the note.
    /// </summary>
    public ServiceResult CompleteTask(Guid taskId, string note, UserSession? session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Sign in as Contributor or above to complete tasks.");
        var t = dbContext.Tasks.FirstOrDefault(x => x.Id == taskId);
        if (t is null) return ServiceResult.Fail("Task not found.");
        if (t.State == TaskState.Done) return ServiceResult.Fail("Task is already complete.");
        if (t.State == TaskState.Cancelled) return ServiceResult.Fail("Cancelled tasks cannot be completed.");
        t.State = TaskState.Done;
        t.CompletedAtUtc = DateTime.UtcNow; t.CompletedByUserId = session.UserId; t.CompletionNote = note;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "task.completed", "task", taskId.ToString(), note);
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// Tasks without a due date sort as DateOnly.MaxValue, so they come after every dated task.
    /// </summary>
    public List<TaskItem> OpenTasks(UserSession? session = null) =>
        dbContext.Tasks.AsNoTracking().Where(t => t.State == TaskState.Open)
            .OrderBy(t => t.DueDate ?? DateOnly.MaxValue).ToList();

    /// <summary>Most recent tasks across all states, newest first (for the task-history view).</summary>
    public List<TaskItem> RecentTasks(int count) =>
        dbContext.Tasks.AsNoTracking().OrderByDescending(t => t.CompletedAtUtc ?? t.CreatedAtUtc).Take(count).ToList();

    // ---- interpretation issues -------------------------------------------------------------

    public List<InterpretationIssue> Issues() =>
        dbContext.InterpretationIssues.AsNoTracking().OrderBy(i => i.Key).ToList();

    /// <summary>
    /// An unknown issue and a resolved issue give the same failure. An issue that is already
    /// acknowledged can be acknowledged again, which refreshes the reviewer and timestamp.
    /// </summary>
    public ServiceResult AcknowledgeIssue(Guid issueId, UserSession? session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can record an acknowledgement.");
        var i = dbContext.InterpretationIssues.FirstOrDefault(x => x.Id == issueId);
        // Status values are compared as plain lowercase strings, so the spelling must match what
        // the other issue methods write.
        if (i is null || i.Status == "resolved") return ServiceResult.Fail("Interpretation issue not found or already resolved.");
        i.Status = "acknowledged"; i.LastReviewedAtUtc = DateTime.UtcNow; i.ReviewedByUserId = session.UserId;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "issue.acknowledged", "interpretation-issue", issueId.ToString(), i.Key);
        return ServiceResult.Succeed();
    }

    /// <summary>Formally close an interpretation question with a note on how it was settled.
    /// Manager/Reviewer (or Owner) only.</summary>
    public ServiceResult ResolveIssue(Guid issueId, string resolutionNote, UserSession? session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can resolve an interpretation issue.");
        // The note is required, but the issue's current status is not checked, so a resolved issue
        // can be resolved again with a new note.
        if (string.IsNullOrWhiteSpace(resolutionNote))
            return ServiceResult.Fail("Record how the question was settled — who confirmed it, and which source is taken as authoritative.");
        var i = dbContext.InterpretationIssues.FirstOrDefault(x => x.Id == issueId);
        if (i is null) return ServiceResult.Fail("Interpretation issue not found.");
        i.Status = "resolved";
        // The note is cut to at most 2000 characters. Example: 2,500 characters keep the first
        // 2,000, and that truncated text is what the audit entry records.
        i.ResolutionNote = resolutionNote[..Math.Min(resolutionNote.Length, 2000)];
        i.LastReviewedAtUtc = DateTime.UtcNow; i.ReviewedByUserId = session.UserId;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "issue.resolved", "interpretation-issue", issueId.ToString(),
            $"{i.Key}; {i.ResolutionNote}");
        return ServiceResult.Succeed();
    }
}
