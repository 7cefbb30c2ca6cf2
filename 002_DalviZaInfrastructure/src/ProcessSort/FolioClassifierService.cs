/*
 * Defines positional records for a manifest: one batch carries its source and output directories,
 * a mode description and a list of per-file items, with its timestamp stored as text.
 */
namespace DalviZa.Infrastructure.ProcessSort;

public sealed record FolioManifestBatch(
    string GeneratedAtUtc,
    Guid BatchId,
    string SourceDirectory,
    string OutputDirectory,
    string ModeDescription,
    List<FolioManifestItem> Items);

/// <summary>
/// ManagedEvidenceId is nullable, so an item may lack one; proposed, approved and published paths
/// are kept in separate lists, which stay mutable despite the record.
/// </summary>
public sealed record FolioManifestItem(
    string OriginalRelativePath,
    string SourceSha256,
    Guid? ManagedEvidenceId,
    string ParserModel,
    string ModelVersion,
    string ReviewState,
    List<string> ProposedDestinations,
    List<string> ApprovedDestinations,
    List<string> PublishedPaths,
    List<string> SensitiveReasons,
    string ProcessingError);
