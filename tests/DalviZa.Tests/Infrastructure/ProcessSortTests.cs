/*
 * Runs the folio pipeline over a scratch folder of files. ScanAndQueue records a batch of the
 * files it accepts, and ProcessBatch reads each item and stores ranked requirement proposals as
 * JSON. ApproveProposed turns top proposals into evidence links, and PublishFolio copies the files
 * out with a manifest. Each test uses its own Bench, whose constructor first makes sure the OCR
 * helper and stage-2 server settings exist, then imports the repository seed and signs in the
 * owner. Separate tests cover stopping and resuming a batch, and the classifier and sensitive-data
 * detector on plain strings.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.ProcessSort;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Tests.Infrastructure;

/// <summary>The folio pipeline through FolioWorkspace as App joins it, with the OCR helper and the
/// stage-2 server from stubs/ (the settings FENVAREX_OCR_HELPER and FENVAREX_LAYA_URL point at them).</summary>
public class ProcessSortTests
{
    /// <summary>
    /// Lock object that makes Settings run for one caller at a time. The server start and the
    /// variable writes then happen at most once, even if tests run concurrently.
    /// </summary>
    private static readonly object Setup = new();

    private static void Settings()
    {
        lock (Setup)
        {
            // The pattern treats both an unset and an empty variable as missing; a value already
            // set outside the tests is left as it is.
            if (Environment.GetEnvironmentVariable("FENVAREX_OCR_HELPER") is not { Length: > 0 })
                Environment.SetEnvironmentVariable("FENVAREX_OCR_HELPER", Path.Combine(SeedPackTests.RepoRoot(), "stubs", "ocr", "fenvarex-ocr"));
            if (Environment.GetEnvironmentVariable("FENVAREX_LAYA_URL") is not { Length: > 0 })
            {
                // Listening on port 0 lets the system pick a free port. The listener is stopped
                // straight away so the Python server can bind that port.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                var port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                var server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(SeedPackTests.RepoRoot(), "stubs", "stage2", "laya-server.py"), "--port", port.ToString()]))!;
                // The server process is killed when the test process exits.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
                Environment.SetEnvironmentVariable("FENVAREX_LAYA_URL", $"http://localhost:{port}");
                // Polls up to 50 times at 100 ms, about five seconds, for the stage-2 server to
                // report itself available. If it never does, the loop simply ends without error.
                for (var i = 0; i < 50 && !new FolioDecisionStage2(null).Available(); i++) Thread.Sleep(100);
            }
        }
    }

    private sealed class Bench : IDisposable
    {
        /// <summary>
        /// Each Bench owns a fresh Workbench, so its database, store and folders are removed on
        /// Dispose.
        /// </summary>
        public readonly Workbench W = new();
        public readonly UserSession Owner;
        public readonly FolioWorkspace Folio;
        public readonly string Source, Output;

        public Bench(bool stage2)
        {
            // Settings must run before a FolioDecisionStage2 is created further down this
            // constructor.
            Settings();
            new SeedImporter(W.Db, W.Store, W.Audit, SeedPackTests.RepoRoot()).ImportAll();
            Owner = W.Owner();
            // The folio cache lives under the workbench root, so it is deleted along with it.
            Folio = new FolioWorkspace(W.Db, W.Workspace, W.Store, W.Audit, Path.Combine(W.Root, "folio-cache"));
            if (stage2) Folio.SetStage2(new FolioDecisionStage2(null));
            Source = Path.Combine(W.Root, "scans");
            // Only the source folder is created here; the output path is handed to ScanAndQueue as
            // it is.
            Output = Path.Combine(W.Root, "folio-out");
            Directory.CreateDirectory(Source);
        }

        public void Add(string name, byte[] bytes)
        {
            // Creates any subfolder in the name, so "copy/terms.pdf" lands in a copy folder under
            // the source.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Source, name))!);
            File.WriteAllBytes(Path.Combine(Source, name), bytes);
        }

        /// <summary>
        /// Looks an item up by its path relative to the source folder, as given to Add. Single
        /// throws unless the scan recorded exactly one such item.
        /// </summary>
        public FolioItem Item(string name) => W.Db.FolioItems.Single(i => i.SourceRelativePath == name);

        public void Dispose() => W.Dispose();
    }

    private static byte[] Docx(string text)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true and the archive is disposed at the end of this inner block. That
        // writes the zip's closing records into ms before ToArray reads it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
                w.Write("<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
            // The text is interpolated without escaping, so callers must pass text free of XML
            // special characters.
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write($"<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a sample PDF from the vendored pack under the repository root.
    /// </summary>
    private static byte[] SamplePdf(string file) =>
        File.ReadAllBytes(Path.Combine(SeedPackTests.RepoRoot(), "vendor", "fenvarex-pack", "website-scrape", "downloads", file));

    [Fact]
    public void Scan_and_process_read_each_kind_refuse_a_mismatch_and_mark_a_duplicate()
    {
        using var b = new Bench(stage2: false);
        b.Add("incident-register.pdf", SamplePdf("folio-standard-extract.pdf"));
        // The terms PDF is imported as evidence first, so the same bytes scanned later as
        // copy/terms.pdf are marked Duplicate.
        b.W.Workspace.ImportEvidence(b.W.WriteFile("terms.pdf", SamplePdf("folio-terms.pdf")), "Terms", EvidenceKind.Other, null, null, false, "", b.Owner);
        b.Add("copy/terms.pdf", SamplePdf("folio-terms.pdf"));
        b.Add("fridge-photo.png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "photo-fridge.png")));
        b.Add("privacy-policy.docx", Docx("Privacy: patient information is kept secure and shared only as needed."));
        // Image bytes under a .pdf name fail the signature check. The scan skips this one file,
        // counts it as skipped and records its name in the scan errors.
        b.Add("not-really.pdf", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "photo-fridge.png")));

        var (scan, batchId) = b.Folio.ScanAndQueue(b.Owner, b.Source, b.Output);
        Assert.True(scan.Ok, scan.Error);
        var batch = b.W.Db.FolioBatches.Single();
        Assert.Equal(1, batch.SkippedCount);
        Assert.Contains("not-really.pdf", batch.ScanErrorsJson);

        // Processing reads the accepted files, and each item's ParserUsed records how it was read.
        var (run, processed) = b.Folio.ProcessBatch(batchId!.Value, b.Owner);

        Assert.True(run.Ok, run.Error);
        Assert.Equal(FolioItemState.Duplicate, b.Item("copy/terms.pdf").State);
        Assert.Contains("pdf", b.Item("incident-register.pdf").ParserUsed, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("docx-openxml", b.Item("privacy-policy.docx").ParserUsed);
        var photo = b.Item("fridge-photo.png");
        Assert.Contains("tesseract-stand-in", photo.ParserUsed);
        // The photo still yields at least one proposal.
        Assert.NotEqual("[]", photo.ProposalsJson);

        // Proposals are stored as JSON on the item and read back with the same options the
        // pipeline uses.
        var proposals = JsonSerializer.Deserialize<List<FolioSuggestion>>(b.Item("incident-register.pdf").ProposalsJson, FolioJson.Opts)!;
        Assert.Contains(proposals, p => p.RequirementId == b.W.Db.Requirements.Single(r => r.Ref == "1.1.2.4").Id);
    }

    [Fact]
    public void Stage_two_answers_and_its_pick_is_recorded()
    {
        using var b = new Bench(stage2: true);
        b.Add("fridge-log.docx", Docx("Refrigerator temperatures logged twice daily; cold chain excursion response recorded."));
        var (_, batchId) = b.Folio.ScanAndQueue(b.Owner, b.Source, b.Output);
        b.Folio.ProcessBatch(batchId!.Value, b.Owner);
        // The stage-2 call leaves an audit event. Its pick is the first proposal, with a rationale
        // beginning "stage-2 pick".
        Assert.Contains(b.W.Db.AuditEvents, e => e.Action == "folio.item.stage2");
        var top = JsonSerializer.Deserialize<List<FolioSuggestion>>(b.Item("fridge-log.docx").ProposalsJson, FolioJson.Opts)![0];
        Assert.Equal(b.W.Db.Requirements.Single(r => r.Ref == "2.3.1").Id, top.RequirementId);
        Assert.StartsWith("stage-2 pick", top.Rationale);
    }

    [Fact]
    public void Approved_proposals_become_linked_evidence_and_publish_writes_a_verified_manifest()
    {
        using var b = new Bench(stage2: false);
        b.Add("incident-register.docx", Docx("Incident register 1.1.2.4: every dispensing incident recorded and reviewed."));
        b.Add("training-policy.pdf", SamplePdf("folio-training-policy.pdf"));
        var (_, batchId) = b.Folio.ScanAndQueue(b.Owner, b.Source, b.Output);
        b.Folio.ProcessBatch(batchId!.Value, b.Owner);

        // Published before anything is approved, the batch is only partially published.
        Assert.True(b.Folio.PublishFolio(batchId.Value, b.Owner).Result.Ok);
        Assert.Equal(FolioBatchState.PartiallyPublished, b.W.Db.FolioBatches.Single().State);

        // The total is asserted first so that a failure shows the first failure message; the exact
        // counts follow.
        var (approved, failed, firstFailure, evidenceIds) = b.Folio.ApproveProposed(batchId.Value, b.Owner);
        Assert.True(approved >= 1, firstFailure);
        Assert.Equal(0, failed);
        Assert.Equal(2, approved);
        foreach (var item in b.W.Db.FolioItems.ToList())
        {
            var top = JsonSerializer.Deserialize<List<FolioSuggestion>>(item.ProposalsJson, FolioJson.Opts)![0];
            // Each item's first proposal must now exist as an evidence link from that requirement
            // to the evidence item the approval created.
            Assert.Contains(b.W.Db.EvidenceLinks, l => l.RequirementId == top.RequirementId && l.EvidenceItemId == item.EvidenceItemId);
        }

        var (published, manifestPath) = b.Folio.PublishFolio(batchId.Value, b.Owner);
        Assert.True(published.Ok, published.Error);
        Assert.Equal(FolioBatchState.Completed, b.W.Db.FolioBatches.Single().State);
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        // Published paths in the manifest are relative to the manifest's own folder.
        var outRoot = Path.GetDirectoryName(manifestPath)!;
        var checkedFiles = 0;
        foreach (var item in manifest.RootElement.GetProperty("items").EnumerateArray())
            foreach (var path in item.GetProperty("publishedPaths").EnumerateArray())
            {
                // Each published file must hash to its source's SHA-256, so publishing keeps the
                // bytes unchanged.
                Assert.Equal(item.GetProperty("sourceSha256").GetString(), AttachmentStore.Sha256Hex(File.ReadAllBytes(Path.Combine(outRoot, path.GetString()!))));
                checkedFiles++;
            }
        // At least one published file is expected for each approved item.
        Assert.True(checkedFiles >= approved);
    }

    [Fact]
    public void A_stopped_batch_resumes_where_it_left_off()
    {
        using var b = new Bench(stage2: false);
        b.Add("a.docx", Docx("Keep the register of certificates current."));
        b.Add("b.docx", Docx("Lodge the annual attestation statement."));
        var (_, batchId) = b.Folio.ScanAndQueue(b.Owner, b.Source, b.Output);
        using var cts = new CancellationTokenSource();
        // Progress cancels the token when the first item is reported, so the run stops after one
        // of the two items.
        var progress = new Progress(cts);
        var (stopped, _) = b.Folio.ProcessBatch(batchId!.Value, b.Owner, progress, cts.Token);
        Assert.False(stopped.Ok);
        Assert.Equal(FolioBatchState.Stopped, b.W.Db.FolioBatches.Single().State);
        // Scanned again with another output folder, the resumed batch publishes there.
        var otherOutput = Path.Combine(b.W.Root, "folio-out-2");
        // Rescanning the same source returns the stopped batch's id instead of a new batch, and
        // records the new output folder on it.
        Assert.Equal(batchId, b.Folio.ScanAndQueue(b.Owner, b.Source, otherOutput).Item2);
        Assert.Equal(otherOutput, b.W.Db.FolioBatches.Single().OutputDirectory);

        var (resumed, count) = b.Folio.ProcessBatch(batchId.Value, b.Owner);
        Assert.True(resumed.Ok, resumed.Error);
        // After the resumed run, no item is left pending or mid-processing.
        Assert.DoesNotContain(b.W.Db.FolioItems, i => i.State is FolioItemState.Pending or FolioItemState.Processing);
    }

    [Fact]
    public void Classifier_matches_every_reference_in_the_text_and_the_detector_flags_medicare_and_birth_dates()
    {
        var classifier = new FolioClassifier([
            new FolioCandidate(Guid.NewGuid(), "REM-01", "Surveillance", "Fridge temperature log", "", []),
            new FolioCandidate(Guid.NewGuid(), "REM-02", "Surveillance", "Incident register export", "", [])]);
        // The text names both references. REM-02 appearing among the results shows that matching
        // does not stop at the first reference.
        Assert.Contains(classifier.Classify("Evidence for REM-01 and REM-02.", "evidence.pdf"), s => s.Ref == "REM-02");

        // A Medicare card number and a labelled birth date are flagged, while a date next to a
        // fridge log is not.
        Assert.NotEmpty(SensitiveDetector.Detect("Medicare card 2123456701", "scan.pdf"));
        Assert.NotEmpty(SensitiveDetector.Detect("Birth date: 04.05.1961", "scan.pdf"));
        Assert.Empty(SensitiveDetector.Detect("Fridge log 04.05.2026", "scan.pdf"));
    }

    /// <summary>Cancels the run as soon as the first item is reported done.</summary>
    private sealed class Progress(CancellationTokenSource cts) : IProgress<(string item, string state)>
    {
        /// <summary>
        /// Cancel on an already cancelled source does nothing, so any later reports are harmless.
        /// </summary>
        public void Report((string item, string state) value) => cts.Cancel();
    }
}
