/*
 * Imports seed content into the database through the EF Core context: requirements and their
 * evidence examples, interpretation issues, source documents, page anchors, and a separate set of
 * Surveillance requirements. ImportAll runs these steps in a fixed order. Requirements must exist
 * before page anchors can be attached to them. Requirement ids come either from a Guid in the seed
 * or from an MD5 hash of kind, source document and ref, so every re-run matches the same rows.
 * Most steps import only into an empty table; on later runs they return the current counts or
 * refresh text in place. Each step that changes data saves it and writes an audit entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Infrastructure.Seed;

/// <summary>
/// Controlled import of the FENVAREX content pack. The corpus, interpretation issues and
/// page anchors come from the <c>seed/*.json</c> files; the source documents from
/// seed/documents.json or, failing that, the pack's downloads/manifest.json.
/// </summary>
public class SeedImporter
{
    /// <summary>
    /// Context shared by every step. Each step calls SaveChanges itself, so each part of the import
    /// is saved on its own rather than in one shared transaction.
    /// </summary>
    private readonly FenvarexDbContext _db;
    /// <summary>
    /// Receives the bytes of each accepted source document. It also supplies the static signature
    /// check and the SHA-256 helper used before storing.
    /// </summary>
    private readonly AttachmentStore _store;
    /// <summary>
    /// Records a system entry for each import that changes data and for each document whose
    /// signature is rejected.
    /// </summary>
    private readonly AuditService _audit;
    private readonly string _repoRoot;

    /// <summary>
    /// Holds the injected collaborators and does no I/O, so constructing the importer has no effect
    /// until an Import method is called.
    /// </summary>
    public SeedImporter(FenvarexDbContext db, AttachmentStore store, AuditService audit, string repoRoot)
    { _db = db; _store = store; _audit = audit; _repoRoot = repoRoot; }

    private static Guid DeterministicId(string kind, string key)
    {
        // The key is lower-cased before hashing, so "Std:Doc.pdf:1.1" and "std:doc.pdf:1.1" give
        // the same id. The "dalviza:" prefix and the kind keep ids of different kinds apart
        // when they share a key. Changing any part of this string changes every derived id, and
        // existing rows would no longer match on re-import.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("dalviza:" + kind + ":" + key.ToLowerInvariant()));
        // MD5 yields exactly 16 bytes, so the whole digest becomes the Guid. The same kind and key
        // give the same id on every machine and run, which is what lets re-imports find existing
        // rows.
        return new Guid(bytes.Take(16).ToArray());
    }

    /// <summary>Settable by tests so they can point at a fixture pack without relying on the default lookup.</summary>
    public static string? PackRootOverride { get; set; }

    /// <summary>Pack root resolution order:
    /// 1. `FENVAREX_PACK_ROOT` env variable (highest priority — explicit),
    /// 2. <see cref="PackRootOverride"/> from tests,
    /// 3. walk up (at most 8 levels) from `AppContext.BaseDirectory` looking for `vendor/fenvarex-pack`,
    /// 4. `../Resources/fenvarex-pack` relative to `AppContext.BaseDirectory`,
    /// 5. `pack/fenvarex-pack` next to the running DLL — the legacy publish location.
    /// Returns null when none contains a real pack.</summary>
    private static string? ResolvePackRoot()
    {
        // An explicit path is accepted as long as the directory exists. Unlike the searched
        // locations, it does not have to contain website-scrape/downloads.
        var env = Environment.GetEnvironmentVariable("FENVAREX_PACK_ROOT");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
        // Checked only when the environment variable is unset, blank or points at a missing
        // directory.
        if (!string.IsNullOrWhiteSpace(PackRootOverride) && Directory.Exists(PackRootOverride)) return PackRootOverride;
        DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Depth 0 is the base directory itself, so at most eight directories are checked. The loop
        // also stops early when Parent becomes null at the filesystem root.
        for (int depth = 0; depth < 8 && dir != null; depth++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "vendor", "fenvarex-pack");
            // A candidate counts only if it holds website-scrape/downloads, so an empty vendor
            // folder does not end the search.
            if (Directory.Exists(Path.Combine(candidate, "website-scrape", "downloads"))) return candidate;
        }
        // GetFullPath resolves the ".." so the returned root is an absolute path without parent
        // segments.
        var res = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "fenvarex-pack"));
        if (Directory.Exists(Path.Combine(res, "website-scrape", "downloads"))) return res;
        var legacy = Path.Combine(AppContext.BaseDirectory, "pack", "fenvarex-pack");
        if (Directory.Exists(Path.Combine(legacy, "website-scrape", "downloads"))) return legacy;
        return null;
    }

    /// <summary>
    /// Re-resolves on every access, nothing is cached. A change to the environment variable or to
    /// PackRootOverride takes effect on the next call.
    /// </summary>
    private static string? PackRootValue => ResolvePackRoot();

    /// <summary>Public accessor for the resolved pack root.</summary>
    public static string? PackRoot() => PackRootValue;

    /// <summary>Full import transaction. Idempotent: re-running adds nothing that
    /// already exists.</summary>
    public (int Requirements, int Evidence, int Flags, int Docs) ImportAll(CancellationToken ct = default)
    {
        // Requirements go first because ImportPageAnchors only updates rows that already exist.
        var (reqCount, evCount) = ImportRequirements(ct);
        var flags = ImportIssues(ct);
        var docs = ImportDocuments(ct);
        // The count of updated anchors is discarded; anchors are not part of the returned totals.
        ImportPageAnchors(ct);
        // Runs last and is given no cancellation token.
        var (survAdded, survEvidence) = ImportSurveillanceItems();
        // Requirement and evidence totals from the main corpus are added to the counts added by
        // the Surveillance step, so the first two values mix table totals with per-run additions.
        return (reqCount + survAdded, evCount + survEvidence, flags, docs);
    }

    /// <summary>Import the post-decision Surveillance (S2) entries from the remote
    /// self-assessment — authored interpretation, kept out of the PDF-derived seed.
    /// Entries already in the database (matched by sourceDoc:ref) only get their
    /// wording fields refreshed.</summary>
    private (int Added, int Refreshed) ImportSurveillanceItems()
    {
        // A missing file is not an error. The step returns (0, 0) without saving or auditing.
        var path = Path.Combine(_repoRoot, "seed", "remote-assessment.json");
        if (!File.Exists(path)) return (0, 0);
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        // The root must be an object with a "requirements" array; any other shape imports nothing.
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("requirements", out var reqs)
            || reqs.ValueKind != JsonValueKind.Array) return (0, 0);

        int added = 0, refreshed = 0, evAdded = 0;
        foreach (var r in reqs.EnumerateArray())
        {
            // Non-object array entries are skipped. For objects, GetProperty throws when refKind,
            // ref or sourceDoc is absent, so those three are required.
            if (r.ValueKind != JsonValueKind.Object) continue;
            // A null refKind counts as Surveillance. An unparsable one becomes the enum default
            // and is then skipped unless that default is Surveillance.
            var kind = ParseEnum<RefKind>(r.GetProperty("refKind").GetString() ?? "Surveillance");
            if (kind != RefKind.Surveillance) continue;
            var refCode = r.GetProperty("ref").GetString() ?? "";
            var sourceDoc = r.GetProperty("sourceDoc").GetString() ?? "";
            // Always uses the kind "Surveillance" plus "sourceDoc:ref". An entry with sourceDoc
            // "x.pdf" and ref "1.2" hashes "dalviza:Surveillance:x.pdf:1.2".
            var id = DeterministicId("Surveillance", sourceDoc + ":" + refCode);
            var title = S(r, "title");
            var summary = S(r, "summary");
            var wording = S(r, "wording");
            var priority = S(r, "priority");

            // IgnoreQueryFilters means a row hidden by a global filter is still found, so it is
            // updated rather than added a second time under the same id.
            var rq = _db.Requirements.IgnoreQueryFilters().Include(x => x.EvidenceExamples).FirstOrDefault(r2 => r2.Id == id);
            if (rq == null)
            {
                // New rows need a string sourceVersion, because GetProperty throws if it is
                // missing. The whole raw entry is kept in ExtraJson.
                rq = new Requirement
                {
                    Id = id, RefKind = kind, Ref = refCode, Title = title,
                    PlainSummary = summary, SourceDocFile = sourceDoc,
                    SourceVersion = r.GetProperty("sourceVersion").GetString() ?? "",
                    WordingExcerpt = wording,
                    Domain = ParseEnum<DomainPart>(r.TryGetProperty("domain", out var dm)
                        ? (dm.ValueKind == JsonValueKind.Number ? dm.GetInt32().ToString() : dm.GetString() ?? "Program") : "Program"),
                    ApplicabilityHint = ParseEnum<ApplicabilityHint>(r.TryGetProperty("applicabilityHint", out var ah) && ah.ValueKind == JsonValueKind.String ? ah.GetString() : "Unknown"),
                    AnchorFile = "", AnchorLines = "",
                    InterpretationFlagsJson = r.TryGetProperty("interpretationFlags", out var ifl) && ifl.ValueKind == JsonValueKind.Array ? JsonSerializer.Serialize(ifl) : "[]",
                    Priority = priority,
                    ExtraJson = JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = false }),
                };
                _db.Requirements.Add(rq); added++;
            }
            else if (rq.Title != title || rq.PlainSummary != summary || rq.WordingExcerpt != wording || rq.Priority != priority)
            {
                // Only these four fields are overwritten on later runs. Domain, applicability,
                // flags and ExtraJson keep the values from the first import.
                rq.Title = title; rq.PlainSummary = summary; rq.WordingExcerpt = wording; rq.Priority = priority;
                refreshed++;
            }
            // Evidence examples: upsert by exact text so re-imports pick up wording changes.
            var existing = _db.RequirementEvidenceExamples.Where(x => x.RequirementId == id).ToList()
                .Select(p => p.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Evidence examples are merged for both new and existing rows. The set of stored texts
            // is compared case-insensitively, so a change of case alone adds nothing.
            if (r.TryGetProperty("evidenceExamples", out var evAll) && evAll.ValueKind == JsonValueKind.Array)
            {
                // At most the first 12 entries are read; later ones are ignored on every run.
                foreach (var e in evAll.EnumerateArray().Take(12))
                {
                    // An example may be a plain string or an object with "text". Null entries and
                    // blank text are skipped.
                    if (e.ValueKind == JsonValueKind.Null) continue;
                    var text = e.ValueKind == JsonValueKind.String ? e.GetString() : S(e, "text");
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Compared and remembered as stored, cut to 280 characters, so a longer text
                    // matches its stored prefix on a later run.
                    var stored = text[..Math.Min(text.Length, 280)];
                    if (existing.Contains(stored)) continue;
                    _db.RequirementEvidenceExamples.Add(new RequirementEvidenceExample
                    {
                        RequirementId = id, Text = stored,
                        Mandatory = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("mandatory", out var mx) && mx.ValueKind == JsonValueKind.True,
                    });
                    // Adding the text to the set keeps a duplicate later in the same list from
                    // being inserted twice before the save.
                    evAdded++; existing.Add(stored);
                }
            }
        }
        // A single save covers all new rows, refreshed fields and evidence examples. It runs even
        // when nothing changed.
        _db.SaveChanges();
        // An audit entry is written only when at least one of the three counters is non-zero.
        if (added > 0 || refreshed > 0 || evAdded > 0)
            _audit.Append("system", null, "remote_assessment.synced", "requirements", "*", $"Remote-assessment items: {added} added, {refreshed} wording updates, {evAdded} evidence examples");
        // The second value is the number of evidence examples added, not the number refreshed.
        // ImportAll adds it to its evidence total, and the refresh count appears only in the audit
        // text.
        return (added, evAdded);
    }

    /// <summary>Import page-level anchors (seed/page-anchors.json) onto requirements.
    /// Keys by the requirement's stable <c>id</c>; sets AnchorPage and AnchorVerified
    /// while never clearing the existing AnchorLines narrative. Idempotent.
    /// Returns the number of requirements updated this run.
    ///
    /// Reads the seed requirements.json directly rather than expecting it to be
    /// pre-loaded, so the method is self-contained.</summary>
    private int ImportPageAnchors(CancellationToken ct)
    {
        // Both the anchors file and requirements.json must exist, because anchors are keyed by the
        // seed's id string and the row id is worked out from the matching requirement entry.
        var anchorsPath = Path.Combine(_repoRoot, "seed", "page-anchors.json");
        if (!File.Exists(anchorsPath)) return 0;
        var reqPath = Path.Combine(_repoRoot, "seed", "requirements.json");
        if (!File.Exists(reqPath)) return 0;
        // A later entry with the same id overwrites an earlier one.
        var byId = new Dictionary<string, (int? Page, bool Verified, string Locator, string Note)>();
        using (var doc = JsonDocument.Parse(File.ReadAllText(anchorsPath)))
        {
            // The root may be a bare array or an object with "entries"; GetProperty throws if an
            // object lacks it.
            var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("entries");
            foreach (var e in arr.EnumerateArray())
            {
                var id = S(e, "id");
                // S returns "" for a missing or non-string id, so such entries are skipped.
                if (id == "") continue;
                // A page that is missing or not a JSON number becomes null, and the requirement is
                // then left alone.
                var page = e.TryGetProperty("page", out var pg) && pg.ValueKind == JsonValueKind.Number ? pg.GetInt32() : (int?)null;
                // Only a literal JSON true marks an anchor verified; strings such as "true" do
                // not.
                var verified = e.TryGetProperty("verified", out var vv) && vv.ValueKind == JsonValueKind.True;
                byId[id] = (page, verified, S(e, "locator"), S(e, "note"));
            }
        }
        using var reqDoc = JsonDocument.Parse(File.ReadAllText(reqPath), new JsonDocumentOptions { AllowTrailingCommas = true });
        var all = reqDoc.RootElement.ValueKind == JsonValueKind.Array ? reqDoc.RootElement : reqDoc.RootElement.GetProperty("requirements");
        int updated = 0;
        foreach (var r in all.EnumerateArray())
        {
            var key = r.TryGetProperty("id", out var ji) ? ji.GetString() : null;
            // Only seed requirements whose id string appears in the anchors file are considered.
            if (key == null || !byId.TryGetValue(key, out var a)) continue;
            // Anchors without a page number never change a row, even if marked verified.
            if (a.Page is not int pg) continue;
            // Match on the same components the seed used to derive the deterministic id.
            var kind = ParseEnum<RefKind>(r.GetProperty("refKind").GetString() ?? "Std");
            var refCode = r.GetProperty("ref").GetString() ?? "";
            // An explicit seed Guid is the row's id, as in ImportRequirements; otherwise the same
            // fallback derivation is used, where an unparsed sourceDoc concatenates as an empty
            // string, so the key becomes ":" + ref.
            var id = Guid.TryParse(key, out var seedId) ? seedId : DeterministicId(kind.ToString(), r.GetProperty("sourceDoc").GetString() + ":" + refCode);
            // Requirements whose id has no row yet are skipped silently.
            var rq = _db.Requirements.FirstOrDefault(x => x.Id == id);
            if (rq == null) continue;
            // A row that already has this page and verified flag is not counted, which keeps
            // re-runs from reporting updates or auditing.
            if (rq.AnchorPage == pg && rq.AnchorVerified == a.Verified) continue;
            // The existing AnchorFile and AnchorLines text is kept; only the page and the two
            // flags change.
            rq.AnchorPage = pg;
            rq.AnchorVerified = a.Verified;
            // A verified page anchor is exact; an unverified one stays approximate.
            if (a.Verified) rq.AnchorApproximate = false;
            else if (!a.Verified && rq.AnchorPage != null) rq.AnchorApproximate = true;
            updated++;
        }
        // Nothing is saved or audited when no row changed.
        if (updated > 0)
        {
            _db.SaveChanges();
            // Counts verified entries across the whole anchors file, not only the ones applied in
            // this run.
            var verifiedCount = byId.Values.Count(x => x.Verified);
            _audit.Append("system", null, "anchors.imported", "requirements", "*", $"Page anchors updated on {updated} requirements ({verifiedCount} verified entries in seed)");
        }
        return updated;
    }

    private (int Requirements, int Evidence) ImportRequirements(CancellationToken ct)
    {
        // The full import runs only when the table is empty. Any existing row switches to the
        // in-place text refresh. Unlike the per-id check below, this test does not call
        // IgnoreQueryFilters.
        if (_db.Requirements.Any()) return WordingRefresh(ct);
        var path = Path.Combine(_repoRoot, "seed", "requirements.json");
        if (!File.Exists(path)) return (0, 0);
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        // Same root rule as the other seed files: a bare array or an object with "requirements".
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("requirements");
        int ev = 0;
        foreach (var r in arr.EnumerateArray())
        {
            // A missing or null refKind is treated as "Std". Text that does not parse falls back
            // to the enum default.
            var kind = ParseEnum<RefKind>(r.GetProperty("refKind").GetString() ?? "Std");
            var refCode = r.GetProperty("ref").GetString() ?? "";
            // Prefer a stable id from the seed file when present; fall back to deriving
            // it from sourceDoc+ref for seed files without ids.
            var id = (r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String && Guid.TryParse(idEl.GetString(), out var id_))
                ? id_
                : DeterministicId(kind.ToString(), r.GetProperty("sourceDoc").GetString() + ":" + refCode);
            // Guards against ids that repeat within the seed file, since a repeated id is found
            // only if its row is already in the database.
            if (_db.Requirements.IgnoreQueryFilters().Any(r2 => r2.Id == id)) continue;
            // A numeric domain is turned into its digit string because Enum.TryParse accepts
            // numeric text. A domain of 2 becomes "2", which parses to the enum value 2.
            var req = new Requirement
            {
                Id = id, RefKind = kind, Ref = refCode,
                Title = S(r, "title"), PlainSummary = S(r, "summary"),
                SourceDocFile = S(r, "sourceDoc"), SourceVersion = S(r, "sourceVersion"),
                WordingExcerpt = S(r, "wording"),
                Domain = ParseEnum<DomainPart>(r.TryGetProperty("domain", out var d)
                    ? (d.ValueKind == JsonValueKind.Number ? d.GetInt32().ToString() : d.GetString() ?? "Program") : "Program"),
                ApplicabilityHint = ParseEnum<ApplicabilityHint>(r.TryGetProperty("applicabilityHint", out var ah) && ah.ValueKind == JsonValueKind.String ? ah.GetString() : "Unknown"),
                AnchorFile = "", AnchorLines = "",
                InterpretationFlagsJson = r.TryGetProperty("interpretationFlags", out var ifl) && ifl.ValueKind == JsonValueKind.Array ? JsonSerializer.Serialize(ifl) : "[]",
                Priority = S(r, "priority"),
                ExtraJson = r.ValueKind == JsonValueKind.Object ? JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = false }) : "{}",
            };
            // Anchor data comes only from an object-valued "anchor"; without it AnchorFile and
            // AnchorLines stay empty strings.
            if (r.TryGetProperty("anchor", out var a) && a.ValueKind == JsonValueKind.Object)
            {
                req.AnchorFile = S(a, "file");
                // The anchor is approximate unless "approximate" is literally false. A missing
                // flag, true or any other value all count as approximate.
                req.AnchorApproximate = !a.TryGetProperty("approximate", out var ap) || ap.ValueKind != JsonValueKind.False;
                // The numbers are joined with dashes, so [70, 74] becomes "70-74" and a single
                // [70] becomes "70".
                if (a.TryGetProperty("approxLines", out var pl) && pl.ValueKind == JsonValueKind.Array)
                    req.AnchorLines = string.Join("-", pl.EnumerateArray().Select(x => x.GetInt32().ToString()));
            }
            _db.Requirements.Add(req);
            if (r.TryGetProperty("evidenceExamples", out var evAll) && evAll.ValueKind == JsonValueKind.Array)
            {
                // Takes at most 12 examples and cuts each text to 280 characters. Duplicates
                // within one entry are not filtered here.
                foreach (var e in evAll.EnumerateArray().Take(12))
                {
                    var text = e.ValueKind == JsonValueKind.String ? e.GetString() : S(e, "text");
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    _db.RequirementEvidenceExamples.Add(new RequirementEvidenceExample
                    {
                        RequirementId = id, Text = text[..Math.Min(text.Length, 280)],
                        Mandatory = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
                    }); ev++;
                }
            }
        }
        // One save covers every requirement and example added in the loop.
        _db.SaveChanges();
        // The audit message reports table totals after the save, not the number added in this run.
        if (_db.Requirements.Any()) _audit.Append("system", null, "corpus.imported", "requirements", "*", $"Imported {_db.Requirements.Count()} requirements, {_db.RequirementEvidenceExamples.Count()} evidence examples from seed");
        // Returns table totals, the same kind of numbers WordingRefresh returns when the table was
        // already filled.
        return (_db.Requirements.Count(), _db.RequirementEvidenceExamples.Count());
    }

    /// <summary>Refresh `WordingExcerpt` and `PlainSummary` on already-imported requirements
    /// from the per-entry `wording` and `summary` fields in seed/requirements.json. Lets the
    /// app pick up corrected verbatim text without a destructive re-import. Syncs every time
    /// the seed file is present (content-only — status and verification are untouched).</summary>
    private (int Requirements, int Evidence) WordingRefresh(CancellationToken ct)
    {
        // Counts are taken before any update. A refresh changes text only and never adds rows, so
        // the counts stay valid.
        var current = (Requirements: _db.Requirements.Count(), Evidence: _db.RequirementEvidenceExamples.Count());
        var path = Path.Combine(_repoRoot, "seed", "requirements.json");
        if (!File.Exists(path)) return current;
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("requirements");
        int updated = 0;
        foreach (var r in arr.EnumerateArray())
        {
            // Unlike ImportRequirements, non-object entries are skipped here.
            if (r.ValueKind != JsonValueKind.Object) continue;
            var kind = ParseEnum<RefKind>(r.GetProperty("refKind").GetString() ?? "Std");
            var refCode = r.GetProperty("ref").GetString() ?? "";
            // Stable id first, derivation fallback so seed files without ids still match.
            var id = (r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String && Guid.TryParse(idEl.GetString(), out var id_))
                ? id_
                : DeterministicId(kind.ToString(), r.GetProperty("sourceDoc").GetString() + ":" + refCode);
            // Ids are worked out exactly as in ImportRequirements, so the same seed entry maps to
            // the same row. Entries with no matching row are skipped; this method never inserts.
            var existing = _db.Requirements.IgnoreQueryFilters().FirstOrDefault(x => x.Id == id);
            if (existing == null) continue;
            var newWording = S(r, "wording");
            var newSummary = S(r, "summary");
            // An empty or missing field in the seed overwrites stored text with "". Only a
            // difference in either field causes a write.
            if (existing.WordingExcerpt != newWording || existing.PlainSummary != newSummary)
            {
                existing.WordingExcerpt = newWording;
                existing.PlainSummary = newSummary;
                // Cancellation is checked only after a changed row. A throw leaves earlier edits
                // unsaved, because SaveChanges runs only after the loop.
                updated++; ct.ThrowIfCancellationRequested();
            }
        }
        if (updated > 0)
        {
            _db.SaveChanges();
            // One audit entry per run, only when at least one row changed.
            _audit.Append("system", null, "corpus.wording_refresh", "requirements", "*", $"updated={updated} wording from re-derived anchored segments");
        }
        return current;
    }

    private int ImportIssues(CancellationToken ct)
    {
        // Issues are seeded once. Any existing row returns the current count and skips both the
        // file and the built-in set.
        if (_db.InterpretationIssues.Any()) return _db.InterpretationIssues.Count();
        var path = Path.Combine(_repoRoot, "seed", "issues.json");
        InterpretationIssue[] issues;
        if (File.Exists(path))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
            // Same root rule: a bare array or an object with "issues".
            var iarr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("issues");
            // Key falls back to "id" and status defaults to "unresolved". A "sources" value of any
            // JSON kind is stored as indented JSON, and a missing one becomes "[]".
            foreach (var i in iarr.EnumerateArray())
                _db.InterpretationIssues.Add(new InterpretationIssue
                {
                    Key = S(i, "key") != "" ? S(i, "key") : S(i, "id"),
                    Title = S(i, "title"),
                    ConservativePlanning = S(i, "conservativePlanning"),
                    Status = S(i, "status") != "" ? S(i, "status") : "unresolved",
                    SourcesJson = i.TryGetProperty("sources", out var s) ? JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }) : "[]",
                    RetrievedDate = S(i, "retrievedDate"), PackVersion = S(i, "packVersion"),
                });
            // The file branch writes no audit entry, unlike the built-in branch.
            _db.SaveChanges(); return _db.InterpretationIssues.Count();
        }
        else
        {
            // Built-in fallback when running without the seed directory alongside.
            issues = new[]
            {
                new InterpretationIssue
                {
                    // Each built-in issue stores its sources as an indented JSON array of objects
                    // with source, quote, file and lines fields, so readers see the same shape as
                    // the file-based issues.
                    Key = "ISSUE-CANCELWINDOW",
                    Title = "Assessment cancellation window: 10 business days vs 10 calendar days",
                    ConservativePlanning = "10 business days (Program Rule 10) — the strictest reading; planning only while unresolved",
                    Status = "unresolved",
                    SourcesJson = System.Text.Json.JsonSerializer.Serialize(new object[]
                    {
                        new { source = "Program Rules V1.0 Rule 10", quote = "If an assessment is cancelled and/or rescheduled within ten (10) business days of the Assessment Date ... the full cost of one (1) assessment plus any travel expenses ... will be paid by and invoiced to the Pharmacy", file = "extracted/FENVAREX-Program-Rules-V1.0-Aug2026.txt", lines = "70-74" },
                        new { source = "Assessments Policy 2.1", quote = "Should an assessment date booking be changed or cancelled ... with less than 10 calendar days' notice, a pharmacy will: forfeit their FENVAREX Assessment ... or a cancellation fee equivalent to the current assessment fee", file = "extracted/FENVAREX-Policy-Assessments.txt", lines = "29-41" },
                        new { source = "FENVAREX Fees page", quote = "Replacement assessment (late cancellation) $1,595 — If you cancel a scheduled on-site assessment within 10 calendar days of the scheduled date", file = "website-scrape/pages/knowledge-hub__resources__fees.json", lines = "-" }
                    }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    RetrievedDate = "2026-10-19", PackVersion = "fenvarex-pack 26 Sep 2026",
                },
                new InterpretationIssue
                {
                    Key = "ISSUE-MIDCYCLE",
                    Title = "Mid-Cycle Review window wording differs across sources (months 13-24 vs 15-21 vs approx 18 months)",
                    ConservativePlanning = "Schedule within months 15-21 of the 36-month cycle (Program Rule 8 + T&C definition); hub wording is approximate; planning only while unresolved",
                    Status = "unresolved",
                    SourcesJson = System.Text.Json.JsonSerializer.Serialize(new object[]
                    {
                        new { source = "Program Rules V1.0 Rule 8", quote = "This assessment is to be scheduled within the second year of the accreditation cycle (month 15 - month 21 of the 36-month accreditation cycle)", file = "extracted/FENVAREX-Program-Rules-V1.0-Aug2026.txt", lines = "52-57" },
                        new { source = "Program Rules definitions", quote = "Mid-Cycle Review: A virtual review conducted remotely between months 13 and 24 of the 36-month accreditation cycle to assess ongoing compliance", file = "extracted/FENVAREX-Program-Rules-V1.0-Aug2026.txt", lines = "476-480" },
                        new { source = "T&Cs V1.0 definitions", quote = "Mid-cycle Review: A virtual review conducted between months 15 and 21 of the 36-month accreditation cycle to assess ongoing compliance", file = "extracted/FENVAREX-Terms-Conditions-V1.0-Aug2026.txt", lines = "392-396" },
                        new { source = "Knowledge Hub (assessment types)", quote = "One Mid-cycle Review approximately 18 months after the Onsite Assessment", file = "website-scrape/pages/knowledge-hub__assessments__assessment-types.json", lines = "-" }
                    }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    RetrievedDate = "2026-10-19", PackVersion = "fenvarex-pack 26 Sep 2026",
                },
                new InterpretationIssue
                {
                    Key = "ISSUE-POTENCY",
                    Title = "Potency testing cadence wording — confirm interpretation with the pharmacist manager",
                    ConservativePlanning = "Per PERSON per year: each compounding technician and each compounding pharmacist performs testing on two (2) different drugs across two (2) different dosage forms. This is per-person coverage, not four drug/form combinations.",
                    Status = "unresolved",
                    SourcesJson = System.Text.Json.JsonSerializer.Serialize(new object[]
                    {
                        new { source = "UAG section 2.4 (key tasks, around potency cadence)", quote = "two (2) different drugs and two (2) different dosage forms per compounding technician, and per compounding pharmacist, per year", file = "extracted/UAG-V1.1-full.txt", lines = "3140-3200" }
                    }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    RetrievedDate = "2026-10-19", PackVersion = "fenvarex-pack 26 Sep 2026",
                },
            };
            // The three built-in issues are added and saved together in a single save.
            _db.InterpretationIssues.AddRange(issues); _db.SaveChanges();
            // The audit entry marks the set as the built-in fallback, and the count returned is
            // always the number of built-in issues.
            _audit.Append("system", null, "issues.seeded", "interpretation-issue", "*", $"Seeded {issues.Length} interpretation issues (fallback set)"); return issues.Length;
        }
    }

    public int ImportDocuments(CancellationToken ct)
    {
        // Resolved before the emptiness check, so the directory search runs even when documents
        // already exist.
        var packRoot = PackRoot();
        // Documents are imported once. An existing row returns the current count and reads no
        // files.
        if (_db.SourceDocuments.Any()) return _db.SourceDocuments.Count();
        // Without a pack root nothing can be found, so nothing is imported.
        if (packRoot == null) return 0;
        var seedPath = Path.Combine(_repoRoot, "seed", "documents.json");
        var downloadsManifest = Path.Combine(packRoot, "website-scrape", "downloads", "manifest.json");
        int imported = 0;
        // Shared by the seed-file branch. A missing file adds nothing instead of failing.
        int ImportOne(string absPath, string display, string role, string version, string expectedSha, string provenance)
        {
            if (!File.Exists(absPath)) return 0;
            return ImportFromBytes(absPath, File.ReadAllBytes(absPath), display, role, version, expectedSha, provenance);
        }

        // When the seed list exists it is the only source, and the download manifest is never
        // read, even if the seed list imports nothing.
        if (File.Exists(seedPath))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(seedPath), new JsonDocumentOptions { AllowTrailingCommas = true });
            var docs = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("documents");
            foreach (var d in docs.EnumerateArray())
            {
                var path = S(d, "sourcePath");
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Entries with "excluded" set to literal true are skipped.
                if (d.TryGetProperty("excluded", out var ex) && ex.ValueKind == JsonValueKind.True) continue;
                // sourcePath is relative to the pack root, not to the repository.
                imported += ImportOne(Path.Combine(packRoot, path), S(d, "displayName"), S(d, "role"), S(d, "sourceVersion"), S(d, "sha256"), S(d, "provenanceNote"));
            }
            return imported;
        }
        // Fallback: derive from the pack's download manifest, classifying by filename.
        if (File.Exists(downloadsManifest))
        {
            var json = File.ReadAllText(downloadsManifest);
            using var doc = JsonDocument.Parse(json);
            // The manifest root must be a JSON array of entries.
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Manifest rows marked with the kind "error" are skipped.
                if (e.TryGetProperty("kind", out var k) && k.GetString() == "error") continue;
                var url = e.GetProperty("url").GetString() ?? "";
                var rel = e.GetProperty("path").GetString() ?? "";
                var ext = Path.GetExtension(rel).ToLowerInvariant();
                // Only .pdf and .png files are imported. Lower-casing first means ".PDF" also
                // matches.
                if (ext is not (".pdf" or ".png")) continue;
                // A missing sha256 leaves the expected hash empty, which turns off the checksum
                // comparison in ImportFromBytes.
                var sha = e.TryGetProperty("sha256", out var sh) ? sh.GetString() ?? "" : "";
                var size = e.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                // Manifest paths are relative to the downloads folder that holds the manifest; only
                // rows actually inserted are counted.
                var abs = Path.Combine(Path.GetDirectoryName(downloadsManifest)!, rel);
                // Display name, role and version come only from the file name through the three
                // lookup tables below.
                imported += ImportFromBytes(abs, File.ReadAllBytes(abs), DisplayNameFor(rel), RoleFor(rel), VersionFor(rel), sha, "Scraped from " + url + " on 2026-10-19, fenvarex-pack manifest");
            }
        }
        return imported;
    }

    private int ImportFromBytes(string originPath, byte[] bytes, string display, string role, string version, string expectedSha, string provenance)
    {
        // Only the file name is passed on, so the signature check and the stored name ignore the
        // folder layout.
        var fileName = Path.GetFileName(originPath);
        // The signature check sees the first 10,240 bytes, or the whole file when it is smaller.
        var magic = bytes.AsSpan(0, Math.Min(bytes.Length, 10 * 1024)).ToArray();
        var (ok, reason, _) = AttachmentStore.ValidateSignature(fileName, magic);
        // A rejected file is audited with the reason and counts as 0. The import then moves on to
        // the next document.
        if (!ok) { _audit.Append("system", null, "document.import_rejected", "source-document", fileName, reason); return 0; }

        var sha = AttachmentStore.Sha256Hex(bytes);
        // A mismatch throws and ends the whole document import. Documents saved earlier in the
        // loop stay saved, because each one is saved on its own.
        if (!string.IsNullOrWhiteSpace(expectedSha) && !string.Equals(sha, expectedSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Checksum mismatch for {fileName}: expected {expectedSha}, got {sha}.");

        // The bytes are stored before the hash duplicate check below.
        var (rel, _, byteCount) = _store.StoreBytes(fileName, bytes);
        var doc = new SourceDocument
        {
            DisplayName = display, FileName = fileName, Role = role, SourceVersion = version,
            OriginPath = originPath, StoredRelativePath = rel, Sha256Hex = sha,
            FileBytes = byteCount, ProvenanceNote = provenance, RetrievedDate = "2026-10-19",
            PackVersion = "fenvarex-pack 26 Sep 2026"
        };
        // Deduplicated by content hash: a file whose SHA-256 is already recorded adds no row and
        // returns 0. The audit text shows only the first 12 hex characters of the hash.
        if (!_db.SourceDocuments.Any(d => d.Sha256Hex == sha)) { _db.SourceDocuments.Add(doc); _db.SaveChanges(); _audit.Append("system", null, "document.imported", "source-document", doc.Id.ToString(), $"{display} ({fileName}, sha256 {sha[..12]}…)"); return 1; }
        return 0;
    }

    /// <summary>
    /// Arms are tried in order and the first match wins. A file that matches no arm falls back to
    /// its name without extension.
    /// </summary>
    private static string DisplayNameFor(string path)
    {
        var name = Path.GetFileName(path);
        return name switch
        {
            "as85000-2024.pdf" or "AS85000-2024_Australian-Community-Pharmacy-Standard.pdf" => "AS 85000:2024 Australian Community Pharmacy Standard",
            "Guide_V1.12.pdf" => "User Assessment Guide — hub copy (Guide_V1.12.pdf; cover says V1.1, Sep 2026)",
            "FENVAREX-User-Assessment-Guide_V1.1_Sep2026.pdf" => "FENVAREX User Assessment Guide V1.1 (Sep 2026, origin copy)",
            "FENVAREX-Program-Rules-V1.0-August-2026.pdf" => "FENVAREX Program Rules V1.0 (Aug 2026)",
            "FENVAREX-Terms-and-Conditions-V1.0-August-2026.pdf" => "FENVAREX Terms and Conditions V1.0 (Aug 2026)",
            var n when n.StartsWith("FENVAREX-") && n.Contains("Policy") => "FENVAREX Policy — " + Path.GetFileNameWithoutExtension(n)
                .Replace("FENVAREX-", "").Replace("-Policy", "").Replace("-", " "),
            "FENVAREX-Training-requirements.pdf" => "S2/S3 Training Requirements fact sheet",
            "FENVAREX-Approved-Refresher-Training-List-6-October-2026.pdf" => "FENVAREX Approved Refresher Training List (6 Oct 2026)",
            "Code-of-Ethics_Digital.pdf" => "PSA Code of Ethics for Pharmacists (2026)",
            "Australian-Open-Disclosure-Framework_1.pdf" or "open-disclosure-fact-sheet-when-and-how-do-it.pdf" => "Australian Open Disclosure Framework (ACSQHC, Jun 2026)",
            "G.U.I.D.E-Framework.pdf" => "PSA G.U.I.D.E. ethical decision-making framework (v6)",
            "communicating.pdf" => "Communicating effectively with Aboriginal and Torres Strait Islander people (Qld Health)",
            "QC2020-Program-Rules-1.3-October-22.pdf" or "QC2020-Requirements_V1.1_outgoing.pdf" => "QC2020 Requirements/Program Rules (outgoing)",
            _ => Path.GetFileNameWithoutExtension(path)
        };
    }

    /// <summary>
    /// The case-sensitive Contains("Guide") arm comes before the exact names, so any file name
    /// containing "Guide" is classed as a guide. Anything unmatched becomes "guidance".
    /// </summary>
    private static string RoleFor(string path)
    {
        var name = Path.GetFileName(path);
        return name switch
        {
            "as85000-2024.pdf" or "AS85000-2024_Australian-Community-Pharmacy-Standard.pdf" => "standard",
            var n when n.Contains("Guide") => "guide",
            "FENVAREX-Program-Rules-V1.0-August-2026.pdf" => "rules",
            "FENVAREX-Terms-and-Conditions-V1.0-August-2026.pdf" => "terms",
            var n when n.Contains("Policy") => "policy",
            var n when n.Contains("Training") || n.Contains("Refresher") => "guidance",
            "QC2020-Program-Rules-1.3-October-22.pdf" or "QC2020-Requirements_V1.1_outgoing.pdf" => "reference",
            _ => "guidance"
        };
    }

    /// <summary>
    /// Files not listed get an empty version string.
    /// </summary>
    private static string VersionFor(string path) => Path.GetFileName(path) switch
    {
        "FENVAREX-Program-Rules-V1.0-August-2026.pdf" or "FENVAREX-Terms-and-Conditions-V1.0-August-2026.pdf" => "V1.0, Aug 2026",
        "FENVAREX-User-Assessment-Guide_V1.1_Sep2026.pdf" or "Guide_V1.12.pdf" => "V1.1, Sep 2026",
        "AS85000-2024_Australian-Community-Pharmacy-Standard.pdf" or "as85000-2024.pdf" => "AS 85000:2024 (Jun 2024)",
        "QC2020-Requirements_V1.1_outgoing.pdf" => "V1.1 (outgoing)",
        "FENVAREX-Approved-Refresher-Training-List-6-October-2026.pdf" => "List updated 6 Oct 2026",
        _ => ""
    };

    /// <summary>
    /// Returns "" when the property is missing, is not a string, or is null. Callers can therefore
    /// test for "" instead of null.
    /// </summary>
    private static string S(JsonElement el, string prop) => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    /// <summary>
    /// Matching ignores case. Text that does not parse gives default(T), the enum's zero value,
    /// instead of throwing.
    /// </summary>
    private static T ParseEnum<T>(string raw) where T : struct, Enum => Enum.TryParse<T>(raw, ignoreCase: true, out var v) ? v : default;
}
