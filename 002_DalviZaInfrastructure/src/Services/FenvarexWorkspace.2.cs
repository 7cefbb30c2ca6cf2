/*
 * Loads and edits one requirement's state for the pharmacy returned by EnsurePharmacy, and imports
 * evidence files. RequirementDetail builds a read-only view from the requirement, its per-pharmacy
 * state, the owner name, the source document, evidence links, tasks, deadlines, interpretation
 * issues and a display title. The editing methods share one path: reject read-only sessions, load
 * or create the state through GetState, change it, call SaveChanges, then append an audit entry.
 * So only changes that saved are audited. ImportEvidence checks the file's signature, the
 * patient-data attestation and the title before storing the file, recording the item and indexing
 * it.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Infrastructure.Services;

public partial class FenvarexWorkspace
{
    // ------------------------------------------------------------------
    // Requirement editing
    // ------------------------------------------------------------------

    public RequirementDetail? RequirementDetail(Guid requirementId, UserSession session)
    {
        var ph = EnsurePharmacy();
        var req = dbContext.Requirements.AsNoTracking().Include(x => x.EvidenceExamples).FirstOrDefault(x => x.Id == requirementId);
        if (req == null) return null;
        // When no state row exists, an unsaved default is built so the view still renders. Unlike
        // GetState, nothing is written to the database here.
        var state = dbContext.RequirementStates.AsNoTracking().FirstOrDefault(s => s.RequirementId == requirementId && s.PharmacyId == ph.Id) ?? new RequirementState { RequirementId = requirementId, PharmacyId = ph.Id };
        // OwnerUnassigned wins over any stored id, and an id with no matching user also gives an
        // empty name.
        var ownerName = state.OwnerUnassigned ? "" : dbContext.Users.AsNoTracking().FirstOrDefault(u => u.Id == state.OwnerUserId)?.DisplayName ?? "";
        // If no file name matches exactly, every source document is read into memory and matched
        // by a case-insensitive suffix of OriginPath.
        var doc = dbContext.SourceDocuments.AsNoTracking().FirstOrDefault(d => d.FileName == req.SourceDocFile)
                  ?? dbContext.SourceDocuments.AsNoTracking().AsEnumerable().FirstOrDefault(d => d.OriginPath != null && d.OriginPath.EndsWith(req.SourceDocFile, StringComparison.OrdinalIgnoreCase));
        // This is an inner join, so a link whose evidence item is missing produces no row.
        var links = dbContext.EvidenceLinks.AsNoTracking().Where(l => l.RequirementId == requirementId).Join(
            dbContext.EvidenceItems.AsNoTracking(), l => l.EvidenceItemId, e => e.Id,
            (l, e) => new EvidenceLinkRow(l.Id, e.Id, e.Title, e.Kind, e.ReviewState, l.State, e.FileName, e.Sha256, e.FileBytes, e.EffectiveFrom, e.EffectiveTo, l.Rationale, l.Scope, e.ContainsPatientData)).ToList();
        var tasks = dbContext.Tasks.AsNoTracking().Where(t => t.RequirementId == requirementId).OrderBy(t => t.DueDate).ToList();
        var issues = UnresolvedIssuesFor(req);
        // Titles are matched on the requirement id as a string. First throws if DisplayTitles has
        // no entry for this requirement.
        var title = DisplayTitles().First(t => t.Id == req.Id.ToString());
        return new DalviZa.Application.RequirementDetail(req, state, ownerName, doc, links, tasks, DeadlinesFor(req, state), issues, title);
    }

    public List<DisplayTitle> DisplayTitles()
    {
        // Computed once per instance from every requirement, including those hidden by query
        // filters, and never refreshed in this code.
        _displayTitlesCache ??= DisplayTitleSources.ResolveAll(
            dbContext.Requirements.AsNoTracking().IgnoreQueryFilters().ToList());
        return _displayTitlesCache;
    }

    private List<InterpretationIssue> UnresolvedIssuesFor(Requirement r)
    {
        // A blank flags column is read as an empty list, and JSON null also falls back to an empty
        // list.
        var keys = JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(r.InterpretationFlagsJson) ? "[]" : r.InterpretationFlagsJson) ?? new List<string>();
        if (r.RefKind == RefKind.Rule && r.Ref.Contains("10") && r.Ref.Contains("Rule 10", StringComparison.OrdinalIgnoreCase)) keys.Add("ISSUE-CANCELWINDOW");
        if (r.RefKind == RefKind.Rule && r.Ref.Contains("Rule 8", StringComparison.OrdinalIgnoreCase)) keys.Add("ISSUE-MIDCYCLE");
        if (r.RefKind == RefKind.Uag && r.InterpretationFlagsJson.Contains("POTENCY", StringComparison.OrdinalIgnoreCase)) keys.Add("ISSUE-POTENCY");
        if (r.PlainSummary.Contains("potency", StringComparison.OrdinalIgnoreCase)) keys.Add("ISSUE-POTENCY");
        // Distinct is needed because the potency key can come from the stored flags, from the UAG
        // check and from the summary text all at once.
        keys = keys.Distinct().ToList();
        // Keys with no matching InterpretationIssues row are simply not returned.
        return dbContext.InterpretationIssues.AsNoTracking().Where(i => keys.Contains(i.Key)).ToList();
    }

    public ServiceResult SetApplicability(Guid requirementId, Applicability decision, string reason, UserSession session)
    {
        if (session.ReadOnly) return ServiceResult.Fail("Read-only reviewer accounts cannot change applicability.");
        // Only a reset to Unknown may omit the reason.
        if (decision != Applicability.Unknown && string.IsNullOrWhiteSpace(reason))
            return ServiceResult.Fail("Setting applicability requires a recorded reason — assessors and future staff will need it.");
        var ph = EnsurePharmacy();
        // GetState may insert and save a blank state row here, before the decision itself is
        // saved.
        var state = GetState(requirementId, ph.Id);
        state.Applicability = decision;
        state.ApplicabilityReason = reason;
        state.ApplicabilityReviewerUserId = session.UserId;
        state.ApplicabilityDecidedAt = DateTime.UtcNow;
        state.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "requirement.applicability", "requirement", requirementId.ToString(), $"decision={decision}; reason={reason}");
        return ServiceResult.Succeed();
    }

    public ServiceResult SetReadiness(Guid requirementId, RequirementReadiness target, UserSession session, string externalOutcomeRef = "")
    {
        if (session.ReadOnly) return ServiceResult.Fail("Read-only reviewer accounts cannot change readiness.");
        var ph = EnsurePharmacy();
        var state = GetState(requirementId, ph.Id);
        // The checks run in this order: a legal transition, then the role allowed for the target,
        // then, for AssessorAccepted only, the confirm permission and the external reference.
        if (!StateMachines.CanTransitionReadiness(state.Readiness, target))
            return ServiceResult.Fail($"Requirement cannot move from '{state.Readiness}' to '{target}'.");
        if (!StateMachines.MayApplyReadiness(target, session.Role))
            return ServiceResult.Fail($"Only Owner/Admin or Manager/Reviewer accounts can set readiness to '{target}'.");
        if (target == RequirementReadiness.AssessorAccepted)
        {
            if (!StateMachines.MayConfirmAssessorAcceptance(session.Role))
                return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can record an assessor outcome.");
            if (string.IsNullOrWhiteSpace(externalOutcomeRef))
                return ServiceResult.Fail("Recording an assessor outcome requires the external reference (report or letter reference). This is only recorded when the outcome was actually received.");
            // The outcome reference and its time are set only for AssessorAccepted. Any other
            // target leaves earlier values in place.
            state.ExternalOutcomeRef = externalOutcomeRef;
            state.ExternalOutcomeAt = DateTime.UtcNow;
        }
        state.Readiness = target;
        state.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "requirement.readiness", "requirement", requirementId.ToString(), $"to={target}" + (target == RequirementReadiness.AssessorAccepted ? "; externalRef=" + externalOutcomeRef : ""));
        return ServiceResult.Succeed();
    }

    public ServiceResult AssignOwner(Guid requirementId, Guid? userId, UserSession session)
    {
        if (session.ReadOnly) return ServiceResult.Fail("Read-only reviewer accounts cannot assign owners.");
        var ph = EnsurePharmacy();
        // A null userId clears the owner, while a non-null id must belong to an existing user.
        if (userId.HasValue && !dbContext.Users.Any(u => u.Id == userId)) return ServiceResult.Fail("The selected user does not exist.");
        var state = GetState(requirementId, ph.Id);
        // Guid.Empty is stored when the owner is cleared. OwnerUnassigned is the flag that readers
        // check.
        state.OwnerUserId = userId ?? Guid.Empty;
        state.OwnerUnassigned = !userId.HasValue;
        state.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "requirement.owner", "requirement", requirementId.ToString(), userId.HasValue ? $"owner={userId}" : "cleared owner");
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// Returns the number of states changed. It returns 0 for a read-only session, an empty or
    /// unknown user, or when no state needed changing.
    /// </summary>
    public int AssignAllOwnersToUser(Guid userId, UserSession session)
    {
        if (session.ReadOnly) return 0;
        if (userId == Guid.Empty || !dbContext.Users.Any(u => u.Id == userId)) return 0;
        var ph = EnsurePharmacy();
        var reqIds = dbContext.Requirements.AsNoTracking().Select(r => r.Id).ToList();
        // These states are tracked so that edits persist. ToDictionary throws if the pharmacy has
        // two states for one requirement.
        var states = dbContext.RequirementStates.Where(s => s.PharmacyId == ph.Id)
            .ToDictionary(s => s.RequirementId);
        var changed = new List<RequirementState>();
        foreach (var reqId in reqIds)
        {
            if (states.TryGetValue(reqId, out var s))
            {
                // Existing owners are kept, and only unassigned states are taken over.
                if (!s.OwnerUnassigned) continue;
                s.OwnerUserId = userId;
                s.OwnerUnassigned = false;
                s.UpdatedAtUtc = DateTime.UtcNow;
            }
            else
            {
                // A requirement with no state row gets a new row owned by the user. For example,
                // 10 requirements with 6 states, 2 of them unassigned, give 2 updates plus 4
                // inserts, so the method returns 8.
                s = new RequirementState
                {
                    RequirementId = reqId,
                    PharmacyId = ph.Id,
                    OwnerUserId = userId,
                    OwnerUnassigned = false
                };
                dbContext.RequirementStates.Add(s);
            }
            changed.Add(s);
        }
        // One SaveChanges call and a single bulk audit entry cover every change.
        if (changed.Count > 0)
        {
            dbContext.SaveChanges();
            auditService.Append(session.DisplayName, session.UserId, "requirement.owner.bulk", "pharmacy", ph.Id.ToString(),
                $"assigned={changed.Count}; to={dbContext.Users.AsNoTracking().First(u => u.Id == userId).UserName}");
        }
        return changed.Count;
    }

    public ServiceResult SetNextAction(Guid requirementId, string nextAction, UserSession session)
    {
        if (session.ReadOnly) return ServiceResult.Fail("Read-only reviewer accounts cannot edit next actions.");
        var ph = EnsurePharmacy();
        var state = GetState(requirementId, ph.Id);
        // The stored text is cut to 400 characters, but the audit entry below records the full
        // text.
        state.NextAction = nextAction.Substring(0, Math.Min(nextAction.Length, 400));
        state.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "requirement.nextaction", "requirement", requirementId.ToString(), nextAction);
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// A missing row is inserted and saved at once, so callers get a tracked entity with its key
    /// set.
    /// </summary>
    private RequirementState GetState(Guid requirementId, Guid pharmacyId)
    {
        var s = dbContext.RequirementStates.FirstOrDefault(x => x.RequirementId == requirementId && x.PharmacyId == pharmacyId);
        if (s == null)
        {
            s = new RequirementState { RequirementId = requirementId, PharmacyId = pharmacyId };
            dbContext.RequirementStates.Add(s);
            dbContext.SaveChanges();
        }
        return s;
    }

    // ------------------------------------------------------------------
    // Evidence
    // ------------------------------------------------------------------

    public (ServiceResult Result, EvidenceItem? Item) ImportEvidence(string sourcePath, string title, EvidenceKind kind, DateOnly? effectiveFrom, DateOnly? effectiveTo, bool containsPatientData, string patientDataAttestation, UserSession session)
    {
        // A null session is rejected the same way as a read-only one.
        if (session is null || session.ReadOnly) return (ServiceResult.Fail("Sign in as Contributor or above to add evidence."), null);
        if (!File.Exists(sourcePath)) return (ServiceResult.Fail("File not found: " + sourcePath), null);
        // Only the first 10240 bytes are read for signature checking. In a shorter file the rest
        // of the buffer stays zero.
        var head = new byte[10240];
        using (var fs = File.OpenRead(sourcePath)) fs.Read(head, 0, head.Length);
        var (ok, msg, contentType) = AttachmentStore.ValidateSignature(Path.GetFileName(sourcePath), head);
        if (!ok) return (ServiceResult.Fail(msg + " Changes before this import have NOT been lost."), null);
        // The signature is checked before the attestation and the title, so a bad file is reported
        // first.
        if (containsPatientData && string.IsNullOrWhiteSpace(patientDataAttestation))
            return (ServiceResult.Fail("Evidence flagged as containing patient data needs an explicit redaction attestation (what was redacted, and who reviewed it)."), null);
        if (string.IsNullOrWhiteSpace(title)) return (ServiceResult.Fail("Give the evidence a title."), null);
        // Blocks on the asynchronous store, which returns the relative path, the SHA-256 hash and
        // the byte count used in the record below.
        var (rel, hash, bytes) = attachmentStore.StoreAsync(sourcePath).GetAwaiter().GetResult();
        var item = new EvidenceItem
        {
            Title = title.Trim(), Kind = kind, FileName = Path.GetFileName(sourcePath), MimeType = contentType,
            StoredRelativePath = rel, Sha256 = hash, FileBytes = bytes, CreatedByUserId = session.UserId,
            ContainsPatientData = containsPatientData, PatientDataAttestation = containsPatientData ? patientDataAttestation : "",
            EffectiveFrom = effectiveFrom, EffectiveTo = effectiveTo
        };
        dbContext.EvidenceItems.Add(item);
        dbContext.SaveChanges();
        // Only the first 12 characters of the hash go into the audit detail.
        auditService.Append(session.DisplayName, session.UserId, "evidence.imported", "evidence", item.Id.ToString(), $"{title}; sha256 {hash[..12]}…; patientData={containsPatientData}");
        // Indexing is skipped when no indexer is configured. The item is already saved either way.
        corpusIndexer?.IndexEvidence(item.Id);
        return (ServiceResult.Succeed(item.Id), item);
    }
}
