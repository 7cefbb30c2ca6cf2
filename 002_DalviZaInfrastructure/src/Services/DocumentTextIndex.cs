using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Storage;
using UglyToad.PdfPig;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Full-text indexing of managed source documents: the text of every PDF page is extracted,
/// cached by the document's sha256 and fed to the §12 search index. Image files are skipped.
/// Nothing here changes the corpus hash; re-run on demand when a document is refreshed.
/// </summary>
public sealed class DocumentTextIndex
{
    private readonly FenvarexDbContext _db;
    private readonly AttachmentStore _store;
    private readonly ICorpusIndexer _indexer;
    private readonly string _cacheRoot;

    /// <summary>Token-boundary normalisation: digit/letter and lower/upper case joins.</summary>
    private static readonly Regex TokenBoundaryRegex = new(
        "(?<=[0-9])(?=[A-Za-z])|(?<=[A-Za-z])(?=[0-9])|(?<=[a-z])(?=[A-Z])",
        RegexOptions.Compiled);

    public DocumentTextIndex(FenvarexDbContext db, AttachmentStore store, ICorpusIndexer indexer, string cacheRoot)
    {
        _db = db;
        _store = store;
        _indexer = indexer;
        _cacheRoot = cacheRoot;
    }

    /// <summary>Extracted-text cache, addressed by the document's own sha256.</summary>
    private string CachePathFor(string sha256Hex) =>
        Path.Combine(_cacheRoot, "doctext-" + sha256Hex[..Math.Min(24, sha256Hex.Length)] + ".txt");

    /// <summary>Where the extraction cache lives.</summary>
    public string CacheRootSnapshot => _cacheRoot;

    /// <summary>Whether this document already has cached extracted text.</summary>
    public bool IsCached(string sha256Hex) => sha256Hex.Length > 0 && File.Exists(CachePathFor(sha256Hex));

    /// <summary>Extract a document's text, cache it by sha256, and index it.</summary>
    public (bool Ok, int Pages, string Error) Extract(Guid documentId)
    {
        var doc = _db.SourceDocuments.AsNoTracking().FirstOrDefault(x => x.Id == documentId);
        if (doc == null) return (false, 0, "source document not found");
        // Only .png files are rejected here; any other non-PDF file reaches PdfDocument.Open, and
        // its failure comes back as the error message.
        if (string.Equals(Path.GetExtension(doc.FileName), ".png", StringComparison.OrdinalIgnoreCase))
            return (false, 0, "image files carry no searchable text (Decision-tree.png)");

        var abs = _store.AbsolutePath(doc.StoredRelativePath);
        if (!File.Exists(abs)) return (false, 0, "managed file missing: " + doc.StoredRelativePath);

        try
        {
            using var pdf = PdfDocument.Open(abs);
            var pages = pdf.NumberOfPages;
            var sb = new System.Text.StringBuilder();
            // Header line so the document name + role are findable by term too.
            sb.Append(doc.DisplayName).Append(' ').Append(doc.FileName).Append(' ')
              .Append(doc.Role).Append(' ').Append(doc.SourceVersion).Append(' ').AppendLine(doc.ProvenanceNote);
            foreach (var page in pdf.GetPages())
            {
                var t = page.Text;
                if (!string.IsNullOrWhiteSpace(t)) sb.AppendLine(t);
            }
            // Insert token boundaries between digits, letters and case changes so words the
            // extracted text runs together still split into searchable terms.
            var text = TokenBoundaryRegex.Replace(sb.ToString(), " ");
            Directory.CreateDirectory(_cacheRoot);
            // The cache is written before indexing, so a failure in the indexer still leaves the
            // cache file in place, while the result reports the error.
            File.WriteAllText(CachePathFor(doc.Sha256Hex), text);
            _indexer.IndexDocumentText(doc.Id, doc.DisplayName, text);
            return (true, pages, "");
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    /// <summary>(Re-)index every document that already has cached extracted text (cheap; no PDF work).</summary>
    public int ReindexCached()
    {
        var n = 0;
        foreach (var doc in _db.SourceDocuments.AsNoTracking())
        {
            // An empty hash counts as not cached, so documents without a hash are skipped.
            if (!IsCached(doc.Sha256Hex))
                continue;
            var text = File.ReadAllText(CachePathFor(doc.Sha256Hex));
            _indexer.IndexDocumentText(doc.Id, doc.DisplayName, text);
            n++;
        }
        return n;
    }
}
