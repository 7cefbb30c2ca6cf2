/*
 * Describes one stored evidence file: title, kind, file name, MIME type, stored path, size and
 * SHA-256 text, creator, and fields for review, validity, supersession and patient data.
 */
namespace DalviZa.Domain.Entities
{
    public class EvidenceItem
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Title { get; set; } = "";
        public EvidenceKind Kind { get; set; }
        public string FileName { get; set; } = "";
        public string MimeType { get; set; } = "";
        public string StoredRelativePath { get; set; } = "";
        public long FileBytes { get; set; }
        public string Sha256 { get; set; } = "";
        public System.Guid CreatedByUserId { get; set; }
        public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;
        /// <summary>
        /// The review outcome is ReviewState together with an optional reviewer, time and note; the
        /// nullable ones stay null until they are set.
        /// </summary>
        public EvidenceReviewState ReviewState { get; set; }
        public System.Guid? ReviewerUserId { get; set; }
        public System.DateTime? ReviewedAtUtc { get; set; }
        public string ReviewNote { get; set; } = "";
        /// <summary>
        /// Either end of the validity window may be null. ExpiresHintText holds free text next to
        /// the dates rather than a parsed date.
        /// </summary>
        public System.DateOnly? EffectiveFrom { get; set; }
        public System.DateOnly? EffectiveTo { get; set; }
        public string ExpiresHintText { get; set; } = "";
        /// <summary>
        /// Holds another item's Id when set, and is null by default.
        /// </summary>
        public System.Guid? SupersededById { get; set; }
        public string SupersededReason { get; set; } = "";
        public bool ContainsPatientData { get; set; }
        public string PatientDataAttestation { get; set; } = "";
    }
}
