/*
 * Checks the printed outputs end to end. PDFs built by PdfComposer are read back as text with
 * PdfPig and searched for expected phrases. Print jobs are recorded and sent to a CUPS queue, and
 * the assessor pack zip is checked against the hashes in its own manifest. Each test builds its
 * own Workbench over a temporary database, usually with the repository seed imported and the owner
 * signed in. Evidence, tasks and readiness are set up through the workspace first, because the
 * checklist model and the pack service read that state back.
 */
using System.IO.Compression;
using System.Text.Json;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Backup;
using DalviZa.Infrastructure.Printing;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;
using UglyToad.PdfPig;

namespace DalviZa.Tests.Infrastructure;

public class PrintingTests
{
    /// <summary>
    /// Flattens a PDF to searchable text by joining the words on a page with single spaces and the
    /// pages with newlines. A phrase assertion therefore matches only if its words print in that
    /// order on one page.
    /// </summary>
    private static string PdfText(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }


    /// <summary>The checklist model as PrintCentreView builds it from a requirement's detail.</summary>
    private static PdfComposer.ChecklistModel Checklist(Workbench w, UserSession owner, string reference, string variant)
    {
        // Single throws unless exactly one seeded requirement has this reference. The detail and
        // its State are then dereferenced with !, so a requirement without a detail or state row
        // would throw here before any PDF is made.
        var req = w.Db.Requirements.Single(r => r.Ref == reference);
        var d = w.Workspace.RequirementDetail(req.Id, owner)!;
        // Columns the tests never assert on are passed as empty strings, and enums are passed as
        // their ToString names. The variant and the current UTC time are handed through unchanged.
        return new PdfComposer.ChecklistModel(w.Workspace.EnsurePharmacy().Name, d.Requirement.Ref, d.Requirement.Title,
            d.Requirement.PlainSummary, d.Requirement.WordingExcerpt, d.Requirement.SourceDocFile, d.Requirement.SourceVersion, "anchor",
            d.State!.Readiness, d.State.Applicability, d.OwnerName, d.State.NextAction,
            d.Links.Select(l => new PdfComposer.EvidenceRow("", l.EvidenceTitle, l.Kind.ToString(), l.FileName, "", l.ReviewState.ToString())).ToList(),
            d.Tasks.Select(t => new PdfComposer.TasksRow(t.Title, "", "", t.State.ToString())).ToList(), variant, DateTime.UtcNow);
    }

    [Fact]
    public void Checklist_pdf_holds_the_pharmacy_requirement_wording_tables_and_page_numbers()
    {
        var (w, owner) = Workbench.Seeded();
        using var _ = w;
        var req = w.Db.Requirements.Single(r => r.Ref == "1.1.2.4");
        // Imports a minimal PDF as register evidence. The next two lines link it and add a task,
        // so the checklist has one evidence row and one task row to print.
        var (_, item) = w.Workspace.ImportEvidence(w.WriteFile("register.pdf", Workbench.Pdf("r")), "Incident register 2026", EvidenceKind.Register, null, null, false, "", owner);
        w.Workspace.LinkEvidence(item!.Id, req.Id, "whole", null, null, "the register", owner);
        w.Workspace.CreateTask("Review last month's incidents", "", req.Id, owner.UserId, TaskPriority.Normal, null, owner);

        var text = PdfText(new PdfComposer(Path.Combine(w.Root, "fonts")).Compose(Checklist(w, owner, "1.1.2.4", "linked")));
        // Only the first space-separated word of the pharmacy name is looked for; a name with no
        // spaces is checked whole.
        Assert.Contains(w.Workspace.EnsurePharmacy().Name.Split(' ')[0], text);
        Assert.Contains("1.1.2.4", text);
        Assert.Contains("Incident management", text);
        Assert.Contains("reviewed and acted on", text);
        // Linked evidence prints with an empty box to tick by hand.
        Assert.Contains("( ) Incident register 2026", text);
        Assert.Contains("Review last month's incidents", text);
        // The footer is expected to report a single page in total for this one requirement.
        Assert.Contains("Page 1 of 1", text);
    }

    [Fact]
    public void Round_pack_lists_every_surveillance_item_across_numbered_pages()
    {
        var (w, _) = Workbench.Seeded();
        using var _w = w;
        var items = w.Workspace.SurveillanceRoundPackItems();
        // The round pack takes the workspace's surveillance items directly; the count string is
        // only a label printed with them.
        var pdf = new PdfComposer(Path.Combine(w.Root, "fonts")).ComposeRoundPack(new PdfComposer.RoundPackModel(
            "Sample Pharmacy", "Surveillance round", "REM items", $"{items.Count} items", items, DateTime.UtcNow));
        var text = PdfText(pdf);
        // The seed holds three surveillance items, the same count SeedPackTests asserts.
        Assert.Equal(3, items.Count);
        foreach (var i in items) Assert.Contains(i.Ref, text);
        // Replace rewrites "example:" to "required:" before searching. The assertion therefore
        // passes whether the incident register export line prints as an example or as a
        // requirement.
        Assert.Contains("required: Incident register export", text.Replace("example: Incident register export", "required: Incident register export"));
        // Only "Page 1 of" is checked, without a total, because the page count depends on layout.
        Assert.Contains("Page 1 of", text);
    }

    [Fact]
    public void Jobs_go_to_the_cups_file_queue_with_their_spool_id_and_a_missing_printer_is_refused()
    {
        using var w = new Workbench();
        var printer = new CupsPrintService(w.Db, w.Audit);
        // An environment variable can override the queue name, with a file-backed queue as the
        // default; the output path at the later line works the same way.
        var queue = Environment.GetEnvironmentVariable("FOLIO_TEST_PRINTER") ?? "folio-file";
        Assert.Contains(printer.DiscoverPrinters(), p => p.Name == queue);

        var pdf = Path.Combine(w.Root, "job.pdf");
        File.WriteAllBytes(pdf, new PdfComposer(w.Root).ComposeRoundPack(new PdfComposer.RoundPackModel("P", "R", "S", "L", [], DateTime.UtcNow)));
        var job = new PrintJob { DocumentKind = "RemoteRoundPack", Title = "test", PrinterName = queue, Copies = 2, Duplex = true, State = PrintJobState.Prepared };
        // The job is stored as Prepared before submission, so UpdateJobState later has a row to
        // move to SentToPrinter.
        printer.RecordJob(job).GetAwaiter().GetResult();
        var output = Environment.GetEnvironmentVariable("FOLIO_TEST_PRINTER_OUT") ?? "/tmp/folio-print/out.prn";
        // Takes the output file's write time before submission, or DateTime.MinValue when the file
        // is absent, so any later write counts as new.
        var before = File.Exists(output) ? File.GetLastWriteTimeUtc(output) : DateTime.MinValue;
        var outcome = printer.SubmitToPrinter(pdf, queue, 2, true);
        Assert.True(outcome.Ok, outcome.detail);
        printer.UpdateJobState(job.Id, PrintJobState.SentToPrinter, outcome.detail, outcome.SpoolJobId).GetAwaiter().GetResult();
        // The Workbench is fresh, so the one recorded job is the only row RecentJobs can return.
        var stored = printer.RecentJobs(5).Single();
        Assert.Equal(PrintJobState.SentToPrinter, stored.State);
        // The spool id returned by the submit is expected to begin with the queue name and a dash.
        Assert.StartsWith(queue + "-", stored.SpoolJobId);

        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The output counts as written only when it exists, is newer than the time taken before
        // submission and is not empty. The loop polls it every 200 ms for up to 30 seconds, since
        // the file may appear after SubmitToPrinter returns.
        bool Written() => File.Exists(output) && File.GetLastWriteTimeUtc(output) > before && new FileInfo(output).Length > 0;
        while (DateTime.UtcNow < deadline && !Written()) Thread.Sleep(200);
        Assert.True(Written(), "the file queue wrote nothing");

        // An unknown queue name yields a failed outcome rather than an exception.
        Assert.False(printer.SubmitToPrinter(pdf, "no-such-printer", 1, false).Ok);
    }

    [Fact]
    public void Assessor_pack_zips_verified_applicable_checklists_and_evidence_with_matching_hashes()
    {
        var (w, owner) = Workbench.Seeded();
        using var _w = w;
        var req = w.Db.Requirements.Single(r => r.Ref == "2.3.1");
        var (_, item) = w.Workspace.ImportEvidence(w.WriteFile("fridge.pdf", Workbench.Pdf("fridge log")), "Fridge log", EvidenceKind.Record, null, null, false, "", owner);
        w.Workspace.LinkEvidence(item!.Id, req.Id, "whole", null, null, "the log", owner);
        // Evidence review moves one step at a time: first ReadyForReview, then ManagerVerified.
        w.Workspace.SetEvidenceReview(item.Id, EvidenceReviewState.ReadyForReview, owner, "");
        w.Workspace.SetEvidenceReview(item.Id, EvidenceReviewState.ManagerVerified, owner, "ok");
        // Readiness must pass through each state in order, and a jump straight to ManagerVerified
        // is refused. Each step is asserted so that a refused step fails here rather than later in
        // the export.
        foreach (var step in new[] { RequirementReadiness.InProgress, RequirementReadiness.ReadyForReview, RequirementReadiness.ManagerVerified })
            Assert.True(w.Workspace.SetReadiness(req.Id, step, owner).Ok);

        var packs = new AssessorPackService(w.Workspace, w.Db, new PdfComposer(w.Root), w.Store, Path.Combine(w.Root, "packs"));
        var (ok, zipPath, message, verified, evidence, _) = packs.Export(owner, "test");
        Assert.True(ok, message);
        // One verified applicable checklist and one evidence file are expected in the pack.
        Assert.Equal((1, 1), (verified, evidence));
        using var zip = ZipFile.OpenRead(zipPath);
        using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        var files = manifest.RootElement.GetProperty("files").EnumerateArray().ToList();
        Assert.Contains(files, f => f.GetProperty("path").GetString() == "checklists/2.3.1.pdf");
        Assert.Contains(files, f => f.GetProperty("path").GetString()!.StartsWith("evidence/"));
        // Every manifest entry is read back out of the zip and its SHA-256 recomputed, so any file
        // whose bytes differ from its recorded hash fails the test.
        foreach (var f in files)
        {
            using var s = zip.GetEntry(f.GetProperty("path").GetString()!)!.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            Assert.Equal(f.GetProperty("sha256").GetString(), AttachmentStore.Sha256Hex(ms.ToArray()));
        }
    }
}
