/*
 * Describes a pharmacy site: name, jurisdiction, time zone, a ServiceScopeFlags number, optional
 * cycle, expiry and onsite dates, and a demo marker.
 */
namespace DalviZa.Domain.Entities
{
    using System;

    public class Pharmacy
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public string Jurisdiction { get; set; } = "VIC";
        /// <summary>
        /// Holds an IANA-style zone name. It is the same id that TodayPlanning.MelbourneToday looks
        /// up.
        /// </summary>
        public string TimeZoneId { get; set; } = "Australia/Melbourne";
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public long ServiceScopeFlags { get; set; }
        public DateOnly? CycleStartDate { get; set; }
        public DateOnly? AccreditationExpiryDate { get; set; }
        public DateOnly? OnsiteAssessmentDate { get; set; }
        public bool IsDemo { get; set; }
    }
}
