namespace DalviZa.Domain;

/// <summary>
/// Values are stored by name or ordinal elsewhere, so append rather than reorder.
/// </summary>
public enum DomainPart { Program, Domain1, Domain2, Domain3, Domain4 }

/// How much evidence a requirement needs. Deliberately three-valued: not "missing".
public enum Applicability
{
    /// Evidence is expected.
    Applicable,
    /// Recorded as not applicable, with a reason and a reviewer. Needs no blank pages.
    NotApplicable,
    /// Not yet decided. Shown and counted as undecided, never as missing work.
    Unknown
}

/// The service-model conditions under which a requirement applies. Effective
/// applicability is the intersection of the programme service scope and this hint.
[Flags]
public enum ServiceScopeFlag
{
    /// <summary>
    /// Bit values so a requirement can combine several scopes; keep each new member a distinct
    /// power of two.
    /// </summary>
    None                 = 0,
    SimpleCompounding    = 1 << 0,
    ComplexCompounding   = 1 << 1,
    SterileCompounding   = 1 << 2,
    Prescribing          = 1 << 3,
    IndirectSupply       = 1 << 4,
    Vaccination          = 1 << 5,
    FullScopePractice    = 1 << 6
}

public enum ApplicabilityHint
{
    Always,
    IfCompounding,
    IfSterile,
    IfPrescribing,
    IfIndirect,
    Unknown
}

public enum EvidenceKind
{
    PolicyOrSop, Certificate, Record, PhotoOrScan, Register, Spreadsheet, TrainingRecord, Other
}

public enum EvidenceReviewState
{
    Draft, ReadyForReview, NeedsRework, ManagerVerified, Retired
}

public enum RequirementReadiness
{
    NotStarted, InProgress, ReadyForReview, ManagerVerified, AssessorAccepted
}

/// Deliberately neutral. "Suspected" is a confidence; "Conflict" is worded by the
/// viewer; "Useful" is an unconfirmed suspicion, not evidence.
public enum LinkState
{
    Proposed, Active, Suspended, Superseded
}

public enum RefKind
{
    Std, Uag, UagKeyTask, Rule, Tc, Policy, Obligation, Hitlist, Surveillance
}

public enum UserRole
{
    OwnerAdmin, ManagerReviewer, Contributor, ReviewerReadOnly
}

public enum TaskState { Open, Done, Cancelled }
public enum TaskPriority { Normal, High, Critical }

public enum PrintJobState
{
    Prepared, SentToPrinter, Failed, Cancelled
}
