/*
 * Holds the stored state of a Folio run: a batch with its folders, counts, timestamps and the user
 * who started it, and a list of per-file items. Structured data lives in JSON text fields whose
 * defaults are "[]" or "{}", so a new row is readable before anything is written to them.
 */
using System.Text.Json;

namespace DalviZa.Domain.Entities;

/// <summary>One Folio scan-and-organise run over a staff-selected folder.</summary>
public class FolioBatch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// New batches start in Scanning.
    /// </summary>
    public FolioBatchState State { get; set; } = FolioBatchState.Scanning;
    public string SourceDirectory { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    public int ScannedCount { get; set; }
    public int SkippedCount { get; set; }
    public string ScanErrorsJson { get; set; } = "[]";
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null until the run's end is recorded; StartedAtUtc is taken in UTC when the object is built.
    /// </summary>
    public DateTime? FinishedAtUtc { get; set; }
    public string ModeDescription { get; set; } = "";
    public string SettingsJson { get; set; } = "{}";
    public string ManifestRelativePath { get; set; } = "";
    public Guid CreatedByUserId { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so items can be added straight away.
    /// </summary>
    public List<FolioItem> Items { get; set; } = new();
}

/// <summary>One source file inside a Folio batch.</summary>
public class FolioItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BatchId { get; set; }
    public string SourceRelativePath { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string MimeType { get; set; } = "";
    public long FileBytes { get; set; }
    public int PageCount { get; set; }
    /// <summary>
    /// Every item starts as Pending.
    /// </summary>
    public FolioItemState State { get; set; } = FolioItemState.Pending;
    public string ParserUsed { get; set; } = "";
    public string TextCacheRelative { get; set; } = "";
    public string ProposalsJson { get; set; } = "[]";
    public string ApprovedJson { get; set; } = "[]";
    /// <summary>
    /// The id and the navigation are both nullable, so an item can exist with no linked evidence.
    /// </summary>
    public Guid? EvidenceItemId { get; set; }
    public EvidenceItem? EvidenceItem { get; set; }
    public string DestinationClonesJson { get; set; } = "[]";
    public string ErrorText { get; set; } = "";
    public string SensitiveReasonsJson { get; set; } = "[]";
    /// <summary>
    /// "{}" is what FolioExpiryGuess.ToJson writes when there is no date, and
    /// FolioExpiryGuess.FromJson reads "{}" back as null.
    /// </summary>
    public string ExpiryJson { get; set; } = "{}";
    public DateTime AddedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? PublishedAtUtc { get; set; }
}
