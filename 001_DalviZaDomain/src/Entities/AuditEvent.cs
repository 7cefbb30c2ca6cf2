/*
 * Records one audit entry: when it happened, who acted, the action, the affected entity's type and
 * id, and free-text details.
 */
namespace DalviZa.Domain.Entities
{
    public class AuditEvent
    {
        public long Id { get; set; }
        public System.DateTime AtUtc { get; set; } = System.DateTime.UtcNow;
        public System.Guid? ActorUserId { get; set; }
        public string ActorName { get; set; } = "";
        public string Action { get; set; } = "";
        public string EntityType { get; set; } = "";
        public string EntityId { get; set; } = "";
        public string Details { get; set; } = "";
        /// <summary>
        /// Both digests are plain strings, and nothing in this type computes or checks them.
        /// </summary>
        public string PreviousDigest { get; set; } = "";
        public string Digest { get; set; } = "";
    }
}
