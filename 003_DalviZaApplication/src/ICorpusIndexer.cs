namespace DalviZa.Application;

/// <summary>
/// Maintains the full-text index of human-reviewable text.
/// </summary>
public interface ICorpusIndexer
{
    /// <summary>
    /// Prepares the full-text index without rebuilding it. Only its name is shown here, so this
    /// sets no rule on its cost or on whether existing entries are kept.
    /// </summary>
    void EnsureIndex();

    /// <summary>Re-creates the entire index.</summary>
    int RebuildIndex();

    /// <summary>Adds a single piece of evidence to the index (or refreshes its entry).</summary>
    void IndexEvidence(Guid evidenceId);

    /// <summary>Removes any index entry pointing at the given id.</summary>
    void RetireIndexEntry(Guid targetId);

    /// <summary>Indexes a document by its already-extracted text (caller supplies the text and display name).</summary>
    void IndexDocumentText(Guid documentId, string displayName, string text);
}
