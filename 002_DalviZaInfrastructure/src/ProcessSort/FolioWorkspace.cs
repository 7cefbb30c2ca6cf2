/*
 * Drives a folder of files through scan, processing, approval and publication. ScanAndQueue
 * records one FolioItem per file with its hash and a starting state. ProcessBatch extracts text
 * and attaches ranked requirement proposals. ApproveItem or ApproveProposed turn the chosen
 * destinations into evidence records and links, and PublishFolio copies the approved files into
 * the output folder with a manifest. Batch and item states saved through the database context
 * carry the work between these calls, so each call can pick up where an earlier one stopped. The
 * OCR engine, the extractor built from it and the optional stage-2 client are held per instance
 * and replaced by the setters.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>
/// Process and Sort resume path. Scanning is idempotent (files already seen are not
/// re-queued).
/// </summary>
public sealed class FolioWorkspace
{
    private readonly FenvarexDbContext _db;
    private readonly FenvarexWorkspace _work;
    private readonly AttachmentStore _store;
    private readonly AuditService _audit;
    private readonly string _folioCacheRoot;
    /// <summary>
    /// Null when no local OCR helper was found. Items that need OCR are then only queued, and
    /// OcrMode and ModeDescription report that.
    /// </summary>
    private FolioOcrEngine? ocrEngine;
    /// <summary>
    /// Built lazily by Extractor and rebuilt by both OCR setters. The setters must rebuild it
    /// because the lazy property only ever builds it once, so a cached extractor would otherwise
    /// keep the old engine.
    /// </summary>
    private FolioExtractor? _extractor;
    /// <summary>
    /// Null means stage 2 is not wired. ProcessItem then keeps the stage-1 classifier result as it
    /// is.
    /// </summary>
    private FolioDecisionStage2? stage2;
    private bool heavyOcrEnabled;
    private string? heavyCliPath;
    private const string AuditActor = "folio";

    public FolioWorkspace(FenvarexDbContext db, FenvarexWorkspace work, AttachmentStore store, AuditService audit,
        string folioCacheRoot)
    {
        _db = db;
        _work = work;
        _store = store;
        _audit = audit;
        _folioCacheRoot = folioCacheRoot;
        // The extractor is not built here. It is created on first use through Extractor, so a
        // setter called before processing decides which engine it gets.
        var helper = FolioOcr.LocateHelper();
        ocrEngine = helper is not null ? new FolioOcr(helper) : null;
    }

    public void SetOcrEngine(FolioOcr engine)
    {
        ocrEngine = engine;
        // A directly supplied engine replaces any heavy tier, so HeavyOcrReady becomes false after
        // this call.
        heavyOcrEnabled = false;
        heavyCliPath = null;
        _extractor = new FolioExtractor(_folioCacheRoot, ocrEngine);
    }

    /// <summary>
    /// Apply the app's OCR tier. HEAVY is opt-in and falls back to the on-device
    /// Apple Vision helper when the HEAVY server is not running.
    /// </summary>
    public void SetHeavyOcr(bool enabled, string? cliPath = null)
    {
        heavyOcrEnabled = enabled;
        // When enabled with no explicit path, the CLI is located automatically. When disabled, the
        // path is cleared, which leaves the local helper engine alone in effect.
        heavyCliPath = enabled ? (cliPath ?? FolioHeavyOcr.LocateCli()) : null;
        // A configured path that does not point to an existing file is dropped. This makes the
        // heavy tier silently fall back to the local helper only.
        if (heavyCliPath is not null && !File.Exists(heavyCliPath))
        {
            heavyCliPath = null;
        }

        FolioOcr? vision;
        var helper = FolioOcr.LocateHelper();
        vision = helper is not null ? new FolioOcr(helper) : null;
        // With a usable CLI, the heavy engine is wrapped so that it can fall back to the local
        // helper. Without one, the helper alone is used, or null if it is not installed.
        ocrEngine = heavyCliPath is null ? vision : new HeavyWithVisionFallback(new FolioHeavyOcr(heavyCliPath), vision);
        _extractor = new FolioExtractor(_folioCacheRoot, ocrEngine);
    }

    /// <summary>True when the HEAVY tier is requested and its CLI was found.</summary>
    public bool HeavyOcrReady => heavyOcrEnabled && heavyCliPath is not null;

    public void SetStage2(FolioDecisionStage2? client) => stage2 = client;

    /// <summary>
    /// The switch arms are tested in order, so the wrapped heavy engine is matched before the plain
    /// helper type. Any other engine is described by its key name.
    /// </summary>
    public string OcrMode => ocrEngine switch
    {
        null => "queued honestly (no OCR engine is installed on this Mac)",
        HeavyWithVisionFallback => "HEAVY tier (mineru-4-standard) opt-in; falls back to Apple Vision when the local server is off — nothing ever leaves this Mac",
        FolioOcr => "on-device, Apple Vision, no download",
        _ => "on-device engine " + ocrEngine.EngineKeyName
    };

    /// <summary>
    /// Available() is queried each time this is read, so the text reflects whether the local
    /// decision server answers now.
    /// </summary>
    public string Stage2Mode => stage2 is null
        ? "stage-2 not wired — deterministic stage 1 stands alone."
        : (stage2.Available()
            ? "optional stage-2 refinement from a LOCAL typed-decision model (laya-typed-decisions, confidence-gated, loopback-only)."
            : "stage-2 decision server not running (optional; stage 1 stands alone).");

    /// <summary>
    /// The extractor is cached after first use. Code that changes ocrEngine must also reset
    /// _extractor, as both setters do.
    /// </summary>
    private FolioExtractor Extractor => _extractor ??= new FolioExtractor(_folioCacheRoot, ocrEngine);

    public (ServiceResult Result, Guid? BatchId) ScanAndQueue(UserSession session, string sourceDirectory,
        string outputDirectory, CancellationToken ct = default)
    {
        // A null session and a read-only session are refused alike, before any file system access.
        if (session is null || session.ReadOnly)
        {
            return (ServiceResult.Fail("Sign in as Contributor or above to run Process and Sort."), null);
        }

        if (!Directory.Exists(sourceDirectory))
        {
            return (ServiceResult.Fail("Source directory not found: " + sourceDirectory), null);
        }

        // A missing output folder is created. A failure to create it is returned as a result
        // instead of escaping as an exception.
        if (!Directory.Exists(outputDirectory))
        {
            try { Directory.CreateDirectory(outputDirectory); }
            catch (Exception ex) { return (ServiceResult.Fail("Output directory could not be created: " + ex.Message), null); }
        }

        // Both paths are normalised and compared without regard to case, so "C:\Docs" and
        // "c:\docs\" count as the same folder. Unlike the other checks, this one throws.
        if (string.Equals(Path.GetFullPath(sourceDirectory), Path.GetFullPath(outputDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Source and output must be different directories.");
        }

        var stager = new FolioStager(outputDirectory);
        // The scanner is given a per-file size ceiling of 200 MiB (209,715,200 bytes). Files it
        // passes over end up in scan.Skipped with a reason.
        var scanner = new FolioScanner(sourceDirectory, outputDirectory, MaxFileBytes());
        FolioScanner.ScanResult scan;
        // Cancellation and other scan failures become a failed result with no batch id, and
        // nothing is written to the database.
        try { scan = scanner.Scan(ct); }
        catch (OperationCanceledException) { return (ServiceResult.Fail("Scan cancelled."), null); }
        catch (Exception ex) { return (ServiceResult.Fail("Scan failed: " + ex.Message), null); }

        // A new scan supersedes any resumable batch for the same source directory (§Q11).
        var priors = _db.FolioBatches.Include(b => b.Items)
            .Where(b => b.SourceDirectory == sourceDirectory &&
                (b.State == FolioBatchState.AwaitingStart || b.State == FolioBatchState.Scanning ||
                 b.State == FolioBatchState.Running || b.State == FolioBatchState.Cancelled ||
                 b.State == FolioBatchState.Stopped))
            .ToList();
        FolioBatch batch;
        if (priors.Count > 0)
        {
            // Of several open batches for this source, the one started most recently is reused,
            // and it keeps its existing items. The others are marked Stopped so that only one
            // stays resumable.
            batch = priors.OrderByDescending(b => b.StartedAtUtc).First();
            // The reused batch publishes to the output folder chosen for this scan.
            batch.OutputDirectory = outputDirectory;
            foreach (var stale in priors.Where(b => b.Id != batch.Id))
            {
                stale.State = FolioBatchState.Stopped;
                stale.FinishedAtUtc = DateTime.UtcNow;
            }
        }
        else
        {
            // A new batch records its settings at creation, including the OcrMode text in force at
            // that moment.
            batch = new FolioBatch
            {
                SourceDirectory = sourceDirectory,
                OutputDirectory = outputDirectory,
                CreatedByUserId = session.UserId,
                SettingsJson = JsonSerializer.Serialize(new
                {
                    excerptChars = 200,
                    ocr = OcrMode,
                    decisionModel = "deterministic-v1"
                }, FolioJson.Opts)
            };
            _db.FolioBatches.Add(batch);
        }

        // Whether reused or new, the batch returns to AwaitingStart, and the skip list from this
        // scan replaces any earlier one.
        batch.State = FolioBatchState.AwaitingStart;
        batch.ScanErrorsJson = JsonSerializer.Serialize(
            scan.Skipped.Select(s => new { s.SourceRelativePath, s.Reason, s.Detail }).ToList(), FolioJson.Opts);

        // Library fingerprints for "already held" detection (never auto-stage — §Q15 step 4).
        var libShas = _db.EvidenceItems.AsNoTracking().Select(e => e.Sha256).ToHashSet();
        // Hashes of published folio items from any batch also mark a file Duplicate. Empty hashes
        // are excluded so that an unhashed item cannot match.
        var stagedShas = _db.FolioItems.AsNoTracking()
            .Where(i => i.State == FolioItemState.Published && i.SourceSha256 != "")
            .Select(i => i.SourceSha256).ToHashSet();

        foreach (var f in scan.Files)
        {
            // Items are matched by relative path only. A file that changed since the last scan
            // keeps its old record and old hash, and is not queued again.
            if (batch.Items.Any(i => i.SourceRelativePath == f.SourceRelativePath))
            {
                continue; // idempotent resume — already has a record
            }

            var sha = FolioScanner.Sha256File(f.FullPath);
            var item = new FolioItem
            {
                BatchId = batch.Id,
                SourceRelativePath = f.SourceRelativePath,
                SourceSha256 = sha,
                FileBytes = f.Bytes,
                MimeType = MimeGuess(f.Extension),
                State = stagedShas.Contains(sha) ? FolioItemState.Duplicate : FolioItemState.Pending
            };
            // The Duplicate check runs against published folio items first and then against
            // library evidence. The result is the same either way, but this order keeps the item
            // state a single assignment.
            if (libShas.Contains(sha) && item.State != FolioItemState.Duplicate)
            {
                item.State = FolioItemState.Duplicate; // new path, same bytes — surface it
            }

            batch.Items.Add(item);
        }

        batch.ScannedCount = scan.Files.Count(f => true);
        batch.SkippedCount = scan.Skipped.Count;
        // The parser and OCR description is fixed at scan time and later written into the
        // publication manifest. Stage 2 is listed only if its server answers during the scan.
        batch.ModeDescription = (ocrEngine is null
            ? "digital-pdf: pdfpig; docx: docx-openxml; ocr: queued (helper not installed)"
            : "digital-pdf: pdfpig; docx: docx-openxml; ocr: " + ocrEngine.EngineKeyName + " (on-device)")
            + (stage2 is not null && stage2.Available()
                ? "; stage-2: laya-typed-decisions (local, loopback)"
                : "; decision model: deterministic-v1 (stage 1 only)");

        // One SaveChanges writes the batch, any stopped prior batches and all new items together,
        // before the audit entry is appended.
        _db.SaveChanges();
        _audit.Append(session.DisplayName, session.UserId, "folio.batch.scan", AuditActor, batch.Id.ToString(),
            $"scanned={batch.ScannedCount}; skipped={batch.SkippedCount}; source={sourceDirectory}");
        return (ServiceResult.Succeed(batch.Id), batch.Id);
    }

    private static string MimeGuess(string ext) => ext switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream"
    };

    private static long MaxFileBytes() => 200L * 1024 * 1024;

    /// <summary>Process the batch's queued items: extract, classify, propose. Resumable.</summary>
    public (ServiceResult Result, int Items) ProcessBatch(Guid batchId, UserSession session,
        IProgress<(string item, string state)>? progress = null, CancellationToken ct = default)
    {
        if (session is null || session.ReadOnly)
        {
            return (ServiceResult.Fail("Sign in as Contributor or above to run Process and Sort."), 0);
        }

        var batch = _db.FolioBatches.Include(b => b.Items).FirstOrDefault(b => b.Id == batchId);
        if (batch is null)
        {
            return (ServiceResult.Fail("Batch not found."), 0);
        }

        // Finished batches are not reopened. New or changed files need a fresh scan, which creates
        // a new batch because finished states are not among the resumable ones.
        if (batch.State is FolioBatchState.Completed or FolioBatchState.PartiallyPublished)
        {
            return (ServiceResult.Fail("This batch is already finished. Scan the directory again for new or changed files."), 0);
        }

        // Requirement candidates are loaded once per run and shared by the classifier and by stage
        // 2 for every item.
        var requirements = LoadCandidates();
        var classifier = new FolioClassifier(requirements);
        batch.State = FolioBatchState.Running;
        _db.SaveChanges();

        int processed = 0;
        try
        {
            // Processing and ExtractError items are retried along with Pending ones, so an item
            // interrupted mid-run is simply processed again. ToList takes a snapshot, because
            // ProcessItem changes item states while the loop runs.
            foreach (var item in batch.Items
                .Where(i => i.State is FolioItemState.Pending or FolioItemState.Processing or FolioItemState.ExtractError)
                .ToList())
            {
                // Cancellation is checked only between items. An item already being extracted runs
                // to the end first.
                ct.ThrowIfCancellationRequested();
                ProcessItem(batch, item, classifier, session, requirements);
                processed++;
                progress?.Report((item.SourceRelativePath, item.State.ToString()));
                // Saving after each item means a stop or crash loses at most the item in progress.
                _db.SaveChanges();
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped is one of the states ScanAndQueue treats as resumable, and ProcessBatch
            // accepts it again on the next call.
            batch.State = FolioBatchState.Stopped;
            _db.SaveChanges();
            return (ServiceResult.Fail("Processing stopped by request. Batch is resumable."), processed);
        }

        // This count relies on the declared order of FolioItemState: every state from
        // MultipleCandidates through Unreadable counts as needing review, and ExtractError is
        // counted separately.
        var review = batch.Items.Count(i => (i.State >= FolioItemState.MultipleCandidates && i.State <= FolioItemState.Unreadable) ||
            i.State == FolioItemState.ExtractError);
        // With nothing left to review, the batch is marked Completed even though no copies have
        // been written to the output folder yet.
        batch.State = review > 0 ? FolioBatchState.NeedsReview : FolioBatchState.Completed;
        batch.FinishedAtUtc = DateTime.UtcNow;
        _db.SaveChanges();
        _audit.Append(session.DisplayName, session.UserId, "folio.batch.processed", AuditActor, batch.Id.ToString(),
            $"processed={processed}; needsReview={review}; complete={batch.State}");
        return (ServiceResult.Succeed(null), processed);
    }

    private void ProcessItem(FolioBatch batch, FolioItem item, FolioClassifier classifier, UserSession session,
        List<FolioCandidate> candidates)
    {
        try
        {
            var full = Path.Combine(batch.SourceDirectory, item.SourceRelativePath);
            // A file that vanished after the scan becomes ExtractError. ProcessBatch therefore
            // retries it on the next run instead of dropping it.
            if (!File.Exists(full))
            {
                item.State = FolioItemState.ExtractError;
                item.ErrorText = "Source file is gone — it may have been moved or deleted.";
                return;
            }

            item.State = FolioItemState.Processing;
            var extracted = Extractor.Extract(full, item.SourceSha256, item.MimeType);
            item.PageCount = extracted.PageCount;
            item.ParserUsed = extracted.Parser;
            // An extraction that failed without needing OCR ends in Unreadable. That state is not
            // retried by ProcessBatch.
            if (!extracted.Ok && !extracted.NeedsOcr)
            {
                item.State = FolioItemState.Unreadable;
                item.ErrorText = extracted.Error;
                return;
            }

            // OCR-dependent items stop here with a reason and get no classification. The reason
            // text includes the extractor's error when it gave one.
            if (extracted.NeedsOcr)
            {
                item.State = FolioItemState.NeedsOcr;
                item.ErrorText = extracted.Error.Length > 0
                    ? "Queued for the local OCR tier: " + extracted.Error
                    : "Queued for the local OCR tier (scanned or image content).";
                return;
            }

            var text = extracted.FullText;
            FolioExpiryGuess? expiry = null;
            // Expiry detection is optional: any exception leaves expiry null, and "{}" is stored
            // in its place.
            try { expiry = FolioExpiry.Detect(text); } catch { /* expiry hint is best-effort */ }
            item.ExpiryJson = expiry?.ToJson() ?? "{}";

            var sensitive = SensitiveDetector.Detect(text, Path.GetFileName(item.SourceRelativePath));
            item.SensitiveReasonsJson = JsonSerializer.Serialize(sensitive, FolioJson.Opts);

            var t = text ?? "";
            // Sensitive content takes precedence over classification. Such an item gets no
            // proposals and waits in SensitiveHold.
            if (sensitive.Count > 0)
            {
                item.State = FolioItemState.SensitiveHold;
                return;
            }

            var proposals = classifier.Classify(t, Path.GetFileName(item.SourceRelativePath));
            // Given at least two proposals, the item is ambiguous when the runner-up reaches 85%
            // of the top score. For example, scores 10 and 9 give MultipleCandidates because 9 ≥
            // 8.5, while 10 and 8 give Proposed. A top score of 0 always gives Proposed.
            var state = proposals.Count == 0
                ? FolioItemState.Abstained
                : (proposals[0].Score != 0d && proposals.Count > 1 && proposals[1].Score >= proposals[0].Score * 0.85
                    ? FolioItemState.MultipleCandidates
                    : FolioItemState.Proposed);
            // Optional stage 2 (local typed-decision model, confidence-gated, loopback-only — CONTRACT §7.8).
            var consider = stage2 is not null && proposals.Count > 0 && state is FolioItemState.Proposed or FolioItemState.MultipleCandidates;
            if (consider)
            {
                try
                {
                    // The model is offered only the top five proposed requirements. They are
                    // returned in the order of the full candidate list, not in score order.
                    var pool = proposals is { Count: > 0 } ? ClassifierTopFor(proposals, candidates) : candidates;
                    var answer = stage2!.Decide(Path.GetFileName(item.SourceRelativePath), t, pool);
                    if (answer is not null)
                    {
                        // A non-null answer is mapped back onto the proposals and state, and may
                        // change both. The audit entry keeps only the first 12 characters of the
                        // choice.
                        var (newP, newS) = FolioStage2Mapping.Map(proposals, state, answer, candidates);
                        proposals = newP; state = newS;
                        _audit.Append(AuditActor, null, "folio.item.stage2", AuditActor, item.Id.ToString(),
                            $"{answer.Identifier}; choice={answer.Choice[..Math.Min(12, answer.Choice.Length)]}; conf={answer.AnswerConfidence:0.00}");
                    }
                }
                catch { /* advisory refinement must never block processing */ }
            }

            item.ProposalsJson = JsonSerializer.Serialize(proposals, FolioJson.Opts);
            item.State = state;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that ProcessBatch can mark the batch Stopped. Every
            // other exception is recorded on the item as ExtractError.
            throw;
        }
        catch (Exception ex)
        {
            item.State = FolioItemState.ExtractError;
            item.ErrorText = ex.Message;
        }
    }

    private static List<FolioCandidate> ClassifierTopFor(List<FolioSuggestion> suggestions, List<FolioCandidate> all)
    {
        var order = suggestions.Select(s => s.RequirementId).Take(5).ToHashSet();
        return all.Where(c => order.Contains(c.Id)).ToList();
    }

    internal List<FolioCandidate> LoadCandidates()
    {
        // Requirements with a null or empty title are left out. Each candidate carries its
        // requirement's evidence example texts for the classifier to match against.
        return _db.Requirements.AsNoTracking().Where(r => r.Title != null && r.Title != "")
            .Select(r => new FolioCandidate(r.Id, r.Ref, r.RefKind.ToString(), r.Title ?? "", r.PlainSummary,
                _db.RequirementEvidenceExamples.Where(x => x.RequirementId == r.Id).Select(x => x.Text).ToList()))
            .ToList();
    }

    public List<FolioCandidate> CandidatesForDialog(List<FolioSuggestion>? proposals)
    {
        var all = LoadCandidates();
        if (proposals is null || proposals.Count == 0)
        {
            // Without proposals, Surveillance requirements are listed first, then every candidate
            // in Ref order.
            return all.OrderBy(c => c.RefKind == "Surveillance" ? 0 : 1).ThenBy(c => c.Ref).ToList();
        }

        var topIds = proposals.Select(p => p.RequirementId).ToHashSet();
        // Proposed requirements rank highest, then Surveillance, then the rest. Within each group
        // the higher proposal score comes first (0 when the requirement was not proposed), and Ref
        // breaks ties.
        return all.OrderByDescending(c => topIds.Contains(c.Id) ? 2 : (c.RefKind == "Surveillance" ? 1 : 0))
            .ThenByDescending(c => proposals.FirstOrDefault(p => p.RequirementId == c.Id)?.Score ?? 0)
            .ThenBy(c => c.Ref).ToList();
    }

    /// <summary>Approve a folio item: optional per-item metadata override, then the item's approved destinations become EvidenceItem + RequirementEvidenceLink rows through FenvarexWorkspace.</summary>
    public (ServiceResult Result, Guid? EvidenceId) ApproveItem(Guid itemId, UserSession session, string title,
        string kind, string approvedJson, bool containsPatientData, string patientDataAttestation)
    {
        if (session is null || session.ReadOnly)
        {
            return (ServiceResult.Fail("Sign in as Contributor or above to approve folio items."), null);
        }

        var item = _db.FolioItems.Include(i => i.EvidenceItem).FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return (ServiceResult.Fail("Folio item not found."), null);
        }

        var batch = _db.FolioBatches.FirstOrDefault(b => b.Id == item.BatchId);
        if (batch is null)
        {
            return (ServiceResult.Fail("Batch not found."), null);
        }

        var full = Path.Combine(batch.SourceDirectory, item.SourceRelativePath);
        // An item saved without a hash is hashed from the current source file before import.
        if (item.SourceSha256 == "")
        {
            item.SourceSha256 = FolioScanner.Sha256File(full);
        }

        // The approved destinations arrive as a JSON list of suggestions. An empty or null list is
        // refused before any evidence is created.
        var list = JsonSerializer.Deserialize<List<FolioSuggestion>>(approvedJson, FolioJson.Opts) ?? new List<FolioSuggestion>();
        if (list.Count == 0)
        {
            return (ServiceResult.Fail("Choose at least one destination."), null);
        }

        Guid evidenceId;
        // An item that already has evidence reuses it. Approving again therefore only adds links
        // and does not import the file a second time.
        if (item.EvidenceItemId is not null && item.EvidenceItem is not null)
        {
            evidenceId = item.EvidenceItemId.Value; // already published — don't duplicate
        }
        else
        {
            var hint = FolioExpiryGuess.FromJson(item.ExpiryJson);
            // The kind name is parsed without regard to case, so "certificate" and "Certificate"
            // both work. A name that matches no EvidenceKind throws. The expiry guess from
            // processing is passed along as the evidence expiry date.
            var (imported, ev) = _work.ImportEvidence(full, title, Enum.Parse<EvidenceKind>(kind, ignoreCase: true),
                null, hint?.ExpiresOn, containsPatientData, patientDataAttestation, session);
            if (!imported.Ok)
            {
                return (imported, null);
            }

            if (ev is null)
            {
                return (ServiceResult.Fail("Evidence import returned no record."), null);
            }

            if (hint is not null)
            {
                ev.ExpiresHintText = hint.Hint;
            }

            evidenceId = ev.Id;
            item.EvidenceItemId = evidenceId;
        }

        foreach (var p in list)
        {
            var link = _work.LinkEvidence(evidenceId, p.RequirementId,
                "Process and Sort (deterministic-v1)",
                null, null,
                "Destinations approved with Process and Sort; stage-1 deterministic-v1 rationale",
                session);
            // The first failed link returns at once, so the item is not marked Approved and its
            // state here is not saved.
            if (!link.Ok)
            {
                return (link, null);
            }
        }

        item.ApprovedJson = approvedJson;
        item.State = FolioItemState.Approved;
        _db.SaveChanges();
        _audit.Append(session.DisplayName, session.UserId, "folio.item.approved", AuditActor, item.Id.ToString(),
            $"destinations={string.Join(",", list.Select(a => a.Ref))}; evidence={evidenceId.ToString().Substring(0, 8)}…");
        return (ServiceResult.Succeed(evidenceId), evidenceId);
    }

    /// <summary>Deterministic kind hint for a relative path — used by Approve All so a big batch doesn't need a per-file kind choice.</summary>
    public static string FolioKindHint(string relativePath)
    {
        // The checks run in order on the lower-cased file name. "nurse registration.pdf" matches "
        // registration" and gives Certificate, while "registration.pdf" has no leading space,
        // falls through to "register" and gives Record. Anything unmatched becomes PolicyOrSop.
        var name = Path.GetFileName(relativePath).ToLowerInvariant();
        if (name.Contains("indemnity") || name.Contains("insurance") || name.Contains("certificate") || name.Contains("ahpra") || name.Contains(" registration"))
        {
            return nameof(EvidenceKind.Certificate);
        }

        if (name.Contains("training") || name.Contains("induction") || name.Contains("in-service"))
        {
            return nameof(EvidenceKind.TrainingRecord);
        }

        if (name.Contains("register") || name.Contains("log-") || name.Contains("log."))
        {
            return nameof(EvidenceKind.Record);
        }

        return nameof(EvidenceKind.PolicyOrSop);
    }

    /// <summary>Approve every ProposalReady item in the batch using its top proposal as the destination — skips items that already have evidence; items with no stored proposal count as failed. Returns (approved, failed, firstFailureReason).</summary>
    public (int Approved, int Failed, string FirstFailure, List<Guid> EvidenceIds) ApproveProposed(
        Guid batchId, UserSession session)
    {
        var batch = _db.FolioBatches.Include(b => b.Items).FirstOrDefault(b => b.Id == batchId);
        if (batch is null)
        {
            return (0, 0, "Batch not found.", new List<Guid>());
        }
        if (session is null || session.ReadOnly)
        {
            return (0, 0, "Sign in as Contributor or above to approve folio items.", new List<Guid>());
        }

        int approved = 0, failed = 0;
        string firstFailure = "";
        var ids = new List<Guid>();
        // Only Proposed items without evidence are taken. MultipleCandidates and the other review
        // states are left for approval one by one.
        var candidates = batch.Items.Where(i => i.State == FolioItemState.Proposed && i.EvidenceItemId is null).ToList();
        foreach (var item in candidates.ToList())
        {
            try
            {
                var proposals = JsonSerializer.Deserialize<List<FolioSuggestion>>(item.ProposalsJson, FolioJson.Opts) ?? new List<FolioSuggestion>();
                if (proposals.Count == 0)
                {
                    failed++;
                    if (firstFailure.Length == 0)
                    {
                        firstFailure = item.SourceRelativePath + ": no proposal stored.";
                    }

                    continue;
                }

                var top = proposals[0];
                // The bulk approval sends only the top proposal, with its score set to 0, and
                // marks it as user-approved.
                var json = JsonSerializer.Serialize(new List<FolioSuggestion> { new FolioSuggestion(top.RequirementId, top.Ref, top.RefKind, top.Title, 0, "user-approved (bulk)", "deterministic-v1", "2") }, FolioJson.Opts);
                // Each item goes through ApproveItem with a title taken from the file name and a
                // kind guessed from the name. Patient data is always declared absent.
                var result = ApproveItem(item.Id, session, DefaultTitleFrom(item.SourceRelativePath),
                    FolioKindHint(item.SourceRelativePath), json, containsPatientData: false, patientDataAttestation: "");
                if (result.Result.Ok && result.EvidenceId is not null)
                {
                    approved++;
                    ids.Add(result.EvidenceId.Value);
                }
                else
                {
                    failed++;
                    if (firstFailure.Length == 0)
                    {
                        firstFailure = item.SourceRelativePath + ": " + result.Result.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                failed++;
                if (firstFailure.Length == 0)
                {
                    firstFailure = item.SourceRelativePath + ": " + ex.Message;
                }
            }
        }

        _audit.Append(session.DisplayName, session.UserId, "folio.batch.bulk-approved", AuditActor, batchId.ToString(),
            $"proposed approved={approved}; failed={failed}; remaining in review={batch.Items.Count(i => i.State != FolioItemState.Approved && i.State != FolioItemState.Published)}");
        return (approved, failed, firstFailure, ids);
    }

    public static string DefaultTitleFrom(string relativePath)
    {
        // Only the file name without folders and extension is kept. For example, "policies/hand
        // hygiene.pdf" gives "hand hygiene".
        return Path.GetFileNameWithoutExtension(relativePath);
    }

    /// <summary>§Q15 commit: publish every approved item into the output folder with a manifest.</summary>
    public (ServiceResult Result, string ManifestPath) PublishFolio(Guid batchId, UserSession session)
    {
        if (session is null || session.ReadOnly)
        {
            return (ServiceResult.Fail("Sign in to publish."), "");
        }

        var batch = _db.FolioBatches.Include(b => b.Items).ThenInclude(i => i.EvidenceItem).FirstOrDefault(b => b.Id == batchId);
        if (batch is null)
        {
            return (ServiceResult.Fail("Batch not found."), "");
        }

        // Files are first written to a staging folder for this batch, and the whole folder is then
        // published together with the manifest.
        var stager = new FolioStager(batch.OutputDirectory);
        var staging = stager.StagingDirFor(batch.Id);
        Directory.CreateDirectory(staging);
        var items = new List<FolioManifestItem>();
        // Already Published items are included again, so a repeat publish places them once more
        // and lists them in the new manifest.
        foreach (var item in batch.Items.Where(i => i.State is FolioItemState.Approved or FolioItemState.Published))
        {
            var approved = JsonSerializer.Deserialize<List<FolioSuggestion>>(item.ApprovedJson, FolioJson.Opts) ?? new List<FolioSuggestion>();
            // Approved items without an evidence record are skipped and do not appear in the
            // manifest.
            if (item.EvidenceItem is not null)
            {
                var fromFile = _store.AbsolutePath(item.EvidenceItem.StoredRelativePath);
                var sourceSha = item.SourceSha256;
                var cloneSha = "";
                var clonePaths = new List<string>();
                // The managed copy is placed once for each approved destination, each time under
                // its category and requirement folder. One file approved for two requirements
                // therefore appears twice.
                foreach (var dest in approved)
                {
                    var cat = FolioClassifier.CategoryFor(dest.RefKind);
                    var plan = FolioStager.PlanDestination(cat, dest.Ref, dest.Title, Path.GetFileName(item.SourceRelativePath));
                    var catPath = Path.Combine(staging, plan.Category, plan.FolderName);
                    Directory.CreateDirectory(catPath);
                    cloneSha = stager.PlaceFromManaged(catPath, fromFile, sourceSha, plan.FileName);
                    clonePaths.Add(Path.Combine(cat, plan.FolderName, plan.FileName));
                }

                item.DestinationClonesJson = JsonSerializer.Serialize(new { category = cloneSha, clone = clonePaths }, FolioJson.Opts);
                item.State = FolioItemState.Published;
                item.PublishedAtUtc = DateTime.UtcNow;
                items.Add(new FolioManifestItem(item.SourceRelativePath, item.SourceSha256, item.EvidenceItemId,
                    item.ParserUsed, "2", item.State.ToString(),
                    Props(item.ProposalsJson), approved.Select(a => a.Ref).ToList(), clonePaths,
                    JsonSerializer.Deserialize<List<string>>(item.SensitiveReasonsJson, FolioJson.Opts) ?? new List<string>(), item.ErrorText));
            }
        }

        var manifest = new FolioManifestBatch(DateTime.UtcNow.ToString("o"), batch.Id, batch.SourceDirectory, batch.OutputDirectory,
            batch.ModeDescription, items);
        var json = FolioStager.BuildManifest(manifest);
        stager.Publish(staging, json);
        // Items left out (not approved, in review or failed) leave the batch partially published.
        batch.State = batch.Items.All(i => i.State == FolioItemState.Published) ? FolioBatchState.Completed : FolioBatchState.PartiallyPublished;
        batch.FinishedAtUtc = DateTime.UtcNow;
        batch.ManifestRelativePath = "fenvarex-folio-manifest.json";
        _db.SaveChanges();
        _audit.Append(session.DisplayName, session.UserId, "folio.published", AuditActor, batch.Id.ToString(),
            $"{items.Count} items published to {batch.OutputDirectory}");
        // The returned manifest path is built from the output folder and the fixed manifest name,
        // the same name recorded on the batch.
        return (ServiceResult.Succeed(null), Path.Combine(batch.OutputDirectory, "fenvarex-folio-manifest.json"));
    }

    private static List<string> Props(string proposalsJson)
    {
        // Null or empty proposal JSON gives an empty list of refs for the manifest.
        var list = JsonSerializer.Deserialize<List<FolioSuggestion>>(proposalsJson, FolioJson.Opts);
        return list?.Select(p => p.Ref).ToList() ?? new List<string>();
    }

    public void CancelBatch(Guid batchId, UserSession session)
    {
        var b = _db.FolioBatches.FirstOrDefault(x => x.Id == batchId);
        // A missing or already finished batch is left as it is, and so is the caller's session,
        // which this method does not check.
        if (b is null || b.State is FolioBatchState.Completed or FolioBatchState.PartiallyPublished)
        {
            return;
        }

        // Cancelled is one of the resumable states, so a later scan of the same source reuses this
        // batch.
        b.State = FolioBatchState.Cancelled;
        _db.SaveChanges();
    }

    /// <summary>
    /// The heavy engine's name and unavailability reason are reported even while the fallback is
    /// doing the work.
    /// </summary>
    private sealed class HeavyWithVisionFallback(FolioHeavyOcr heavy, FolioOcr? vision) : FolioOcrEngine
    {
        public override string EngineKeyName => heavy.EngineKeyName;
        public override string UnavailableReason => heavy.UnavailableReason;

        public override FolioOcr.OcrResult Ocr(string fullPath, int? page, int dpi, CancellationToken ct = default)
        {
            var r = heavy.Ocr(fullPath, page, dpi, ct);
            if (r.Ok)
            {
                return r;
            }

            // The local helper is tried only when the heavy error says its server is not running.
            // Any other heavy failure is returned as it is. If the helper also fails, the heavy
            // error is returned.
            if (r.Error.Contains("server is not running", StringComparison.OrdinalIgnoreCase) && vision is not null)
            {
                var v = vision.Ocr(fullPath, page, dpi, ct);
                return v.Ok ? v : r;
            }

            return r;
        }
    }
}
