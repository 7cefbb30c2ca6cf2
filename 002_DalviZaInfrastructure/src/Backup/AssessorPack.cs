/*
 * Builds an assessor pack zip from the requirements the workspace reports as manager-verified or
 * assessor-accepted and not marked not-applicable. Export stages files in a fresh temp folder: one
 * checklist PDF per requirement from PdfComposer, then copies of active, manager-verified evidence
 * files from the attachment store, hashing each file as it lands. A manifest listing the included
 * requirement refs, warnings and those hashes is written last, so it describes the staged files
 * but not itself. The staging tree is then zipped into the output folder, and any exception
 * becomes ok=false with its message instead of propagating.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Printing;
using DalviZa.Infrastructure.Storage;
using DalviZa.Infrastructure.Services;

namespace DalviZa.Infrastructure.Backup;

/// <summary>
/// Assessor pack export: a human-navigable zip of the *verified* portion of the
/// submission — a per-requirement PDF checklist plus the evidence attached to it, byte-for-byte
/// the managed file. Scope = Manager-verified/Assessor-accepted and applicable;
/// patient-data-marked evidence without a recorded attestation is excluded. A manifest stamps
/// each entry with its sha256 and size.
/// </summary>
public class AssessorPackService
{
    private readonly FenvarexWorkspace _workspace;
    private readonly FenvarexDbContext _db;
    private readonly PdfComposer _composer;
    private readonly AttachmentStore _store;
    /// <summary>
    /// Folder that receives finished zips; it is created at export time, so it need not exist when
    /// the service is built.
    /// </summary>
    private readonly string _outRoot;

    public AssessorPackService(FenvarexWorkspace workspace, FenvarexDbContext db, PdfComposer composer, AttachmentStore store, string outRoot)
    {
        _workspace = workspace; _db = db; _composer = composer; _store = store; _outRoot = outRoot;
    }

    /// <summary>
    /// verifiedRequirements is the size of the selection, so it can exceed the number of checklists
    /// written when RequirementDetail returns null for a row. Warnings describe evidence left out,
    /// not a failed export.
    /// </summary>
    public (bool ok, string zipPath, string message, int verifiedRequirements, int evidenceFiles, List<string> warnings) Export(UserSession session, string label)
    {
        try
        {
            // Ordering by Ref fixes the order of the checklists and of the requirements array in
            // the manifest.
            var verified = _workspace.RequirementRows(session)
                .Where(r => r.Readiness is RequirementReadiness.ManagerVerified or RequirementReadiness.AssessorAccepted
                            && r.Applicability != Applicability.NotApplicable)
                .OrderBy(r => r.Ref)
                .ToList();
            // An empty selection returns before any temp folder exists, so there is nothing to
            // clean up.
            if (verified.Count == 0)
                return (false, "", "Nothing is in scope yet: the pack includes requirements that are manager-verified (or assessor-accepted) and applicable. Verify more requirements first.", 0, 0, new List<string>());

            var warnings = new List<string>();
            // A GUID-named temp folder keeps concurrent exports from sharing staging files.
            var staging = Path.Combine(Path.GetTempPath(), $"fenvarex-pack-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            // Each entry records a path relative to the staging root with forward slashes,
            // matching the zip entry names, so the manifest can be checked against the archive.
            var entries = new List<object>(); // {path, sha256, size}
            int evidenceCount = 0;
            var includedReqRefs = new List<string>();

            foreach (var rRow in verified)
            {
                var detail = _workspace.RequirementDetail(rRow.Id, session);
                // A row whose detail cannot be loaded is skipped entirely: it gets no checklist,
                // no evidence and no place in the manifest's requirements list.
                if (detail is null) continue;
                includedReqRefs.Add(rRow.Ref);

                // The checklist PDF.
                var model = new PdfComposer.ChecklistModel(
                    PharmacyName: _workspace.EnsurePharmacy().Name,
                    RequirementRef: detail.Requirement.Ref, RequirementTitle: detail.Requirement.Title,
                    RequirementSummary: detail.Requirement.PlainSummary, WordingExcerpt: detail.Requirement.WordingExcerpt,
                    SourceDoc: detail.Requirement.SourceDocFile, SourceVersion: detail.Requirement.SourceVersion,
                    AnchorNote: AnchorNote(detail), Readiness: detail.State.Readiness, Applicability: detail.State.Applicability,
                    OwnerName: detail.OwnerName, NextAction: detail.State.NextAction,
                    Evidence: detail.Links.Select(l => new PdfComposer.EvidenceRow("", l.EvidenceTitle, l.Kind.ToString(), l.FileName,
                        l.EffectiveFrom?.ToString("dd MMM yyyy") ?? "", l.ReviewState.ToString())).ToList(),
                    Tasks: detail.Tasks.Select(t => new PdfComposer.TasksRow(t.Title, "", t.DueDate?.ToString("dd MMM yyyy") ?? "", t.State.ToString())).ToList(),
                    Variant: "completed", PrintedAtUtc: DateTime.UtcNow);
                // SafeName strips characters that are invalid in file names and caps the result at
                // 60 characters, so a ref such as "A/1.2" becomes "A1.2.pdf".
                var pdfPath = Path.Combine(staging, "checklists", $"{rRow.Ref.SafeName(60)}.pdf");
                Directory.CreateDirectory(Path.GetDirectoryName(pdfPath)!);
                File.WriteAllBytes(pdfPath, _composer.Compose(model));
                // Hashing the written file rather than the composed bytes makes the manifest match
                // exactly what lands in the zip.
                entries.Add(new { path = Path.GetRelativePath(staging, pdfPath).Replace('\\', '/'), sha256 = Hash(pdfPath), size = new FileInfo(pdfPath).Length });

                // The evidence (managed files), only where reviewer has verified the link.
                foreach (var link in detail.Links.Where(l => l.ReviewState == EvidenceReviewState.ManagerVerified && l.State == LinkState.Active))
                {
                    // The evidence row is re-read untracked because the link carries only its id;
                    // a missing item is skipped without a warning.
                    var item = _db.EvidenceItems.AsNoTracking().FirstOrDefault(x => x.Id == link.EvidenceItemId);
                    if (item is null) continue;
                    // Patient data counts as cleared only when the attestation holds
                    // non-whitespace text; an empty string is treated like null.
                    if (item.ContainsPatientData && string.IsNullOrWhiteSpace(item.PatientDataAttestation))
                    {
                        warnings.Add($"{rRow.Ref}: evidence '{item.Title}' contains patient data without a redaction attestation — excluded");
                        continue;
                    }
                    var src = _store.AbsolutePath(item.StoredRelativePath);
                    if (!File.Exists(src)) { warnings.Add($"{rRow.Ref}: evidence '{item.Title}' file missing from managed storage"); continue; }
                    // Prefixing the first 12 hex characters of the stored hash keeps two evidence
                    // files that share a name but differ in content from overwriting each other in
                    // the flat evidence folder.
                    var dest = Path.Combine(staging, "evidence", item.Sha256[..12] + "-" + item.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // overwrite: true lets an item linked under several requirements be copied
                    // again onto the same path without an IOException.
                    File.Copy(src, dest, overwrite: true);
                    entries.Add(new { path = Path.GetRelativePath(staging, dest).Replace('\\', '/'), sha256 = Hash(dest), size = new FileInfo(dest).Length });
                    evidenceCount++;
                }
            }

            // Manifest.
            var manifest = JsonSerializer.Serialize(new
            {
                generatedUtc = DateTime.UtcNow.ToString("O"),
                format = "fenvarex-assessor-pack-1",
                pharmacy = _workspace.EnsurePharmacy().Name,
                label,
                requirements = includedReqRefs,
                warnings,
                files = entries
            }, new JsonSerializerOptions { WriteIndented = true });
            var manifestPath = Path.Combine(staging, "manifest.json");
            File.WriteAllText(manifestPath, manifest);
            entries.Add(new { path = "manifest.json", sha256 = Hash(manifestPath), size = new FileInfo(manifestPath).Length });

            // Zip into the output folder.
            Directory.CreateDirectory(_outRoot);
            // The local-time stamp has one-second resolution, so two exports in the same second
            // share a zip name and the later one replaces the earlier.
            var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var zipPath = Path.Combine(_outRoot, $"assessor-pack-{ts}.zip");
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                foreach (var f in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, Path.GetRelativePath(staging, f).Replace('\\', '/'), CompressionLevel.Optimal);
            // Cleanup failure is ignored because the zip is already complete; any leftover folder
            // stays under the temp path.
            try { Directory.Delete(staging, true); } catch { }

            return (true, zipPath, "", verified.Count, evidenceCount, warnings);
        }
        catch (Exception ex) { return (false, "", ex.Message, 0, 0, new List<string>()); }
    }

    /// <summary>
    /// Describes where the requirement sits in its source. A set page wins, with its verification
    /// flag (page 14, verified, gives "PDF p14 (verified)"); otherwise a line range is shown and
    /// marked provisional when approximate.
    /// </summary>
    private static string AnchorNote(RequirementDetail detail)
    {
        var r = detail.Requirement;
        if (r.AnchorPage is int p) return $"PDF p{p}{(r.AnchorVerified ? " (verified)" : " (unverified)")}";
        return r.AnchorApproximate ? $"anchor approx. lines {r.AnchorLines} (provisional)" : $"anchor lines {r.AnchorLines}";
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex, the same form BackupService
    /// writes.
    /// </summary>
    private static string Hash(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}

public static class AssessorPackStringExtensions
{
    /// <summary>
    /// Splits on every invalid file-name character, joins the pieces with nothing, then applies
    /// Truncate; a string made only of invalid characters yields an empty name.
    /// </summary>
    public static string SafeName(this string s, int max) =>
        string.Join("", s.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Truncate(max);
}
