/*
 * Describes one requirement: its reference and kind, title and summary, the source document and
 * version it comes from, where it sits in that source, its domain, a wording excerpt, flags,
 * hints, priority and a list of evidence examples.
 */
namespace DalviZa.Domain.Entities
{
    public class Requirement
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Ref { get; set; } = "";
        public RefKind RefKind { get; set; }
        public string Title { get; set; } = "";
        public string PlainSummary { get; set; } = "";
        public System.Guid SourceDocumentId { get; set; }
        public string SourceDocFile { get; set; } = "";
        public string SourceVersion { get; set; } = "";
        /// <summary>
        /// AnchorPage is optional. A new record starts with AnchorApproximate true and
        /// AnchorVerified false.
        /// </summary>
        public int? AnchorPage { get; set; }
        public bool AnchorVerified { get; set; }
        public string AnchorFile { get; set; } = "";
        public string AnchorLines { get; set; } = "";
        public bool AnchorApproximate { get; set; } = true;
        public DomainPart Domain { get; set; }
        public string WordingExcerpt { get; set; } = "";
        /// <summary>
        /// InterpretationFlagsJson and ExtraJson hold JSON text, defaulting to an empty array and
        /// an empty object.
        /// </summary>
        public string InterpretationFlagsJson { get; set; } = "[]";
        public ApplicabilityHint ApplicabilityHint { get; set; }
        public bool LettersVerified { get; set; }
        public string Priority { get; set; } = "";
        public string ExtraJson { get; set; } = "{}";
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public System.Collections.Generic.List<RequirementEvidenceExample> EvidenceExamples { get; set; } = new();
    }

    /// <summary>
    /// One example text for a requirement, marked mandatory or not, and joined back to it by
    /// RequirementId.
    /// </summary>
    public class RequirementEvidenceExample
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public System.Guid RequirementId { get; set; }
        public string Text { get; set; } = "";
        public bool Mandatory { get; set; }
    }
}
