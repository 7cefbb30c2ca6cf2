/*
 * Creates and restores full backups as zip archives. CreateBackup snapshots the SQLite database
 * with VACUUM INTO into a temp folder and copies every file under the attachment store root beside
 * it. It then writes a manifest of relative paths with SHA-256 hashes and sizes and zips the
 * folder into the backups directory. Restore reads that manifest, checks the format tag, confirms
 * each listed file is present and matches its hash, rejects any entry that would land outside the
 * target folder, and only then extracts. Both methods report failure through the returned tuple
 * rather than by throwing.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Infrastructure.Backup;

/// <summary>
/// Build/restore backups. A backup zip holds manifest.json + fenvarex.db (SQLite VACUUM snapshot)
/// + attachments/**. Every file is listed in the manifest with its sha256; <see cref="Restore"/>
/// verifies those hashes before extracting anything, so a tampered backup fails loudly.
/// </summary>
public class BackupService
{
    private readonly FenvarexDbContext _db;
    private readonly AttachmentStore _store;
    /// <summary>
    /// Destination folder for backup zips; it is created on each CreateBackup call.
    /// </summary>
    private readonly string _backupsDir;

    public BackupService(FenvarexDbContext db, AttachmentStore store, string backupsDir)
    { _db = db; _store = store; _backupsDir = backupsDir; }

    /// <summary>
    /// On success the last value is the first 12 hex characters of the database snapshot hash, a
    /// short tag rather than the full digest.
    /// </summary>
    public (bool ok, string zipPath, string message, string sha256) CreateBackup(string label)
    {
        try
        {
            Directory.CreateDirectory(_backupsDir);
            var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Invalid file-name characters split the label and the pieces are rejoined with
            // hyphens, then capped at 40 characters, so "Q1/final" becomes "Q1-final". An empty or
            // all-invalid label adds no suffix.
            var safeLabel = string.Join("-", label.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Truncate(40);
            var zipPath = Path.Combine(_backupsDir, $"fenvarex-backup-{ts}" + (safeLabel.Length > 0 ? "-" + safeLabel : "") + ".zip");

            // 1. Clean DB snapshot into a temp folder.
            var staging = Path.Combine(Path.GetTempPath(), $"fenvarex-bkp-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            try
            {
                var dbSnap = Path.Combine(staging, "fenvarex.db");
                // Single quotes are doubled because the path is embedded in a SQL string literal;
                // VACUUM INTO writes a consistent copy of the live database to that file.
                var escaped = dbSnap.Replace("'", "''");
                _db.Database.ExecuteSqlRaw($"VACUUM INTO '{escaped}'");
                // Hash the snapshot file itself (raw bytes) so restore verification is unambiguous.
                var dbHash = HashFile(dbSnap);

                var entries = new List<object> {
                    new { path = "fenvarex.db", sha256 = dbHash, size = new FileInfo(dbSnap).Length }
                };

                // Attachments (copy from managed root).
                var attRoot = _store.Root;
                // A missing attachment root is not an error; the backup then holds only the
                // database.
                if (Directory.Exists(attRoot))
                {
                    foreach (var f in Directory.EnumerateFiles(attRoot, "*", SearchOption.AllDirectories))
                    {
                        // Paths stay relative to the store root with forward slashes, so the
                        // manifest path, the zip entry name and the restored layout line up.
                        var rel = Path.GetRelativePath(attRoot, f).Replace('\\', '/');
                        var dest = Path.Combine(staging, "attachments", rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Copy(f, dest, overwrite: true);
                        entries.Add(new { path = "attachments/" + rel, sha256 = HashFile(dest), size = new FileInfo(dest).Length });
                    }
                }

                var manifest = JsonSerializer.Serialize(new { createdUtc = DateTime.UtcNow.ToString("O"), format = "fenvarex-backup-1", files = entries }, new JsonSerializerOptions { WriteIndented = true });
                // The manifest does not list itself under files, so Restore never hashes it.
                File.WriteAllText(Path.Combine(staging, "manifest.json"), manifest);

                // A zip of the same name, possible within one second with the same label, is
                // replaced.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    foreach (var f in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(f, Path.GetRelativePath(staging, f).Replace('\\', '/'), CompressionLevel.Optimal);

                return (true, zipPath, "", dbHash.Truncate(12));
            }
            finally
            {
                // Staging is removed on success and failure alike; cleanup errors are swallowed so
                // they cannot mask the result.
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }
        catch (Exception ex) { return (false, "", ex.Message, ""); }
    }

    /// <summary>
    /// Verify the zip's manifest hashes, then extract it into <paramref name="targetDir"/>.
    /// Returns (ok, error, dbPath, fileCount).
    /// </summary>
    public (bool ok, string error, string dbPath, int fileCount) Restore(string zipPath, string targetDir)
    {
        try
        {
            if (!File.Exists(zipPath)) return (false, $"Backup not found: {zipPath}", "", 0);
            Directory.CreateDirectory(targetDir);

            // The archive stays open through verification and extraction, so both passes read the
            // same entries.
            using var zip = ZipFile.OpenRead(zipPath);
            var manifestEntry = zip.GetEntry("manifest.json");
            if (manifestEntry is null) return (false, "Not a FENVAREX Folio backup (missing manifest.json).", "", 0);
            string manifestText;
            using (var s = new StreamReader(manifestEntry.Open())) manifestText = s.ReadToEnd();
            using var doc = JsonDocument.Parse(manifestText);
            var root = doc.RootElement;
            if (!root.TryGetProperty("format", out var fmt) || fmt.GetString() != "fenvarex-backup-1")
                return (false, "Unknown backup format.", "", 0);

            // Verify each listed hash BEFORE installing anything. Missing file = failure (no silent skip).
            var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in root.GetProperty("files").EnumerateArray())
                expected[f.GetProperty("path").GetString()!] = f.GetProperty("sha256").GetString()!;

            foreach (var (rel, hash) in expected)
            {
                var e = zip.GetEntry(rel);
                if (e is null) throw new InvalidOperationException($"manifest lists '{rel}' but it is missing from the archive");
                // Each entry is extracted to one scratch file in the target folder, hashed and
                // deleted before the next, so only one checked entry is on disk at a time.
                var tmp = Path.Combine(targetDir, ".hashcheck");
                e.ExtractToFile(tmp, overwrite: true);
                var h = HashFile(tmp);
                File.Delete(tmp);
                // The comparison accepts hex digests in either case, though CreateBackup writes
                // lowercase.
                if (!string.Equals(h, hash, StringComparison.OrdinalIgnoreCase))
                    return (false, $"Hash mismatch for {rel} — the backup is corrupted or tampered with. Nothing was restored.", "", 0);
            }

            // The trailing separator stops a sibling such as "restore2" from passing a prefix
            // check against "restore".
            var targetRoot = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries)
            {
                // An entry with an empty Name is a directory entry and carries no file content.
                if (string.IsNullOrEmpty(e.Name)) continue;
                var full = Path.GetFullPath(Path.Combine(targetDir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Every entry is checked before any is written, so an archive holding a path such
                // as ../x is rejected with nothing extracted.
                if (!full.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                    return (false, $"Unsafe path in backup: {e.FullName}. Nothing was restored.", "", 0);
            }

            int count = 0;
            foreach (var e in zip.Entries)
            {
                if (string.IsNullOrEmpty(e.Name)) continue;
                var dest = Path.Combine(targetDir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Extraction overwrites existing files in the target folder, and count includes
                // every file in the archive, manifest included.
                e.ExtractToFile(dest, overwrite: true);
                count++;
            }
            // The returned database path assumes the archive held fenvarex.db at its root.
            return (true, "", Path.Combine(targetDir, "fenvarex.db"), count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception, including the one thrown for an entry missing from the archive,
            // becomes ok=false with its message; OperationCanceledException is excluded by the
            // filter and propagates.
            return (false, ex.Message, "", 0);
        }
    }

    /// <summary>
    /// Uses the same lowercase-hex SHA-256 form on the create and restore sides, so digests compare
    /// directly.
    /// </summary>
    private static string HashFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}

public static class BackupStringExtensions
{
    /// <summary>
    /// Keeps the first max characters by range slicing; shorter strings are returned unchanged.
    /// </summary>
    public static string Truncate(this string s, int max) => s.Length > max ? s[..max] : s;
}
