using System;
using System.IO;

namespace DalviZa.Infrastructure.Runtime;

/// <summary>
/// Resolves the application's data directory and its subfolders, and copies legacy
/// data forward on first run.
/// </summary>
public static class AppData
{
    /// <summary>
    /// The data root of the running build.
    ///
    /// Precedence: <c>FENVAREX_DATA_DIR</c> (automation) -> the session root chosen at launch,
    /// when it exists -> the platform root.
    /// </summary>
    public static string Root
    {
        get
        {
            // The override wins even over a session root, so automation can isolate itself from a
            // user's session choice.
            var env = Environment.GetEnvironmentVariable("FENVAREX_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            // SessionRoot starts empty and Directory.Exists returns false for an empty path, so
            // the platform root is used until a session root is set.
            return Directory.Exists(SessionRoot) ? SessionRoot : RootForPlatform();
        }
    }

    /// <summary>The restore staging folder under Root, created on demand.</summary>
    public static string RestoreStaging() => Ensure("restore-staging");

    /// <summary>Pack folder under Root.</summary>
    public static string PackDir => Ensure("packs");

    /// <summary>The production or demo SQLite file.</summary>
    public static string DatabasePath(bool demo) =>
        Path.Combine(Root, demo ? "fenvarex-demo.db" : "fenvarex.db");

    /// <summary>
    /// Seed files live in the source checkout, so the repository root is passed in
    /// explicitly rather than taken from the current directory.
    /// </summary>
    public static string SeedDirectory(string repoRoot) => Path.Combine(repoRoot, "seed");

    /// <summary>Supplier and internal evidence files.</summary>
    public static string AttachmentsDir => Ensure("attachments");

    /// <summary>Generated PDF documents.</summary>
    public static string PdfDir => Ensure("pdf");

    /// <summary>Database backups.</summary>
    public static string BackupsDir => Ensure("backups");

    /// <summary>Application logs.</summary>
    public static string LogsDir => Ensure("logs");

    /// <summary>
    /// Old data locations to migrate from; none when <c>FENVAREX_DATA_DIR</c> overrides the root.
    /// </summary>
    public static string[] LegacyCandidates()
    {
        var env = Environment.GetEnvironmentVariable("FENVAREX_DATA_DIR");
        // With an explicit root there is nothing to migrate from, so the legacy search is skipped
        // entirely.
        if (!string.IsNullOrWhiteSpace(env)) return Array.Empty<string>();
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var appSupport = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return new[]
            {
                Path.Combine(home, ".local", "share", "DalviZa"),
                Path.Combine(appSupport, "DalviZa")
            };
        }

        if (OperatingSystem.IsWindows())
        {
            // On Windows the legacy data lived under the user profile.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[]
            {
                Path.Combine(profile, ".local", "share", "DalviZa"),
                Path.Combine(profile, ".config", "DalviZa")
            };
        }

        // Platforms other than macOS and Windows have no legacy locations and never migrate.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Copies legacy data into Root on first run without deleting anything. Returns the
    /// data root in use, whether a migration happened, and an error when the database
    /// copy could not be verified.
    /// </summary>
    public static (string DataRoot, bool Migrated, string? Error) MigrateLegacyOnFirstRun()
    {
        EnsureAll();
        var root = Root;

        // An existing production database, an earlier migration's marker, or an overridden root
        // means first run is over; a demo database alone does not stop migration.
        if (File.Exists(Path.Combine(root, "fenvarex.db")) || File.Exists(Path.Combine(root, ".migrated-from"))
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENVAREX_DATA_DIR")))
            return (root, false, null);

        foreach (var candidate in LegacyCandidates())
        {
            var db = Path.Combine(candidate, "fenvarex.db");
            var demo = Path.Combine(candidate, "fenvarex-demo.db");
            // The production database is preferred; the demo file is copied only when a candidate
            // has no production one.
            var source = File.Exists(db) ? db : File.Exists(demo) ? demo : null;
            if (source is null || !Directory.Exists(candidate)) continue;

            // On a failed verify the caller is handed the legacy folder as the root, so the
            // session keeps using data that is known to be intact.
            if (!TryCopyWithVerify(source, Path.Combine(root, Path.GetFileName(source)), out var copyError))
                return (candidate, false,
                    $"Migration from {candidate} was cancelled ({copyError}). " +
                    $"This session is using the original location {candidate}; the new location stays untouched.");

            // Copy the sidecar folders alongside the verified database.
            foreach (var sub in new[] { "attachments", "backups", "packs", "pdf", "settings", "document-text" })
            {
                var from = Path.Combine(candidate, sub);
                if (!Directory.Exists(from)) continue;
                foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(root, sub, Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: true);
                }
            }
            // The marker records which legacy folder was used; the first candidate holding a
            // database wins and later ones are ignored.
            File.WriteAllText(Path.Combine(root, ".migrated-from"), candidate);
            return (root, true, null);
        }
        return (root, false, null);
    }

    /// <summary>Copy, then prove the bytes are the same. A copy that is not the same is not a migration.</summary>
    private static bool TryCopyWithVerify(string source, string dest, out string error)
    {
        // Two attempts in total; the error left after the last attempt is the one reported.
        error = "";
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Overwrite lets the second attempt replace a bad copy from the first.
                File.Copy(source, dest, overwrite: true);
                // Both files are read whole into memory to hash them, so memory use grows with
                // database size.
                var srcHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));
                var dstHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(dest)));
                if (srcHash == dstHash) return true;
                error = "copy did not verify (sha256 mismatch)";
            }
            catch (Exception ex) { error = ex.Message; }
        }
        return false;
    }

    public static string Ensure(string sub)
    {
        var dir = Path.Combine(Root, sub);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Only these four folders are created eagerly; packs and restore-staging are created when
    /// first asked for.
    /// </summary>
    public static void EnsureAll()
    {
        Ensure("attachments");
        Ensure("pdf");
        Ensure("backups");
        Ensure("logs");
    }

    private static string RootForPlatform()
    {
        var env = Environment.GetEnvironmentVariable("FENVAREX_DATA_DIR");
        // Repeats the override check so this method stands on its own when called directly.
        if (!string.IsNullOrWhiteSpace(env)) return env;
        if (OperatingSystem.IsMacOS())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "Library", "Application Support", "DalviZa");
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalviZa");
        // Other platforms share the Windows rule, resolving ApplicationData to the platform's
        // per-user config folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalviZa");
    }

    public static string SessionRoot { get; set; } = "";
}
