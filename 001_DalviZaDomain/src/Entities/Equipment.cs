/*
 * Describes a piece of equipment: name, model, serial, location, notes, an optional calibration
 * due date and an optional link to a recurring task definition.
 */
namespace DalviZa.Domain.Entities
{
    public class Equipment
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Model { get; set; } = "";
        public string Serial { get; set; } = "";
        public string Location { get; set; } = "";
        /// <summary>
        /// State is a free-form string, and new records start as "InService".
        /// </summary>
        public string State { get; set; } = "InService";
        public System.DateOnly? CalibrationDue { get; set; }
        public System.Guid? CalibrationTaskDefId { get; set; }
        public string Notes { get; set; } = "";
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
    }
}
