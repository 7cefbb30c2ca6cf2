/*
 * Records an incident: date, severity, description, immediate and corrective actions, reporter and
 * an optional linked requirement.
 */
namespace DalviZa.Domain.Entities
{
    public class Incident
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.DateTime Date { get; set; } = System.DateTime.UtcNow;
        public string Severity { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImmediateAction { get; set; } = "";
        public string CorrectiveAction { get; set; } = "";
        public System.Guid? RequirementId { get; set; }
        public string ReportedBy { get; set; } = "";
        /// <summary>
        /// State is a free-form string that starts as "Open". UpdatedAtUtc is set only at
        /// construction, and nothing in this type refreshes it.
        /// </summary>
        public string State { get; set; } = "Open";
        public System.DateTime UpdatedAtUtc { get; set; } = System.DateTime.UtcNow;
    }
}
