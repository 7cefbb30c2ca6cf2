/*
 * Records the operating layer's writes and reads for recurring schedules, equipment, incidents,
 * staff training, policy acknowledgements and compound suppliers. The write methods follow one
 * order: check the session's rights (ReadOnly or CanVerify), check the input, load a tracked row,
 * change it, call SaveChanges, then append an audit entry through auditService. Because the audit
 * append comes after the save, a save that throws leaves no audit entry, and a rejected request
 * returns ServiceResult.Fail before anything is written. The read methods return AsNoTracking
 * lists, so changes to their rows are not saved by later SaveChanges calls on the shared
 * dbContext.
 */
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Everything the operating layer writes. Each method commits the change and appends an
/// audit entry — a change that is not audited did not happen, because the audit trail is
/// the evidence the regulator takes ("not recorded = not done").
/// </summary>
public partial class FenvarexWorkspace
{
    #region Schedules — live activity, generated on demand

    /// <summary>
    /// Materialise due occurrences of every active schedule up to a horizon (default: within a
    /// fortnight from now — people plan a couple of weeks ahead; an open-ended inline generator
    /// would blow the rows up into thousands, so the horizon is bounded and idempotent).
    /// Idempotent: an occurrence already present for a (schedule, date) is not duplicated.
    /// </summary>
    public int GenerateRecurringOccurrences(DateOnly? horizonDate = null, UserSession? session = null)
    {
        // With no horizon given, generation runs fourteen days past Clock.Today(); for example, a
        // today of 1 Mar gives a horizon of 15 Mar.
        var horizon = horizonDate ?? Clock.Today().AddDays(14);
        var created = 0;
        // Only schedules marked Active generate, so a paused schedule produces nothing new while
        // its existing tasks remain.
        foreach (var def in dbContext.RecurringTaskDefs.AsNoTracking().Where(d => d.Active))
        {
            // Dates already taken by this schedule are read from the database once per schedule
            // into a set. New tasks are only saved at the end, so the check is against persisted
            // occurrences; running the method twice therefore adds nothing the second time.
            var existing = dbContext.Tasks.Where(t => t.RecurrenceDefId == def.Id)
                .Select(t => t.OccurrenceDate).ToHashSet();
            // Candidate dates for this schedule up to the horizon come from RecurrenceCalculator,
            // and each one with no existing task becomes a new task.
            foreach (var date in RecurrenceCalculator.Occurrences(def, horizon, 200))
            {
                if (existing.Contains(date)) continue;
                dbContext.Tasks.Add(new TaskItem
                {
                    Title = def.Title,
                    Details = def.Details,
                    RequirementId = def.RequirementId,
                    RecurrenceDefId = def.Id,
                    OccurrenceDate = date,
                    DueDate = date,
                    AssignedToUserId = def.AssignedToUserId,
                    Priority = def.Priority,
                    // System-generated occurrences attribute to the schedule's creator,
                    // falling back to the session user.
                    CreatedByUserId = def.CreatedByUserId != Guid.Empty ? def.CreatedByUserId : session?.UserId ?? Guid.Empty
                });
                created++;
            }
        }
        // All occurrences across every schedule are committed in one SaveChanges and summarised in
        // one audit entry with entity id "*". When nothing was due, nothing is saved or audited.
        if (created > 0)
        {
            dbContext.SaveChanges();
            auditService.Append(session?.DisplayName ?? "system", session?.UserId,
                "recurring.generated", "task", "*", $"{created} recurring occurrence(s) generated to {horizon:dd MMM yyyy}");
        }
        // The return value is the number of task rows added, zero when every due date already
        // existed.
        return created;
    }

    /// <summary>
    /// Creates a schedule definition after three checks: the session must exist and not be
    /// read-only, the title must not be blank, and a CustomDays cadence needs an interval of at
    /// least one day.
    /// </summary>
    public ServiceResult CreateRecurringDef(string title, string details, Guid? requirementId,
        Guid? equipmentId, Guid assignedTo, RecurrenceCadence cadence, int customDays,
        DateOnly anchor, TaskPriority priority, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot create schedules.");
        if (string.IsNullOrWhiteSpace(title)) return ServiceResult.Fail("Give the schedule a title.");
        if (cadence == RecurrenceCadence.CustomDays && customDays < 1)
            return ServiceResult.Fail("Custom cadence needs an interval of at least 1 day.");
        var def = new RecurringTaskDef
        {
            Title = title.Trim(),
            Details = details ?? "",
            RequirementId = requirementId,
            EquipmentId = equipmentId,
            AssignedToUserId = assignedTo,
            Cadence = cadence,
            CustomDays = cadence == RecurrenceCadence.CustomDays ? customDays : 0,
            AnchorDate = anchor,
            Priority = priority,
            CreatedByUserId = session.UserId
        };
        dbContext.RecurringTaskDefs.Add(def);
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "recurring.created", "recurring-def", def.Id.ToString(),
            $"{cadence} from {anchor:dd MMM yyyy}: {title}");
        return ServiceResult.Succeed(def.Id);
    }

    /// <summary>Pause/resume a schedule (discontinued medicine, supplier change). Open
    /// occurrences stay; no new ones generate until resumed.</summary>
    public ServiceResult SetRecurringDefActive(Guid defId, bool active, UserSession session)
    {
        // Pausing and resuming need CanVerify rights, which is stricter than the read-only check
        // used for creating a schedule.
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can pause or resume schedules.");
        var def = dbContext.RecurringTaskDefs.FirstOrDefault(d => d.Id == defId);
        if (def is null) return ServiceResult.Fail("Schedule not found.");
        // A request that would not change the flag is refused, so the audit trail only holds real
        // pauses and resumes.
        if (def.Active == active) return ServiceResult.Fail($"Schedule is already {(active ? "active" : "paused")}.");
        def.Active = active;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, active ? "recurring.resumed" : "recurring.paused",
            "recurring-def", defId.ToString(), def.Title);
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// Active schedules sort first (key 0) and paused ones after (key 1), each group ordered by
    /// title.
    /// </summary>
    public List<RecurringTaskDef> RecurringDefs()
        => dbContext.RecurringTaskDefs.AsNoTracking().OrderBy(d => d.Active == false ? 1 : 0).ThenBy(d => d.Title).ToList();

    #endregion

    #region Equipment & maintenance

    /// <summary>
    /// Sorting on the State string puts InService before Maintenance before Retired, then by name
    /// within each state.
    /// </summary>
    public List<Equipment> Equipment()
        => dbContext.Equipment.AsNoTracking().OrderBy(e => e.State).ThenBy(e => e.Name).ToList();

    public ServiceResult AddEquipment(string name, string model, string serial, string location, string notes, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot edit registers.");
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Give the equipment a name.");
        // Null text fields are stored as empty strings; only the name is required and it is
        // trimmed.
        var e = new Equipment { Name = name.Trim(), Model = model ?? "", Serial = serial ?? "", Location = location ?? "", Notes = notes ?? "" };
        dbContext.Equipment.Add(e);
        dbContext.SaveChanges();
        // Trim only removes the outer spaces of the audit text, so empty model and serial still
        // leave "( )" inside it.
        auditService.Append(session.DisplayName, session.UserId, "equipment.added", "equipment", e.Id.ToString(), $"{name} ({model} {serial}) {location}".Trim());
        return ServiceResult.Succeed(e.Id);
    }

    public ServiceResult SetEquipmentState(Guid equipmentId, string state, UserSession session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can change equipment state.");
        // Only the three listed state strings are accepted; anything else is refused before the
        // equipment is loaded.
        if (state is not ("InService" or "Maintenance" or "Retired")) return ServiceResult.Fail("Unknown equipment state.");
        var e = dbContext.Equipment.FirstOrDefault(x => x.Id == equipmentId);
        if (e is null) return ServiceResult.Fail("Equipment not found.");
        // Unlike the schedule toggle, setting the current state again is allowed and is audited
        // again.
        e.State = state;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "equipment.state", "equipment", equipmentId.ToString(), e.Name + " → " + state);
        return ServiceResult.Succeed();
    }

    /// <summary>Calibration due date; if the equipment has no monthly-check schedule yet
    /// (its own responsibility), one is created so the date isn't a dead end.</summary>
    public ServiceResult SetCalibrationDue(Guid equipmentId, DateOnly due, UserSession session)
    {
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can record calibration dates.");
        var e = dbContext.Equipment.FirstOrDefault(x => x.Id == equipmentId);
        if (e is null) return ServiceResult.Fail("Equipment not found.");
        e.CalibrationDue = due;
        // A calibration schedule is created only the first time; later calls just move
        // CalibrationDue and leave the existing schedule and its anchor date unchanged.
        if (e.CalibrationTaskDefId is null)
        {
            var def = new RecurringTaskDef
            {
                Title = "Calibration check — " + e.Name,
                Details = $"Verify {e.Name} ({e.Model} {e.Serial}) calibration is current. Record the result and file the certificate as evidence.",
                EquipmentId = e.Id,
                AssignedToUserId = EnsurePharmacyOwner(),
                Cadence = RecurrenceCadence.Monthly,
                AnchorDate = due,
                Priority = TaskPriority.Normal,
                CreatedByUserId = session.UserId
            };
            dbContext.RecurringTaskDefs.Add(def);
            // The new schedule is committed on its own before its Id is copied onto the equipment.
            // The SaveChanges after the block then stores the link together with the new due date.
            dbContext.SaveChanges();
            e.CalibrationTaskDefId = def.Id;
        }
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "equipment.calibration", "equipment", equipmentId.ToString(),
            $"{e.Name} calibration due {due:dd MMM yyyy}; monthly check schedule ensured");
        return ServiceResult.Succeed();
    }

    #endregion

    #region Incidents & complaints

    /// <summary>
    /// Incidents list newest first by date.
    /// </summary>
    public List<Incident> Incidents()
        => dbContext.Incidents.AsNoTracking().OrderByDescending(i => i.Date).ToList();

    public ServiceResult AddIncident(DateOnly date, string severity, string description, string immediateAction,
        string reportedBy, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record incidents.");
        if (string.IsNullOrWhiteSpace(description))
            return ServiceResult.Fail("Describe the incident — the register is the evidence that reporting happened.");
        var inc = new Incident
        {
            Date = date.ToDateTime(TimeOnly.MinValue),
            Severity = severity ?? "",
            Description = description,
            ImmediateAction = immediateAction ?? "",
            ReportedBy = reportedBy ?? session.DisplayName
        };
        dbContext.Incidents.Add(inc);
        dbContext.SaveChanges();
        // EnsurePharmacy(false) runs before the lookup of the requirement the incident is linked
        // to.
        EnsurePharmacy(false);
        var req = dbContext.Requirements.AsNoTracking().FirstOrDefault(r => r.Ref == "1.1.2.4");
        if (req is not null)
        {
            inc.RequirementId = req.Id;
            dbContext.SaveChanges();
        }
        auditService.Append(session.DisplayName, session.UserId, "incident.reported", "incident", inc.Id.ToString(),
            "severity=" + severity + "; " + description[..Math.Min(120, description.Length)]);
        return ServiceResult.Succeed(inc.Id);
    }

    public ServiceResult SetIncidentState(Guid incidentId, string state, string correctiveAction, UserSession session)
    {
        // Any state change, not only closing, needs CanVerify rights.
        if (session is null || !session.CanVerify)
            return ServiceResult.Fail("Only Owner/Admin or Manager/Reviewer accounts can close incidents.");
        if (state is not ("Open" or "Actioned" or "Closed")) return ServiceResult.Fail("Unknown incident state.");
        var inc = dbContext.Incidents.FirstOrDefault(i => i.Id == incidentId);
        if (inc is null) return ServiceResult.Fail("Incident not found.");
        // An incident can close only if a corrective action is given now or was already recorded.
        // For example, one moved to Actioned with an action can later be closed with a blank
        // action.
        if (state == "Closed" && string.IsNullOrWhiteSpace(correctiveAction) && string.IsNullOrWhiteSpace(inc.CorrectiveAction))
            return ServiceResult.Fail("An incident cannot close without a recorded corrective action.");
        inc.State = state;
        // A blank action never overwrites an action that is already recorded.
        if (!string.IsNullOrWhiteSpace(correctiveAction)) inc.CorrectiveAction = correctiveAction;
        inc.UpdatedAtUtc = DateTime.UtcNow;
        dbContext.SaveChanges();
        // Any non-null action, even an empty one, adds "; action=" to the audit detail, while a
        // null action leaves it out.
        auditService.Append(session.DisplayName, session.UserId, "incident.state", "incident", incidentId.ToString(),
            inc.State + (correctiveAction != null ? "; action=" + correctiveAction : ""));
        return ServiceResult.Succeed();
    }

    #endregion

    #region Staff & training

    /// <summary>
    /// Staff marked inactive are left out of this list.
    /// </summary>
    public List<StaffMember> Staff()
        => dbContext.StaffMembers.AsNoTracking().Where(s => s.Active).OrderBy(s => s.Name).ToList();

    public ServiceResult AddStaffMember(string name, string role, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot manage staff records.");
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Give the staff member a name.");
        var s = new StaffMember { Name = name.Trim(), Role = role ?? "" };
        dbContext.StaffMembers.Add(s);
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "staff.added", "staff", s.Id.ToString(), name + " · " + role);
        return ServiceResult.Succeed(s.Id);
    }

    public ServiceResult SetStaffTraining(Guid staffId, DateOnly? firstSupply, DateOnly? initialCompleted, DateOnly? refresherCompleted, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot update training records.");
        var s = dbContext.StaffMembers.FirstOrDefault(x => x.Id == staffId);
        if (s is null) return ServiceResult.Fail("Staff member not found.");
        // Each null argument keeps the stored date, so this method can set or replace training
        // dates but cannot clear them.
        s.S2S3FirstSupplyDate = firstSupply ?? s.S2S3FirstSupplyDate;
        s.S2S3InitialCompleted = initialCompleted ?? s.S2S3InitialCompleted;
        s.S2S3RefresherCompleted = refresherCompleted ?? s.S2S3RefresherCompleted;
        dbContext.SaveChanges();
        // The audit shows "-" for each argument that was not supplied, not for the value already
        // stored.
        auditService.Append(session.DisplayName, session.UserId, "staff.training", "staff", staffId.ToString(),
            $"supply={firstSupply?.ToString("dd MMM yyyy") ?? "-"} initial={initialCompleted?.ToString("dd MMM yyyy") ?? "-"} refresher={refresherCompleted?.ToString("dd MMM yyyy") ?? "-"}");
        return ServiceResult.Succeed();
    }

    /// <summary>Record which policy (name + version) a staff member acknowledged,
    /// optionally linked to the policy artefact or the signing record as evidence.
    /// Name+version+staff uniquely identifies the acknowledgement; exact duplicates
    /// are refused.</summary>
    public ServiceResult AcknowledgePolicy(Guid staffId, string policyName, string policyVersion,
        Guid? evidenceItemId, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot record acknowledgements.");
        if (string.IsNullOrWhiteSpace(policyName) || string.IsNullOrWhiteSpace(policyVersion))
            return ServiceResult.Fail("Record WHICH policy and WHICH version was acknowledged.");
        // A linked evidence id must point to an existing evidence item. A null id is allowed and
        // means no link.
        if (evidenceItemId.HasValue
            && !dbContext.EvidenceItems.Any(e => e.Id == evidenceItemId.Value))
            return ServiceResult.Fail("Linked evidence not found.");
        // The duplicate check compares trimmed name and version for this staff member, so " Policy
        // " and "Policy" count as the same acknowledgement. It runs before the staff member's
        // existence is checked.
        if (dbContext.PolicyAcknowledgements.Any(a => a.StaffMemberId == staffId
            && a.PolicyName == policyName.Trim() && a.PolicyVersion == policyVersion.Trim()))
            return ServiceResult.Fail("That acknowledgement is already recorded (staff, policy, version).");
        var staff = dbContext.StaffMembers.FirstOrDefault(x => x.Id == staffId);
        if (staff is null) return ServiceResult.Fail("Staff member not found.");
        var row = new PolicyAcknowledgement
        {
            StaffMemberId = staffId, PolicyName = policyName.Trim(), PolicyVersion = policyVersion.Trim(),
            EvidenceItemId = evidenceItemId, RecordedByUserId = session.UserId
        };
        dbContext.PolicyAcknowledgements.Add(row);
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "policy.acknowledged", "staff",
            staffId.ToString(), $"{staff.Name} · {policyName} v{policyVersion}");
        return ServiceResult.Succeed(row.Id);
    }

    /// <summary>
    /// Acknowledgements list with the most recent AcknowledgedOn first.
    /// </summary>
    public List<PolicyAcknowledgement> Acknowledgements()
        => dbContext.PolicyAcknowledgements.AsNoTracking().OrderByDescending(a => a.AcknowledgedOn).ToList();

    #endregion

    #region Compound suppliers & recalls

    /// <summary>
    /// With activeOnly false, inactive suppliers are included as well; the list is sorted by name
    /// either way.
    /// </summary>
    public List<CompoundSupplier> Suppliers(bool activeOnly = true)
        => dbContext.CompoundSuppliers.AsNoTracking().Where(s => !activeOnly || s.Active).OrderBy(s => s.Name).ToList();

    public ServiceResult AddSupplier(string name, string supplies, string registrationNote, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot edit the supplier register.");
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Give the supplier a name.");
        var s = new CompoundSupplier { Name = name.Trim(), Supplies = supplies ?? "", RegistrationNote = registrationNote ?? "" };
        dbContext.CompoundSuppliers.Add(s);
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "supplier.added", "compound-supplier", s.Id.ToString(), name + "; " + supplies);
        return ServiceResult.Succeed(s.Id);
    }

    public ServiceResult SetSupplierReviewed(Guid supplierId, Guid? evidenceItemId, DateOnly lastReviewed, UserSession session)
    {
        if (session is null || session.ReadOnly)
            return ServiceResult.Fail("Read-only reviewer accounts cannot update supplier reviews.");
        if (evidenceItemId.HasValue
            && !dbContext.EvidenceItems.Any(e => e.Id == evidenceItemId.Value))
            return ServiceResult.Fail("Linked evidence not found.");
        var s = dbContext.CompoundSuppliers.FirstOrDefault(x => x.Id == supplierId);
        if (s is null) return ServiceResult.Fail("Supplier not found.");
        // The review date is always overwritten, but the evidence link changes only when a new id
        // is supplied, so a null id keeps the earlier link.
        s.LastReviewed = lastReviewed;
        if (evidenceItemId.HasValue) s.EvidenceItemId = evidenceItemId;
        dbContext.SaveChanges();
        auditService.Append(session.DisplayName, session.UserId, "supplier.reviewed", "compound-supplier",
            supplierId.ToString(), $"{s.Name} reviewed {lastReviewed:dd MMM yyyy}");
        return ServiceResult.Succeed();
    }

    /// <summary>
    /// Recalls list with the most recently received first.
    /// </summary>
    public List<ProductRecall> Recalls()
        => dbContext.ProductRecalls.AsNoTracking().OrderByDescending(r => r.ReceivedDate).ToList();

    #endregion
}
