/*
 * Builds one isolated set of app services per test over a new temporary folder. The set holds a
 * SQLite database file, an attachment store, audit, sign-in, search and the workspace, all sharing
 * one DbContext. Helpers write seed JSON and input files under that folder, sign users in and
 * produce minimal PDFs. Dispose releases the database and deletes the folder.
 */
using DalviZa.Application;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Tests.Infrastructure;

/// <summary>
/// The services as App.OnFrameworkInitializationCompleted builds them, over a real SQLite file in
/// a temporary data folder; RepoRoot holds whatever seed/ a test writes.
/// </summary>
public sealed class Workbench : IDisposable
{
    /// <summary>
    /// A new unique temp folder per instance, so workbenches never share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("folio-test-").FullName;
    public string RepoRoot => Path.Combine(Root, "repo");
    public FenvarexDbContext Db { get; }
    public AttachmentStore Store { get; }
    public AuditService Audit { get; }
    public AuthService Auth { get; }
    public CorpusSearch Search { get; }
    public FenvarexWorkspace Workspace { get; }

    public Workbench()
    {
        // The seed folder starts empty, so Seeds() imports only what a test has written with
        // WriteSeed.
        Directory.CreateDirectory(Path.Combine(RepoRoot, "seed"));
        Db = new FenvarexDbContext(new DbContextOptionsBuilder<FenvarexDbContext>()
            .UseSqlite("Data Source=" + Path.Combine(Root, "fenvarex.db")).Options);
        // The database is prepared before any service is built on it.
        DatabaseBootstrapper.Prepare(Db);
        Store = new AttachmentStore(Path.Combine(Root, "attachments"));
        Audit = new AuditService(Db);
        Auth = new AuthService(Db, Audit);
        Search = new CorpusSearch(Db);
        Workspace = new FenvarexWorkspace(Db, Store, Audit, Search);
        Search.EnsureIndex();
    }

    /// <summary>
    /// Imports from the scratch repo folder, unlike Seeded, which imports the real repository's
    /// seed.
    /// </summary>
    public SeedImporter Seeds() => new(Db, Store, Audit, RepoRoot);

    /// <summary>A workbench with the repository's own seed imported and the owner signed in.</summary>
    public static (Workbench W, UserSession Owner) Seeded()
    {
        var w = new Workbench();
        new SeedImporter(w.Db, w.Store, w.Audit, SeedPackTests.RepoRoot()).ImportAll();
        return (w, w.Owner());
    }

    public void WriteSeed(string name, string json) => File.WriteAllText(Path.Combine(RepoRoot, "seed", name), json);

    /// <summary>The first-run owner, signed in.</summary>
    public UserSession Owner()
    {
        // A second CreateFirstUser is refused, but the login that follows still succeeds. Calling
        // Owner twice therefore returns a new session for the same account.
        Auth.CreateFirstUser("owner", "Olive Owner", "correct horse battery");
        return Auth.Login("owner", "correct horse battery").Item2!;
    }

    public UserSession AddUser(UserSession owner, string name, DalviZa.Domain.UserRole role)
    {
        // The passphrase is derived from the name, and the same value is used to log in.
        Auth.AddUser(owner.DisplayName, owner.UserId, name, name, role, "passphrase-" + name);
        return Auth.Login(name, "passphrase-" + name).Item2!;
    }

    public string WriteFile(string name, byte[] bytes)
    {
        var p = Path.Combine(Root, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    /// <summary>
    /// Only a PDF header line, a comment carrying the text and the end marker. That passes the
    /// signature check but is not a readable document.
    /// </summary>
    public static byte[] Pdf(string text) => System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n% " + text + "\n%%EOF\n");

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections keep the SQLite file open; clearing the pools lets the folder be
        // deleted. An IOException during deletion is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
