using DalviZa.Domain.Entities;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Side-by-side extracted-text comparison of two source documents. Both
/// documents' full text comes from <see cref="DocumentTextIndex"/> —
/// <c>doctext</c>-cached, so a document already extracted is not
/// re-extracted on repeat diffs. Pure logic (no UI), so it is testable
/// headlessly; the dialog is a thin view over the result.
/// </summary>
public static class SourceCompare
{
    /// <summary>
    /// Caps the output list, not the count: changes beyond the cap are still counted in the
    /// headline but not listed.
    /// </summary>
    private const int DiffLineCap = 400;

    /// <summary>
    /// A headline plus a capped diff body for two text blobs. Changed lines
    /// are prefixed "- " (removed from A) or "+ " (added in B); unchanged
    /// stretches show as a "context continues" marker.
    /// </summary>
    public static (string Headline, List<string> Lines) Diff(
        string titleA, string textA, string titleB, string textB)
    {
        // Null text is treated as empty, so a missing side reads as every line added or removed.
        var model = InlineDiffBuilder.Instance.BuildDiffModel(textA ?? "", textB ?? "", ignoreWhitespace: true);
        var lines = new List<string>();
        int changes = 0;
        foreach (var p in model.Lines)
        {
            string prefix = p.Type switch
            {
                ChangeType.Unchanged => "  ",
                ChangeType.Deleted => "- ",
                ChangeType.Inserted => "+ ",
                _ => "? "
            };
            // Every change increments the count, even past the cap, so the headline total stays
            // exact.
            if (p.Type is ChangeType.Deleted or ChangeType.Inserted)
            {
                changes++;
                if (lines.Count < DiffLineCap)
                    lines.Add(prefix + p.Text);
            }
            else if (lines.Count < DiffLineCap && lines.Count > 0
                     && !lines[^1].StartsWith("…")
                     && p.Text.Trim().Length > 0 && lines.Count % 12 == 0)
            {
                lines.Add("… context continues unchanged …");
            }
        }
        string headline = $"{titleA} → {titleB}: {changes} differing line(s) " +
                          "(+ added in B, - removed from A; whitespace-only differences ignored)";
        return (headline, lines);
    }

    /// <summary>
    /// Diffs the full extracted text of two catalogued source documents,
    /// extracting any document not yet cached. A document whose text is still
    /// unavailable yields <c>Ready == false</c> with the reason.
    /// </summary>
    public static (bool Ready, string Reason, string Headline, List<string> Lines) DiffDocuments(
        DocumentTextIndex textIndex, SourceDocument a, SourceDocument b)
    {
        var textA = GetText(textIndex, a);
        var textB = GetText(textIndex, b);
        // Only the first missing document is named; when both are missing the reason names A.
        if (textA is null || textB is null)
            return (false, $"Extract full text for both documents first (missing: " +
                           $"{(textA is null ? a.DisplayName : b.DisplayName)})", "", []);
        var (headline, lines) = Diff(a.DisplayName, textA, b.DisplayName, textB);
        return (true, "", headline, lines);
    }

    private static string? GetText(DocumentTextIndex textIndex, SourceDocument d)
    {
        // An uncached document is extracted first; a failed extraction reports the text as
        // unavailable.
        if (!textIndex.IsCached(d.Sha256Hex))
        {
            var (ok, _, _) = textIndex.Extract(d.Id);
            if (!ok) return null;
        }
        // DocumentTextIndex caches extracts as cacheRoot/doctext-<shaprefix>.txt;
        // the file is read directly rather than re-extracting.
        var path = Path.Combine(textIndex.CacheRootSnapshot,
            "doctext-" + d.Sha256Hex[..Math.Min(24, d.Sha256Hex.Length)] + ".txt");
        // Null here also covers an extract that reported success but wrote no file.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
