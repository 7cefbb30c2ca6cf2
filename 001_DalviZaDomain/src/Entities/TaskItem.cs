/*
 * Describes one task, optionally tied to a requirement or an evidence item. It has an assignee,
 * priority, optional due date, state, creator and completion details.
 */
namespace DalviZa.Domain.Entities
{
    public class TaskItem
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Title { get; set; } = "";
        public System.Guid? RequirementId { get; set; }
        public System.Guid? EvidenceItemId { get; set; }
        public System.Guid AssignedToUserId { get; set; }
        public TaskPriority Priority { get; set; }
        public System.DateOnly? DueDate { get; set; }
        public TaskState State { get; set; }
        public string Details { get; set; } = "";
        public System.Guid CreatedByUserId { get; set; }
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
        /// <summary>
        /// Completion time, user and note stay null or empty until they are filled in.
        /// </summary>
        public System.DateTime? CompletedAtUtc { get; set; }
        public System.Guid? CompletedByUserId { get; set; }
        public string CompletionNote { get; set; } = "";
        /// <summary>
        /// RecurrenceDefId can hold a RecurringTaskDef Id, and OccurrenceDate a date for that
        /// occurrence; both are null by default.
        /// </summary>
        public System.Guid? RecurrenceDefId { get; set; }
        public System.DateOnly? OccurrenceDate { get; set; }
    }
}
