/*
 * Turns a file into page-by-page text. The path is chosen by MIME type and extension: images go
 * straight to OCR, .docx files are read from their XML, and anything else is opened as a PDF with
 * PdfPig. A PDF whose average text per page is below a threshold is treated as scanned and sent to
 * OCR instead. Each path saves its result as JSON in a cache file named from a hash prefix and a
 * parser name, and checks that file first on later calls. Unreadable files come back as an
 * Extraction with Ok false and an error message, not as an exception.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using UglyToad.PdfPig;
using Path = System.IO.Path;

namespace DalviZa.Infrastructure.ProcessSort;

public sealed class FolioExtractor
{
    /// <summary>
    /// Average trimmed characters per page below which a PDF counts as scanned. For example, pages
    /// of 10, 20 and 50 chars average 26, which is under 30, so the PDF goes to OCR.
    /// </summary>
    public const int ScannedTextThresholdCharsPerPage = 30;

    private readonly string cacheRoot;
    private readonly FolioOcrEngine? ocr;

    public FolioExtractor(string cacheRoot, FolioOcrEngine? ocr = null) { this.cacheRoot = cacheRoot; this.ocr = ocr; }

    /// <summary>
    /// Only the first 24 hash characters are used, or the whole hash if it is shorter. The parser
    /// name keeps PDF, DOCX and OCR results for the same file in separate cache files.
    /// </summary>
    public string CachePathFor(string sha256, string parser) => Path.Combine(cacheRoot, $"folio-{sha256[..Math.Min(24, sha256.Length)]}-{parser}.json");

    public bool IsCached(string sha256, string parser) => File.Exists(CachePathFor(sha256, parser));

    public Extraction Extract(string fullPath, string sha256, string mimeType, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        // Image detection runs before the DOCX check, and either a matching MIME type or a
        // matching extension is enough.
        if (mimeType is "image/png" or "image/jpeg" || ext is ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff")
            return ExtractViaOcr(fullPath, sha256, ct);
        if (ext == ".docx" || mimeType == "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            return ExtractDocx(fullPath, sha256);

        if (IsCached(sha256, "pdfpig"))
        {
            var cached = JsonSerializer.Deserialize<Extraction>(File.ReadAllText(CachePathFor(sha256, "pdfpig")));
            // A cached result still flagged NeedsOcr is ignored and the PDF is read again. A
            // scanned PDF's OCR result is also stored under the pdfpig name, so a successful OCR
            // result is reused here.
            if (cached is not null && !cached.NeedsOcr) return cached;
        }

        try
        {
            using var doc = PdfDocument.Open(fullPath);
            var pages = new List<Page>();
            var n = 0;
            foreach (var page in doc.GetPages())
            {
                ct.ThrowIfCancellationRequested();
                n++;
                // Line breaks become spaces before trimming, so Chars is the length of the page as
                // one line. A page of only whitespace counts 0.
                var t = (page.Text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                pages.Add(new Page(n, t.Length, t));
            }
            // A PDF with no pages averages 0 and so goes to OCR. The cast truncates, so an average
            // of 29.9 becomes 29.
            var avg = pages.Count == 0 ? 0 : (int)pages.Average(p => p.Chars);
            var extraction = avg < ScannedTextThresholdCharsPerPage
                ? ExtractViaOcr(fullPath, sha256, ct)
                : new Extraction(fullPath, sha256, "pdfpig", false, true, "", pages.Count, pages);
            Directory.CreateDirectory(cacheRoot);
            // This runs whatever the outcome, so a failed or routed OCR result is also written
            // under the pdfpig key.
            File.WriteAllText(CachePathFor(sha256, "pdfpig"), JsonSerializer.Serialize(extraction));
            return extraction;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through rather than reported. Nothing is cached on this path, so
            // the next call tries again.
            return new Extraction(fullPath, sha256, "pdfpig", false, false, $"PDF unreadable: {ex.Message}", 0, new List<Page>());
        }
    }

    private Extraction ExtractViaOcr(string fullPath, string sha256, CancellationToken ct)
    {
        // With no engine, a route marker is returned with NeedsOcr and Ok both true, and nothing
        // is cached.
        if (ocr is null)
            return RouteToOcr(fullPath, sha256, "no-helper", "the Apple Vision OCR helper is not installed on this machine");

        if (IsCached(sha256, ocr.EngineKeyName))
        {
            var cached = JsonSerializer.Deserialize<Extraction>(File.ReadAllText(CachePathFor(sha256, ocr.EngineKeyName)));
            if (cached is not null) return cached;
        }

        var isPdf = Path.GetExtension(fullPath).ToLowerInvariant() == ".pdf";
        var result = isPdf ? OcrPdf(fullPath, sha256, ct) : OcrImage(fullPath, sha256, ct);
        // Only successes and timeouts are cached. Because any non-null cached result is returned
        // above, a timed-out file is not retried, while other failures are.
        if (result.Ok || result.Error.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(cacheRoot);
            File.WriteAllText(CachePathFor(sha256, ocr!.EngineKeyName), JsonSerializer.Serialize(result));
        }
        return result;
    }

    private Extraction OcrImage(string fullPath, string sha256, CancellationToken ct)
    {
        var r = ocr!.Ocr(fullPath, ct: ct);
        if (!r.Ok)
            return new Extraction(fullPath, sha256, ParserLabel(r), true, false, $"OCR: {r.Error}", 0, new List<Page>());
        // PageCount is fixed at 1 even when the OCR result lists several pages.
        return new Extraction(fullPath, sha256, ParserLabel(r), false, true, "", 1, r.Pages.Select(p => new Page(p.Page, p.Text.Length, p.Text)).ToList());
    }

    private string ParserLabel(FolioOcr.OcrResult res)
    {
        // Falls back to the engine key when OCR failed or gave no identifier. Otherwise the label
        // is cut at the first " (", so "Engine 2 (build x)" becomes "Engine 2".
        if (!res.Ok || string.IsNullOrWhiteSpace(res.EngineIdentifier)) return ocr!.EngineKeyName;
        var id = res.EngineIdentifier.Trim();
        var parenIdx = id.IndexOf(" (", StringComparison.Ordinal);
        return parenIdx > 0 ? id[..parenIdx] : id;
    }

    private Extraction ToExtraction(FolioOcr.OcrResult r, string fullPath, string sha256) =>
        new(fullPath, sha256, ParserLabel(r), false, true, "", r.PageCount, r.Pages.Select(p => new Page(p.Page, p.Text.Length, p.Text)).ToList());

    private Extraction OcrPdf(string fullPath, string sha256, CancellationToken ct)
    {
        int? pdfPages = null;
        // The page count is read only to check the OCR result. If it cannot be read it stays null
        // and the check is skipped.
        try { using var doc = PdfDocument.Open(fullPath); pdfPages = doc.NumberOfPages; } catch { /* unreadable PDF — OCR still attempted */ }
        var r = ocr!.Ocr(fullPath, ct: ct);
        if (!r.Ok)
            return new Extraction(fullPath, sha256, ParserLabel(r), true, false, $"OCR: {r.Error}", pdfPages ?? 0, new List<Page>());
        // On a mismatch the result has no pages, Ok is false and NeedsOcr is true. Its error text
        // lacks "timed out", so it is not cached.
        if (pdfPages is null || pdfPages == r.PageCount)
            return ToExtraction(r, fullPath, sha256);
        return new Extraction(fullPath, sha256, ParserLabel(r), true, false,
            $"OCR produced {r.PageCount} pages, PDF has {pdfPages}.", pdfPages.Value, new List<Page>());
    }

    private static Extraction RouteToOcr(string fullPath, string sha256, string kind, string reason = "") =>
        new(fullPath, sha256, $"route-{kind}", true, true, reason, 0, new List<Page>());

    // .docx: read the text from the XML inside the zip.
    private Extraction ExtractDocx(string fullPath, string sha256)
    {
        const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        if (IsCached(sha256, "docx-openxml"))
        {
            var cached = JsonSerializer.Deserialize<Extraction>(File.ReadAllText(CachePathFor(sha256, "docx-openxml")));
            // A cached result is reused only if Ok; failures are never written by this method.
            if (cached is not null && cached.Ok) return cached;
        }

        try
        {
            using var zip = ZipFile.OpenRead(fullPath);
            var entry = zip.GetEntry("word/document.xml");
            if (entry is null) return new Extraction(fullPath, sha256, "docx-openxml", false, false, "Not a readable Word document (no word/document.xml).", 0, new List<Page>());

            using var stream = entry.Open();
            var ns = XNamespace.Get(w);
            var doc = XDocument.Load(stream);
            var sb = new System.Text.StringBuilder();
            // Each paragraph's text runs are joined with no separator. Empty paragraphs are
            // dropped, and each remaining paragraph becomes one line.
            foreach (var para in doc.Root!.Descendants(ns + "p"))
            {
                var line = string.Concat(para.Descendants(ns + "t").Select(t => t.Value)).Trim();
                if (line.Length > 0) sb.AppendLine(line);
            }
            var text = sb.ToString().Trim();
            if (text.Length == 0) return new Extraction(fullPath, sha256, "docx-openxml", false, false, "DOCX has no readable body text.", 0, new List<Page>());

            // The whole document is stored as a single page.
            var extraction = new Extraction(fullPath, sha256, "docx-openxml", false, true, "", 1, new List<Page> { new(1, text.Length, text) });
            Directory.CreateDirectory(cacheRoot);
            File.WriteAllText(CachePathFor(sha256, "docx-openxml"), JsonSerializer.Serialize(extraction));
            return extraction;
        }
        catch (Exception ex) { return new Extraction(fullPath, sha256, "docx-openxml", false, false, $"DOCX unreadable: {ex.Message}", 0, new List<Page>()); }
    }

    public sealed record Page(int Number, int Chars, string Text);

    /// <summary>
    /// FullText is excluded from JSON, so the cache holds only the pages and the text is rebuilt,
    /// joined with newlines, when read.
    /// </summary>
    public sealed record Extraction(string Path_, string Sha256, string Parser, bool NeedsOcr, bool Ok, string Error, int PageCount, List<Page> Pages)
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string FullText => string.Join("\n", Pages.Select(p => p.Text));
    }
}
