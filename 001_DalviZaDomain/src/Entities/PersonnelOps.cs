/*
 * Plain records for staff and day-to-day operations: staff with optional training dates, potency
 * tests, assessment events, findings and policy acknowledgements. Records point at each other only
 * through Guid ids, such as StaffMemberId, EventId and the optional EvidenceItemId, and have no
 * navigation properties. Calendar days use DateOnly and default to the local date at construction,
 * while audit stamps use UTC DateTime.
 */
namespace DalviZa.Domain.Entities;

/// A member of staff, with the Schedule 2/3 training dates that TrainingRules reads.
public class StaffMember
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Notes { get; set; } = "";
    /// <summary>
    /// All three training dates are nullable; null means no date has been recorded.
    /// </summary>
    public DateOnly? S2S3FirstSupplyDate { get; set; }
    public DateOnly? S2S3InitialCompleted { get; set; }
    public DateOnly? S2S3RefresherCompleted { get; set; }
}

public class PotencyRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StaffMemberId { get; set; }
    public string Role { get; set; } = "Compounding technician";
    public string Drug { get; set; } = "";
    public string DosageForm { get; set; } = "";
    /// <summary>
    /// Defaults to the local day the object was built, so an unset record carries its creation day
    /// as the test date.
    /// </summary>
    public DateOnly TestedOn { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string Outcome { get; set; } = "";
    public Guid? EvidenceItemId { get; set; }
}

/// An assessment event — typically an external onsite visit.
public class AssessmentEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "Onsite";
    public DateOnly ScheduledDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Free text defaulting to "Planned"; nothing in this class limits the values.
    /// </summary>
    public string State { get; set; } = "Planned";
    public string OutcomeRef { get; set; } = "";
    public string Note { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// A finding recorded against an assessment event; it closes only with a corrective action.
public class Finding
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EventId { get; set; }
    public string RequirementRef { get; set; } = "";
    public string Description { get; set; } = "";
    public string Severity { get; set; } = "";
    public Guid OwnerUserId { get; set; }
    /// <summary>
    /// "Open", "Actioned" or "Closed".
    /// </summary>
    public string State { get; set; } = "Open";
    /// <summary>
    /// Empty until a corrective action is written.
    /// </summary>
    public string CorrectiveAction { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Equals the creation time until other code sets it; neither stamp updates itself.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class PolicyAcknowledgement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StaffMemberId { get; set; }
    public string PolicyName { get; set; } = "";
    public string PolicyVersion { get; set; } = "";
    /// <summary>
    /// Defaults to the local date at construction.
    /// </summary>
    public DateOnly AcknowledgedOn { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public Guid RecordedByUserId { get; set; }
    public Guid? EvidenceItemId { get; set; }
}
