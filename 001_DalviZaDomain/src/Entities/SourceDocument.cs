/*
 * Records an imported source document: display name, file name, role, version, origin path and
 * stored path, size, SHA-256 hex, provenance note, retrieval-date text, pack version and import
 * time.
 */
namespace DalviZa.Domain.Entities
{
    public class SourceDocument
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string DisplayName { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Role { get; set; } = "";
        public string SourceVersion { get; set; } = "";
        public string OriginPath { get; set; } = "";
        public string StoredRelativePath { get; set; } = "";
        public long FileBytes { get; set; }
        public string Sha256Hex { get; set; } = "";
        public string ProvenanceNote { get; set; } = "";
        public string RetrievedDate { get; set; } = "";
        public string PackVersion { get; set; } = "";
        public System.DateTime ImportedAtUtc { get; set; } = System.DateTime.UtcNow;
    }
}
