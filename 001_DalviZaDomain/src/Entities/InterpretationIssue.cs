/*
 * Holds an issue identified by a string Key. It has a title, a conservative-planning text, a
 * status that starts as "unresolved", review fields and a resolution note.
 */
namespace DalviZa.Domain.Entities
{
    public class InterpretationIssue
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string ConservativePlanning { get; set; } = "";
        public string Status { get; set; } = "unresolved";
        /// <summary>
        /// Defaults to "[]", an empty JSON array, so a new record parses as having no sources.
        /// </summary>
        public string SourcesJson { get; set; } = "[]";
        public System.DateTime? LastReviewedAtUtc { get; set; }
        public System.Guid? ReviewedByUserId { get; set; }
        public string RetrievedDate { get; set; } = "";
        public string PackVersion { get; set; } = "";
        public string ResolutionNote { get; set; } = "";
    }
}
