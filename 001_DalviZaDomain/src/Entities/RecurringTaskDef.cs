/*
 * Defines a task that repeats on a cadence from an anchor date. It may be tied to a requirement or
 * a piece of equipment, and has an assignee, priority and active flag.
 */
namespace DalviZa.Domain.Entities
{
    public class RecurringTaskDef
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Title { get; set; } = "";
        public string Details { get; set; } = "";
        public System.Guid? RequirementId { get; set; }
        public System.Guid? EquipmentId { get; set; }
        public RecurrenceCadence Cadence { get; set; } = RecurrenceCadence.Monthly;
        public int CustomDays { get; set; }
        /// <summary>
        /// Defaults to the machine's local date through DateTime.Today, not the Melbourne date from
        /// TodayPlanning.MelbourneToday, so the two can differ near midnight.
        /// </summary>
        public System.DateOnly AnchorDate { get; set; } = System.DateOnly.FromDateTime(System.DateTime.Today);
        public System.Guid AssignedToUserId { get; set; }
        public TaskPriority Priority { get; set; }
        public bool Active { get; set; } = true;
        public System.Guid CreatedByUserId { get; set; }
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
    }
}
