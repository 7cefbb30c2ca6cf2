namespace DalviZa.Domain.Entities;

public class PotencyRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Staff the test belongs to; nothing here checks that the Id exists.
    /// </summary>
    public Guid StaffMemberId { get; set; }
    public string Role { get; set; } = "Compounding technician";
    public string Drug { get; set; } = "";
    public string DosageForm { get; set; } = "";
    /// <summary>
    /// Local date at construction, not UTC; near midnight this can differ from the UTC day.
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
    /// Free text starting at "Planned"; no other values are fixed here, so matching is by exact
    /// string.
    /// </summary>
    public string State { get; set; } = "Planned";
    public string OutcomeRef { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// User who created the event, separate from any staff member attending.
    /// </summary>
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// One sign-off per staff member and policy version; a new version needs its own record.
/// </summary>
public class PolicyAcknowledgement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StaffMemberId { get; set; }
    public string PolicyName { get; set; } = "";
    public string PolicyVersion { get; set; } = "";
    public DateOnly AcknowledgedOn { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public Guid RecordedByUserId { get; set; }
    public Guid? EvidenceItemId { get; set; }
}
