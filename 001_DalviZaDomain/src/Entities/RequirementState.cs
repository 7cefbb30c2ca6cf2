/*
 * Holds one pharmacy's status for one requirement: applicability with its reason, reviewer and
 * decision time, readiness, owner, next action, notes and an external outcome.
 */
namespace DalviZa.Domain.Entities
{
    public class RequirementState
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.Guid RequirementId { get; set; }
        public System.Guid PharmacyId { get; set; }
        /// <summary>
        /// Starts as Unknown, with no reviewer and no decision time.
        /// </summary>
        public Applicability Applicability { get; set; } = Applicability.Unknown;
        public string ApplicabilityReason { get; set; } = "";
        public System.Guid? ApplicabilityReviewerUserId { get; set; }
        public System.DateTime? ApplicabilityDecidedAt { get; set; }
        public RequirementReadiness Readiness { get; set; }
        /// <summary>
        /// OwnerUserId cannot be null, so a new record holds Guid.Empty here with OwnerUnassigned
        /// set to true.
        /// </summary>
        public System.Guid OwnerUserId { get; set; }
        public bool OwnerUnassigned { get; set; } = true;
        public string NextAction { get; set; } = "";
        public string Notes { get; set; } = "";
        public System.DateTime UpdatedAtUtc { get; set; } = System.DateTime.UtcNow;
        public System.DateTime? ExternalOutcomeAt { get; set; }
        public string ExternalOutcomeRef { get; set; } = "";
    }
}
