using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>
/// Builds the on-disk plan for a published batch: copies files (clone or
/// hard-link where available, byte copy as fallback) into a staging directory
/// that becomes the batch output directory only after the caller has verified
/// every SHA-256. Nothing is destructive to the source files.
/// </summary>
public sealed class FolioStager
{
    private readonly string output;

    public FolioStager(string outputDirectory) => this.output = outputDirectory;

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int clonefile(string src, string dst, int flags);

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true, EntryPoint = "link")]
    private static extern int link(string path1, string path2);

    private const string StagingDirName = ".fenvarex-staging";

    private static string SafeFolderName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Double quotes are also removed even where the platform allows them, so folder names stay
        // the same on every OS.
        var cleaned = new string(s.Where(c => !invalid.Contains(c) && c != '"').ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "untitled" : cleaned.Trim();
    }

    /// <summary>
    /// Computes the destination folder name: "&lt;requirementRef&gt; &lt;title&gt;", sanitised, max
    /// 64 chars, plus the sanitised original filename (for the manifest record).
    /// </summary>
    public static DestinationPlan PlanDestination(string category, string ref_, string title, string sourceFileName)
    {
        // avoid doubling the ref when the title already starts with it ("1.18 Vendor Logo …")
        var t = title.Trim();
        // Joined when the title lacks the ref: ref "1.18" with title "Logo" gives "1.18 Logo". The
        // prefix test is case-insensitive and text-only, so "1.180 X" also counts as already
        // starting with "1.18".
        var full = t.StartsWith(ref_, StringComparison.OrdinalIgnoreCase) ? t : $"{ref_} {t}".Trim();
        // Truncation to 64 happens before sanitising, so the final name can end up shorter than 64
        // characters.
        if (full.Length > 64) full = full[..64].Trim();
        var folder = SafeFolderName(full);
        var file = SafeFolderName(sourceFileName);
        return new DestinationPlan(category, ref_, folder, file);
    }

    public sealed record DestinationPlan(
        string Category,
        string RequirementRef,
        string FolderName,
        string FileName);

    public sealed record PublishOutcome(
        string DestinationPath,
        string Strategy,          // "clone" | "link" | "copy"
        string Sha256Verified);

    /// <summary>
    /// Copies one source file into staging (or hard-links a managed-store file
    /// already validated) and verifies its hash. Returns the placement strategy used.
    /// Throws IOException on hash mismatch.
    /// </summary>
    public string PlaceIntoStaging(string stagingDir, string sourceFullPath, string sha256, string fileName, bool sourceIsManagedStore = false)
    {
        Directory.CreateDirectory(stagingDir);
        var dest = Path.Combine(stagingDir, fileName);
        var strategy = "copy";

        // An existing destination is kept and only re-hashed, so a re-run reuses earlier staging
        // and a stale file with a different hash aborts the batch.
        if (!File.Exists(dest))
        {
            // The order is clone, then hard link only for managed-store sources, then byte copy. A
            // failed P/Invoke, such as a missing entry point, counts as false and falls through.
            if (TryCloneFile(sourceFullPath, dest)) strategy = "clone";
            else if (sourceIsManagedStore && TryHardLink(sourceFullPath, dest)) strategy = "link";
            else File.Copy(sourceFullPath, dest, overwrite: false);
        }

        var verify = FolioScanner.Sha256File(dest);
        if (!string.Equals(verify, sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"Checksum mismatch after staging '{fileName}' (expected {sha256[..12]}…, got {verify[..12]}…). Publication aborted.");

        return strategy;
    }

    public string PlaceFromManaged(string stagingDir, string managedFullPath, string sha256, string fileName)
        => PlaceIntoStaging(stagingDir, managedFullPath, sha256, fileName, sourceIsManagedStore: true);

    private static bool TryCloneFile(string src, string dst)
    {
        try { return clonefile(src, dst, 0) == 0; }
        catch { return false; }
    }

    // hard-link forms: the source is already inside the managed store,
    // so there is no risk of the staging directory becoming a "second copy"
    private static bool TryHardLink(string src, string dst)
    {
        try { return link(src, dst) == 0; }
        catch { return false; }
    }

    public void Publish(string stagingDir, string manifestJson)
    {
        Directory.CreateDirectory(output);
        // Move files into the final output directory
        foreach (var dir in Directory.GetDirectories(stagingDir))
        {
            var dest = Path.Combine(output, Path.GetFileName(dir));
            // Directory.Move fails if the destination already exists, so publishing over an
            // existing folder of the same name throws, and files already moved stay in output.
            Directory.Move(dir, dest);
        }
        foreach (var file in Directory.GetFiles(stagingDir))
        {
            var dest = Path.Combine(output, Path.GetFileName(file));
            // Top-level files, unlike folders, replace existing ones of the same name.
            File.Move(file, dest, overwrite: true);
        }
        // write the manifest into the published output dir
        File.WriteAllText(Path.Combine(output, "fenvarex-folio-manifest.json"), manifestJson);
        // Staging is deleted only after every move and the manifest write succeed, so any failure
        // leaves it in place.
        Directory.Delete(stagingDir, recursive: true);
    }

    public string StagingDirFor(Guid batchId) =>
        Path.Combine(output, StagingDirName, batchId.ToString("N")[..12]);

    public static readonly JsonSerializerOptions ManifestJsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string BuildManifest(FolioManifestBatch batch)
        => JsonSerializer.Serialize(batch, ManifestJsonOpts);
}
