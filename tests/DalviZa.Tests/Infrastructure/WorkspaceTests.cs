/*
 * Covers the core services, each test on a fresh Workbench. The areas are sign-in and passphrase
 * rules, the audit chain, seed import, evidence stored once per content with signature checks,
 * readiness transitions by role, tasks and recurring tasks, and backup with restore. Most tests
 * seed requirements from small JSON written into the scratch seed folder. They then act through
 * the workspace as a signed-in user and assert on both the returned results and the database.
 */
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Backup;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Tests.Infrastructure;

public class SignInTests
{
    [Fact]
    public void First_owner_signs_in_and_passphrases_change_reset_and_recover()
    {
        using var w = new Workbench();
        var owner = w.Owner();
        Assert.Equal(UserRole.OwnerAdmin, owner.Role);
        // A wrong passphrase fails, and creating a first user again is refused once an owner
        // exists.
        Assert.False(w.Auth.Login("owner", "wrong passphrase").Item1.Ok);
        Assert.False(w.Auth.CreateFirstUser("owner", "Again", "another passphrase").Item1.Ok);

        // A change needs the current passphrase and a new one long enough; "short" is rejected.
        Assert.False(w.Auth.ChangeOwnPassphrase(owner, "not the current", "brand new phrase").Ok);
        Assert.False(w.Auth.ChangeOwnPassphrase(owner, "correct horse battery", "short").Ok);
        Assert.True(w.Auth.ChangeOwnPassphrase(owner, "correct horse battery", "brand new phrase").Ok);
        Assert.True(w.Auth.Login("owner", "brand new phrase").Item1.Ok);

        var staff = w.AddUser(owner, "sam", UserRole.Contributor);
        // A contributor cannot reset the owner's passphrase, while the owner can reset a staff
        // member's.
        Assert.False(w.Auth.ResetStaffPassphrase(staff, "owner", "taken over!!").Ok);
        Assert.True(w.Auth.ResetStaffPassphrase(owner, "sam", "sam's new phrase").Ok);
        Assert.True(w.Auth.Login("sam", "sam's new phrase").Item1.Ok);

        // The forgotten-passphrase reset needs the exact confirm phrase from AuthService.
        Assert.False(w.Auth.ForgotPassphraseReset("sam", "reset please", "recovered phrase").Ok);
        Assert.True(w.Auth.ForgotPassphraseReset("sam", AuthService.ForgotConfirmPhrase, "recovered phrase").Ok);
        Assert.True(w.Auth.Login("sam", "recovered phrase").Item1.Ok);
        // The forgot reset proves no identity, so an account that can verify releases is refused.
        Assert.False(w.Auth.ForgotPassphraseReset("owner", AuthService.ForgotConfirmPhrase, "taken over!!").Ok);
        // The refused reset left the owner's passphrase unchanged.
        Assert.False(w.Auth.Login("owner", "taken over!!").Item1.Ok);
    }
}

public class AuditChainTests
{
    [Fact]
    public void Chain_verifies_and_a_changed_entry_is_found()
    {
        using var w = new Workbench();
        w.Audit.Append("a", null, "one", "t", "1", "first");
        w.Audit.Append("a", null, "two", "t", "2", "second");
        w.Audit.Append("a", null, "three", "t", "3", "third");
        Assert.True(w.Audit.VerifyChain().Ok);

        var second = w.Db.AuditEvents.OrderBy(e => e.Id).Skip(1).First();
        // Raw SQL edits the second entry without going through EF; the interpolated Id is sent as
        // a parameter.
        w.Db.Database.ExecuteSql($"UPDATE AuditEvents SET Details = 'edited' WHERE Id = {second.Id}");
        var (ok, brokenAt) = w.Audit.VerifyChain();
        Assert.False(ok);
        // VerifyChain reports the id of the first entry that no longer matches, which is the
        // edited one.
        Assert.Equal(second.Id, brokenAt);
    }
}

public class SeedAndEvidenceTests
{
    /// <summary>
    /// Holds two requirements. The first has two evidence examples, a plain string and an object
    /// with a mandatory flag. The second has a title that carries its reference as a prefix.
    /// </summary>
    private const string Requirements = """
        { "requirements": [
          { "refKind": "Std", "ref": "1.1.2.4", "sourceDoc": "std.pdf", "domain": "Domain1", "title": "Incident management",
            "summary": "Record every dispensing incident and review it", "wording": "The pharmacy records incidents.",
            "evidenceExamples": ["Incident register", { "text": "Review minutes", "mandatory": true }] },
          { "refKind": "Tc", "ref": "TC-4", "sourceDoc": "tc.pdf", "title": "TC-4: keeping records current",
            "summary": "Keep the register of certificates current" }
        ] }
        """;

    [Fact]
    public void Seed_import_fills_requirements_titles_and_the_search_index_once()
    {
        using var w = new Workbench();
        w.WriteSeed("requirements.json", Requirements);
        var (reqs, evidence, _, _) = w.Seeds().ImportAll();
        // Both evidence examples come from the first requirement.
        Assert.Equal((2, 2), (reqs, evidence));
        w.Search.RebuildIndex();

        // "TC-4: keeping records current" is shown as "Keeping records current": the reference
        // prefix is dropped and the first letter capitalised.
        Assert.Contains(w.Workspace.DisplayTitles(), t => t.RefCode == "TC-4" && t.Title == "Keeping records current");
        Assert.Contains(w.Search.Query("dispensing"), r => r.RefCode == "1.1.2.4");
        // A second import must not duplicate requirements.
        w.Seeds().ImportAll();
        Assert.Equal(2, w.Db.Requirements.Count());
    }

    [Fact]
    public void Seed_anchors_follow_explicit_ids_and_remote_items_keep_their_domain_and_long_examples_once()
    {
        using var w = new Workbench();
        // The bare-array form is accepted as well as the object form, and the anchor file matches
        // the requirement by its explicit id.
        w.WriteSeed("requirements.json", """[{ "id": "6f1d3c2a-0000-4000-8000-000000000001", "refKind": "Std", "ref": "2.3.1", "sourceDoc": "std.pdf", "title": "Cold chain" }]""");
        w.WriteSeed("page-anchors.json", """[{ "id": "6f1d3c2a-0000-4000-8000-000000000001", "page": 7, "verified": true }]""");
        // A 300-character example is imported twice but must be stored once.
        var example = new string('x', 300);
        w.WriteSeed("remote-assessment.json", $$"""{ "requirements": [{ "refKind": "Surveillance", "ref": "REM-09", "sourceDoc": "round", "sourceVersion": "v1", "domain": "Domain2", "evidenceExamples": ["{{example}}"] }] }""");
        w.Seeds().ImportAll();
        w.Seeds().ImportAll();

        // Page 7 and the verified flag come from the anchor file.
        Assert.Equal((7, true), (w.Db.Requirements.Single(r => r.Ref == "2.3.1").AnchorPage, w.Db.Requirements.Single(r => r.Ref == "2.3.1").AnchorVerified));
        var remote = w.Db.Requirements.Single(r => r.Ref == "REM-09");
        Assert.Equal(DomainPart.Domain2, remote.Domain);
        Assert.Single(w.Db.RequirementEvidenceExamples.Where(x => x.RequirementId == remote.Id));
    }

    [Fact]
    public void Evidence_is_stored_once_by_content_checked_by_signature_and_linked()
    {
        using var w = new Workbench();
        w.WriteSeed("requirements.json", Requirements);
        w.Seeds().ImportAll();
        var owner = w.Owner();
        var req = w.Db.Requirements.Single(r => r.Ref == "1.1.2.4");

        var bytes = Workbench.Pdf("incident register");
        var (first, item) = w.Workspace.ImportEvidence(w.WriteFile("register.pdf", bytes), "Incident register", EvidenceKind.Register, null, null, false, "", owner);
        var (second, again) = w.Workspace.ImportEvidence(w.WriteFile("copy/register.pdf", bytes), "Same register", EvidenceKind.Register, null, null, false, "", owner);
        Assert.True(first.Ok && second.Ok);
        Assert.Equal(item!.StoredRelativePath, again!.StoredRelativePath);
        // After two imports of the same bytes, the store holds a single file that both items point
        // at.
        Assert.Single(Directory.GetFiles(w.Store.Root, "*", SearchOption.AllDirectories));
        Assert.Equal(bytes, File.ReadAllBytes(w.Store.AbsolutePath(item.StoredRelativePath)));

        // PDF bytes under a .png name are refused by the signature check.
        var fake = w.Workspace.ImportEvidence(w.WriteFile("photo.png", Workbench.Pdf("not a png")), "Photo", EvidenceKind.PhotoOrScan, null, null, false, "", owner);
        Assert.False(fake.Result.Ok);
        // The same import with its boolean argument set to true is refused.
        Assert.False(w.Workspace.ImportEvidence(w.WriteFile("p.pdf", Workbench.Pdf("patient")), "With patient data", EvidenceKind.Record, null, null, true, "", owner).Result.Ok);

        Assert.True(w.Workspace.LinkEvidence(item.Id, req.Id, "whole", null, null, "It is the register", owner).Ok);
        // Linking raises the requirement's evidence count to one.
        Assert.Equal(1, w.Workspace.RequirementRows(owner).Single(r => r.Id == req.Id).EvidenceCount);
    }

    /// <summary>A UI thread: one thread that runs what is posted to it only when it is free.</summary>
    private sealed class UiThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Work posted to this context waits here until the owning thread takes it from the queue.
        /// </summary>
        public readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Add(() => d(state));
    }

    [Fact]
    public void Import_called_on_the_window_thread_does_not_wait_on_itself()
    {
        using var w = new Workbench();
        var owner = w.Owner();
        var path = w.WriteFile("scan.png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "photo-fridge.png")));
        var ui = new UiThreadContext();
        DalviZa.Application.ServiceResult? result = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            // Blocking on .Result inside the only thread that drains the queue would hang if the
            // import posted its continuations back to this context. After the work runs,
            // CompleteAdding ends the loop below.
            ui.Post(_ => { result = w.Workspace.ImportEvidence(path, "Fridge log", EvidenceKind.PhotoOrScan, null, null, false, "", owner).Result; ui.Queue.CompleteAdding(); }, null);
            foreach (var work in ui.Queue.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.Start();
        // If the thread has not finished within twenty seconds, the import is treated as blocking
        // its own thread.
        Assert.True(thread.Join(TimeSpan.FromSeconds(20)), "ImportEvidence blocked the window's thread");
        Assert.True(result!.Ok, result.Error);
    }

    [Fact]
    public void Signatures_must_match_the_extension()
    {
        Assert.True(AttachmentStore.ValidateSignature("a.pdf", Workbench.Pdf("x")).Ok);
        // The given leading bytes under a .png name pass and are reported as image/png.
        Assert.Equal("image/png", AttachmentStore.ValidateSignature("a.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]).ContentType);
        Assert.True(AttachmentStore.ValidateSignature("a.docx", [0x50, 0x4B, 0x03, 0x04]).Ok);
        Assert.False(AttachmentStore.ValidateSignature("a.jpg", Workbench.Pdf("x")).Ok);
        // An .exe name is refused even with a valid PDF header, and a .pdf of sixteen zero bytes
        // is refused too.
        Assert.False(AttachmentStore.ValidateSignature("a.exe", Workbench.Pdf("x")).Ok);
        Assert.False(AttachmentStore.ValidateSignature("a.pdf", new byte[16]).Ok);
    }
}

public class ReadinessAndTaskTests
{
    [Fact]
    public void Readiness_moves_only_along_transitions_and_roles()
    {
        using var w = new Workbench();
        // A single requirement in bare-array form; the Single call below relies on it being the
        // only one.
        w.WriteSeed("requirements.json", """[{ "refKind": "Rule", "ref": "Rule 10", "sourceDoc": "rules.pdf", "title": "Cancelling" }]""");
        w.Seeds().ImportAll();
        var owner = w.Owner();
        var contributor = w.AddUser(owner, "cora", UserRole.Contributor);
        var reader = w.AddUser(owner, "rita", UserRole.ReviewerReadOnly);
        var id = w.Db.Requirements.Single().Id;

        // The owner cannot jump from the starting state to ManagerVerified, and a read-only
        // reviewer cannot move it at all.
        Assert.False(w.Workspace.SetReadiness(id, RequirementReadiness.ManagerVerified, owner).Ok);
        Assert.False(w.Workspace.SetReadiness(id, RequirementReadiness.InProgress, reader).Ok);
        Assert.True(w.Workspace.SetReadiness(id, RequirementReadiness.InProgress, contributor).Ok);
        Assert.True(w.Workspace.SetReadiness(id, RequirementReadiness.ReadyForReview, contributor).Ok);
        // A contributor can move the requirement to ReadyForReview but cannot verify it.
        Assert.False(w.Workspace.SetReadiness(id, RequirementReadiness.ManagerVerified, contributor).Ok);
        Assert.True(w.Workspace.SetReadiness(id, RequirementReadiness.ManagerVerified, owner).Ok);
        // AssessorAccepted needs a reference argument; without one, even the owner is refused.
        Assert.False(w.Workspace.SetReadiness(id, RequirementReadiness.AssessorAccepted, owner).Ok);
        Assert.True(w.Workspace.SetReadiness(id, RequirementReadiness.AssessorAccepted, owner, "Report 42").Ok);
        Assert.Equal(RequirementReadiness.AssessorAccepted, w.Workspace.RequirementRows(owner).Single().Readiness);
    }

    [Fact]
    public void A_task_is_created_and_completed_once()
    {
        using var w = new Workbench();
        var owner = w.Owner();
        // A title that is only whitespace is refused.
        Assert.False(w.Workspace.CreateTask(" ", "", null, owner.UserId, TaskPriority.Normal, null, owner).Ok);
        var created = w.Workspace.CreateTask("Check fridge log", "", null, owner.UserId, TaskPriority.High, new DateOnly(2026, 1, 5), owner);
        Assert.True(created.Ok);
        Assert.Single(w.Workspace.OpenTasks());
        Assert.True(w.Workspace.CompleteTask(created.EntityId!.Value, "done", owner).Ok);
        // Completing the task again is refused, and no open task is left.
        Assert.False(w.Workspace.CompleteTask(created.EntityId!.Value, "again", owner).Ok);
        Assert.Empty(w.Workspace.OpenTasks());
    }

    [Fact]
    public void Recurring_occurrences_are_generated_once()
    {
        using var w = new Workbench();
        var owner = w.Owner();
        var anchor = new DateOnly(2026, 1, 1);
        // A custom-day cadence with 0 days is refused.
        Assert.False(w.Workspace.CreateRecurringDef("Every few days", "", null, null, owner.UserId, RecurrenceCadence.CustomDays, 0, anchor, TaskPriority.Normal, owner).Ok);
        Assert.True(w.Workspace.CreateRecurringDef("Weekly check", "", null, null, owner.UserId, RecurrenceCadence.Weekly, 0, anchor, TaskPriority.Normal, owner).Ok);
        // Weekly from the anchor up to 14 days later gives days 0, 7 and 14, which is three
        // occurrences.
        Assert.Equal(3, w.Workspace.GenerateRecurringOccurrences(new DateOnly(2026, 1, 15), owner));
        // The same date again generates none, so the total stays at three tasks.
        Assert.Equal(0, w.Workspace.GenerateRecurringOccurrences(new DateOnly(2026, 1, 15), owner));
        Assert.Equal(3, w.Db.Tasks.Count());
    }
}

public class BackupTests
{
    [Fact]
    public void Backup_zip_holds_with_its_manifest_and_a_tampered_one_is_refused()
    {
        using var w = new Workbench();
        var owner = w.Owner();
        // One evidence file gives the backup an attachment to tamper with later.
        w.Workspace.ImportEvidence(w.WriteFile("r.pdf", Workbench.Pdf("register")), "Register", EvidenceKind.Register, null, null, false, "", owner);
        var backups = new BackupService(w.Db, w.Store, Path.Combine(w.Root, "backups"));
        var (ok, zip, message, _) = backups.CreateBackup("test");
        Assert.True(ok, message);

        var restored = backups.Restore(zip, Path.Combine(w.Root, "restore"));
        Assert.True(restored.ok, restored.error);
        Assert.True(File.Exists(restored.dbPath));
        Assert.Equal(3, restored.fileCount);

        // In Update mode the entry stream opens at its start, so WriteByte overwrites the first
        // byte. Leaving the using block writes the changed archive before the next restore.
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = archive.Entries.First(e => e.FullName.StartsWith("attachments/"));
            using var s = entry.Open();
            s.WriteByte((byte)'X');
        }
        var refused = backups.Restore(zip, Path.Combine(w.Root, "restore2"));
        Assert.False(refused.ok);
        // The changed attachment no longer matches its recorded hash, so the restore is refused.
        Assert.Contains("Hash mismatch", refused.error);
    }

    [Fact]
    public void Selftest_passes()
    {
        var output = new StringWriter();
        // The self-test must return 0 and print no FAIL line.
        Assert.Equal(0, TodaySelftest.Run(output));
        Assert.DoesNotContain("FAIL", output.ToString());
    }
}
