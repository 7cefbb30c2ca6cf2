/*
 * Ties one evidence item to one requirement by their ids. It also holds a scope text, an optional
 * period, a link state, a rationale, and who created and reviewed the link.
 */
namespace DalviZa.Domain.Entities
{
    public class EvidenceLink
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.Guid EvidenceItemId { get; set; }
        public System.Guid RequirementId { get; set; }
        public string Scope { get; set; } = "";
        /// <summary>
        /// Either end of the period may be null.
        /// </summary>
        public System.DateOnly? PeriodFrom { get; set; }
        public System.DateOnly? PeriodTo { get; set; }
        public LinkState State { get; set; }
        public string Rationale { get; set; } = "";
        public System.Guid CreatedByUserId { get; set; }
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
        public System.DateTime? ReviewedAtUtc { get; set; }
        public System.Guid? ReviewedByUserId { get; set; }
    }
}
