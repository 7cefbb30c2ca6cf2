/*
 * Keeps an SQLite fts5 table named search_index in step with requirement, evidence,
 * source-document and interpretation-issue rows, and answers text searches against it.
 * RebuildIndex empties the table and refills it row by row through IndexRow. IndexEvidence,
 * IndexDocumentText and RetireIndexEntry each replace or drop rows by the target column, which
 * holds the entity Guid as a string. Query tries a quoted fts5 MATCH ranked by bm25 and falls back
 * to substring and LIKE scans when fts5 throws or finds nothing. Both paths take requirement
 * titles from the seed display-title map. Writes use the DbContext's connection, opening it when
 * needed; nothing here closes it.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Full-text search over a contentless SQLite fts5 index (§12). The index is rebuilt from the
/// normalized tables after import so it never drifts from the ground truth.
/// </summary>
public sealed class CorpusSearch : ICorpusIndexer
{
    private readonly FenvarexDbContext _db;

    public CorpusSearch(FenvarexDbContext db)
    {
        _db = db;
    }

    public void EnsureIndex()
    {
        // IF NOT EXISTS lets every rebuild call this. Columns marked UNINDEXED are stored but not
        // searched, so MATCH only looks at ref, title and body.
        _db.Database.ExecuteSqlRaw(
            """
            CREATE VIRTUAL TABLE IF NOT EXISTS search_index USING fts5(
                kind UNINDEXED, ref, title, body, meta UNINDEXED, target UNINDEXED)
            """);
    }

    /// <summary>Rebuild the whole index from the normalized tables.</summary>
    public int RebuildIndex()
    {
        EnsureIndex();
        // Every row is removed, including full-text rows written by IndexDocumentText. After a
        // rebuild, source documents carry only their metadata body until their text is indexed
        // again.
        _db.Database.ExecuteSqlRaw("DELETE FROM search_index");
        var count = 0;

        // Include loads the evidence examples so their text joins the body. The kind stored is the
        // RefKind name, which is the set IsRequirementKind recognises.
        foreach (var r in _db.Requirements.AsNoTracking().Include(x => x.EvidenceExamples))
        {
            var body = string.Join(' ', [r.Title, r.PlainSummary, r.WordingExcerpt,
                string.Join(' ', r.EvidenceExamples.Select(e => e.Text))]);
            // For example, if AnchorPage is 12 and the version is "v2", the meta ends in " · v2 ·
            // PDF p12".
            IndexRow(r.RefKind.ToString(), r.Ref, r.Title, body, MetaRequirement(r), r.Id);
            count++;
        }
        foreach (var e in _db.EvidenceItems.AsNoTracking())
        {
            // Evidence and source rows get an empty ref, so QueryFts shows their title alone.
            IndexRow("Evidence", "", e.Title,
                string.Join(' ', e.Title, e.FileName, e.ReviewState, e.Kind),
                $"evidence · {e.FileName} · review {e.ReviewState}", e.Id);
            count++;
        }
        foreach (var d in _db.SourceDocuments.AsNoTracking())
        {
            IndexRow("Source", "", d.DisplayName,
                string.Join(' ', d.DisplayName, d.FileName, d.Role, d.SourceVersion, d.ProvenanceNote),
                $"source document · {d.Role} · {d.SourceVersion}", d.Id);
            count++;
        }
        foreach (var i in _db.InterpretationIssues.AsNoTracking())
        {
            IndexRow("Issue", i.Key, i.Title,
                string.Join(' ', i.Title, i.ConservativePlanning, i.Status),
                $"interpretation issue · {i.Status}", i.Id);
            count++;
        }
        return count;
    }

    private static string MetaRequirement(Requirement r)
    {
        // A page number wins over line anchors. Approximate lines are shown only when the lines
        // text is non-empty; otherwise there is no location suffix.
        var where = r.AnchorPage is int p ? $" · PDF p{p}"
            : r.AnchorApproximate && r.AnchorLines != "" ? $" · approx. lines {r.AnchorLines}" : "";
        return $"{EnumTitle(r.RefKind)} · {r.SourceDocFile} · {r.SourceVersion}{where}";
    }

    /// <summary>
    /// Any RefKind not listed falls back to its enum name.
    /// </summary>
    private static string EnumTitle(RefKind k) => k switch
    {
        RefKind.Std => "Standard",
        RefKind.Uag => "UAG section",
        RefKind.UagKeyTask => "UAG key task",
        RefKind.Rule => "Program rule",
        RefKind.Tc => "Terms & conditions",
        RefKind.Policy => "Policy",
        RefKind.Obligation => "Obligation",
        RefKind.Hitlist => "Readiness hitlist",
        RefKind.Surveillance => "Remote assessment item",
        _ => k.ToString()
    };

    private void IndexRow(string kind, string req, string title, string body, string meta, Guid target)
    {
        // The command uses the context's own connection. If there is no connection, the row is
        // silently skipped.
        using var cmd = _db.Database.GetDbConnection().CreateCommand();
        if (cmd.Connection == null) return;
        cmd.CommandText = "INSERT INTO search_index (kind, ref, title, body, meta, target) VALUES (@k, @r, @t, @b, @m, @g)";
        AddParam(cmd, "@k", kind);
        AddParam(cmd, "@r", req);
        AddParam(cmd, "@t", title);
        AddParam(cmd, "@b", body);
        AddParam(cmd, "@m", meta);
        // The Guid is stored as its string form, so the DELETE … WHERE target = {0} statements,
        // which also pass ToString(), match it exactly.
        AddParam(cmd, "@g", target.ToString());
        if (cmd.Connection.State != System.Data.ConnectionState.Open) cmd.Connection.Open();
        cmd.ExecuteNonQuery();
    }

    private static void AddParam(System.Data.Common.DbCommand cmd, string name, string value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Re-index a single evidence item, replacing any earlier index row for it.
    /// </summary>
    public void IndexEvidence(Guid evidenceId)
    {
        var e = _db.EvidenceItems.AsNoTracking().FirstOrDefault(x => x.Id == evidenceId);
        // If the evidence item no longer exists, the method returns without deleting its old index
        // row. RetireIndexEntry is what removes it.
        if (e == null) return;
        // The {0} placeholder is sent as a parameter by ExecuteSqlRaw, not pasted into the SQL.
        _db.Database.ExecuteSqlRaw("DELETE FROM search_index WHERE target = {0}", evidenceId.ToString());
        IndexRow("Evidence", "", e.Title,
            string.Join(' ', e.Title, e.FileName, e.ReviewState, e.Kind),
            $"evidence · {e.FileName} · review {e.ReviewState}", e.Id);
    }

    public void RetireIndexEntry(Guid targetId) =>
        _db.Database.ExecuteSqlRaw("DELETE FROM search_index WHERE target = {0}", targetId.ToString());

    /// <summary>Index the full text of any source document alongside its notes.</summary>
    public void IndexDocumentText(Guid documentId, string displayName, string text)
    {
        // This also drops the metadata row from RebuildIndex, so the document ends up with exactly
        // one row, holding the full text.
        _db.Database.ExecuteSqlRaw("DELETE FROM search_index WHERE target = {0}", documentId.ToString());
        IndexRow("Source", "", displayName, text, "source document · full text indexed", documentId);
    }

    /// <summary>Search the corpus; FTS5 first, falling back to LIKE if fts5 fails or finds nothing.</summary>
    public List<SearchResultRow> Query(string text, int cap = 40, bool hidePatientDataEvidence = false)
    {
        text = text.Trim();
        // Text is trimmed first. For example, " a " becomes "a", has length 1, and returns an
        // empty list.
        if (text.Length < 2) return [];

        var match = BuildFtsQuery(text);
        // Human titles come from the provenance seed, not parsed labels.
        var requirements = _db.Requirements.AsNoTracking().ToList();
        // Requirements and titles are loaded once here and shared by both the fts5 path and the
        // LIKE path.
        var titles = DisplayTitles(requirements);
        var rows = new List<SearchResultRow>();
        try
        {
            rows = QueryFts(match, cap, titles, requirements);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // A malformed MATCH expression or a missing search_index table lands here. The empty
            // result then triggers the LIKE fallback.
            rows = [];
        }
        if (rows.Count == 0)
            rows = QueryLike(text, cap, titles, requirements);

        // A search result must never reveal patient-data evidence while hide-patient-data mode is on.
        if (hidePatientDataEvidence)
            rows = rows.Where(r => r.Kind != "Evidence"
                || !_db.EvidenceItems.AsNoTracking().Any(e => e.Id == r.Id && e.ContainsPatientData)).ToList();

        return rows;
    }

    /// <summary>The normative display title per requirement id (seed provenance map).</summary>
    private static Dictionary<Guid, string> DisplayTitles(IReadOnlyList<Requirement> requirements)
        => Seed.DisplayTitleSources.ResolveAll(requirements)
            .ToDictionary(t => Guid.Parse(t.Id), t => t.Title);

    private static SearchResultRow EnrichLabel(
        SearchResultRow r,
        Requirement req,
        IReadOnlyDictionary<Guid, string> titles)
        => r with
        {
            Title = titles.TryGetValue(req.Id, out var title) ? title : req.Title,
            RefCode = req.Ref
        };

    /// <summary>
    /// These are the RefKind names written by RebuildIndex. LIKE-path rows carry EnumTitle labels
    /// such as "Standard" instead, and are built with their titles already set.
    /// </summary>
    private static bool IsRequirementKind(string kind) =>
        kind is "Std" or "Uag" or "UagKeyTask" or "Obligation" or "Rule" or "Tc" or "Policy"
            or "Hitlist" or "Surveillance";

    private static bool ContainsIgnoreCase(string? haystack, string needle) =>
        (haystack ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Quote each token (prefix-match the last) so punctuation in "SSD-021" or "589.76" can't break fts5.</summary>
    public static string BuildFtsQuery(string text)
    {
        // For example, SSD-021 589.76 becomes "SSD-021" AND "589.76"*. Quotes inside a token are
        // removed so the phrase quoting cannot be broken open.
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => "\"" + t.Replace("\"", "") + "\"")
            .ToList();
        // Query's length check means only whitespace-only input from other callers reaches this;
        // it returns an empty phrase.
        if (tokens.Count == 0) return "\"\"";
        tokens[^1] += "*";
        return string.Join(" AND ", tokens);
    }

    private List<SearchResultRow> QueryFts(
        string match,
        int cap,
        IReadOnlyDictionary<Guid, string> titles,
        IReadOnlyList<Requirement> requirements)
    {
        var rows = new List<SearchResultRow>();
        using var cmd = _db.Database.GetDbConnection().CreateCommand();
        if (cmd.Connection == null) return rows;
        if (cmd.Connection.State != System.Data.ConnectionState.Open) cmd.Connection.Open();
        // The snippet is taken from column 3 (body), with hits wrapped in [ ] and about 14 tokens
        // kept. bm25 weights title 10, ref 2 and body 1, and the unindexed columns 0. bm25 scores
        // lower for better matches, so ascending order puts the best first.
        cmd.CommandText = """
            SELECT kind, ref, title, snippet(search_index, 3, '[', ']', '…', 14), meta, target,
                   bm25(search_index, 0.0, 2.0, 10.0, 1.0, 0.0, 0.0) AS score
            FROM search_index WHERE search_index MATCH @q
            ORDER BY score LIMIT @cap
            """;
        var p1 = cmd.CreateParameter(); p1.ParameterName = "@q"; p1.Value = match; cmd.Parameters.Add(p1);
        var p2 = cmd.CreateParameter(); p2.ParameterName = "@cap"; p2.Value = cap; cmd.Parameters.Add(p2);
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            var kind = rdr.GetString(0);
            var req = rdr.GetString(1);
            var title = rdr.GetString(2);
            var snippet = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
            var meta = rdr.GetString(4);
            // A target that fails to parse leaves Guid.Empty, which no requirement in byId will
            // match.
            Guid.TryParse(rdr.GetString(5), out var target);
            // The label is "ref — title" when a ref exists, otherwise just the title.
            rows.Add(new SearchResultRow(kind, string.IsNullOrEmpty(req) ? title : req + " — " + title,
                snippet, target, meta, ""));
        }

        // Enrich requirement hits with their display label + ref code.
        var byId = requirements.ToDictionary(r => r.Id);
        // Only requirement kinds found in byId are changed. Their composed label is replaced by
        // the display title, and RefCode is filled in.
        rows = rows.Select(r => IsRequirementKind(r.Kind) && byId.TryGetValue(r.Id, out var req)
            ? EnrichLabel(r, req, titles)
            : r).ToList();
        return rows;
    }

    private List<SearchResultRow> QueryLike(
        string text,
        int cap,
        IReadOnlyDictionary<Guid, string> titles,
        IReadOnlyList<Requirement> requirements)
    {
        // % and _ are removed so user text cannot act as a LIKE wildcard. The surrounding % signs
        // turn the pattern into a contains test.
        var like = "%" + text.Replace("%", "").Replace("_", "") + "%";
        var rows = new List<SearchResultRow>();

        // Requirements are filtered in memory on the list already loaded, with a case-insensitive
        // Contains. They are ordered by kind then ref and capped at cap.
        rows.AddRange(requirements
            .Where(r => ContainsIgnoreCase(r.Title, text)
                || ContainsIgnoreCase(r.Ref, text)
                || ContainsIgnoreCase(r.PlainSummary, text)
                || ContainsIgnoreCase(r.WordingExcerpt, text)
                || (titles.TryGetValue(r.Id, out var t) && ContainsIgnoreCase(t, text)))
            .OrderBy(r => r.RefKind).ThenBy(r => r.Ref)
            .Take(cap)
            .Select(r => new SearchResultRow(EnumTitle(r.RefKind),
                titles.TryGetValue(r.Id, out var title) ? title : r.Title,
                Snippet(r.PlainSummary, r.WordingExcerpt, text),
                r.Id, MetaRequirement(r), r.Ref)));

        // Evidence and sources are each limited to cap / 2. For example, a cap of 40 allows 20 of
        // each, while a cap of 1 allows none.
        rows.AddRange(_db.EvidenceItems.AsNoTracking()
            .Where(e => EF.Functions.Like(e.Title, like) || EF.Functions.Like(e.FileName, like))
            .Take(cap / 2)
            .AsEnumerable()
            .Select(e => new SearchResultRow("Evidence", e.Title, $"{e.Kind} · {e.FileName}", e.Id,
                $"sha256 {e.Sha256[..Math.Min(12, e.Sha256.Length)]}… · review: {e.ReviewState}", "")));

        rows.AddRange(_db.SourceDocuments.AsNoTracking()
            .Where(d => EF.Functions.Like(d.DisplayName, like) || EF.Functions.Like(d.FileName, like))
            .Take(cap / 2)
            .AsEnumerable()
            .Select(d => new SearchResultRow("Source", d.DisplayName, $"{d.Role} · {d.SourceVersion}", d.Id,
                $"sha256 {d.Sha256Hex[..Math.Min(12, d.Sha256Hex.Length)]}…", "")));

        // Duplicates on (kind, id) keep their first occurrence, then the total is capped. With a
        // cap of 40, up to 80 candidates are cut to 40, and requirements come first.
        return rows
            .GroupBy(r => (r.Kind, r.Id))
            .Select(g => g.First())
            .Take(cap)
            .ToList();
    }

    private static string Snippet(string summary, string wording, string term)
    {
        // The summary is used unless it is blank, in which case the wording excerpt is used.
        var src = string.IsNullOrWhiteSpace(summary) ? wording : summary;
        var i = src.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        // If the term is missing or the text is 120 characters or shorter, the snippet comes from
        // the start. It is returned whole up to 140 characters, otherwise cut to 140 plus "…".
        if (i < 0 || src.Length <= 120)
            return src.Length <= 140 ? src : src[..140] + "…";
        // The window starts 40 characters before the hit. For example, a 300-character text with
        // the hit at 200 gives start 160 and length 120, returned as "…" + characters 160–279 +
        // "…".
        var start = Math.Max(0, i - 40);
        var len = Math.Min(120, src.Length - start);
        return (start > 0 ? "…" : "") + src.Substring(start, len) + (start + len < src.Length ? "…" : "");
    }
}
