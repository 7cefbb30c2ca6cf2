/*
 * Walks the source tree recursively and sorts every file into either an accepted entry or a
 * skipped entry with a reason code and a readable detail. Scan checks the two directories, then
 * hands each enumerated path to ScanOne, which appends to the two lists it is given. Checks run in
 * a fixed order: dot-names, paths under the output directory, size, extension, then a content
 * signature check through AttachmentStore.ValidateSignature. Sha256File is also what FolioStager
 * uses to verify staged copies.
 */
namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>
/// Enumerates source folio files: skips dotfiles and resource forks, hashes each
/// file, and guards against oversized inputs. Scanning is read-only.
/// </summary>
public sealed class FolioScanner
{
    /// <summary>
    /// Compared against the lowercased extension, so ".PDF" matches.
    /// </summary>
    private static readonly string[] SupportedExtensions =
        [".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".docx"];

    private readonly string source;
    private readonly string output;
    /// <summary>
    /// A file whose size equals this limit is still accepted, since the test is a strict
    /// greater-than.
    /// </summary>
    private readonly long maxFileBytes;

    public FolioScanner(string sourceDirectory, string outputDirectory, long maxFileBytes)
    {
        this.source = sourceDirectory;
        this.output = outputDirectory;
        this.maxFileBytes = maxFileBytes;
    }

    public sealed record ScanEntry(
        string SourceRelativePath,
        string FullPath,
        long Bytes,
        string Extension);

    public sealed record SkippedEntry(
        string SourceRelativePath,
        string Reason,
        string Detail);

    public sealed record ScanResult(
        List<ScanEntry> Files,
        List<SkippedEntry> Skipped);

    public ScanResult Scan(CancellationToken ct = default)
    {
        if (!Directory.Exists(this.source))
            throw new DirectoryNotFoundException($"Source directory not found: {this.source}");

        var files = new List<ScanEntry>();
        var skipped = new List<SkippedEntry>();

        var outFull = Path.GetFullPath(this.output);
        // Only exact equality is rejected here, without regard to case; an output directory nested
        // inside the source is excluded per file in ScanOne.
        if (string.Equals(Path.GetFullPath(this.source), outFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Source and output must be different directories.");

        // With IgnoreInaccessible, unreadable folders are passed over without producing any
        // skipped entry.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
        };

        foreach (var file in Directory.EnumerateFiles(this.source, "*", options))
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                ScanOne(file, files, skipped, outFull);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it stops the whole scan instead of being logged as a
                // per-file error.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure on one file becomes a "scan-error" entry, and the loop moves
                // on to the next file.
                skipped.Add(new SkippedEntry(
                    Path.GetRelativePath(this.source, file), "scan-error", ex.Message));
            }
        }

        return new ScanResult(files, skipped);
    }

    private void ScanOne(
        string absolutePath,
        List<ScanEntry> files,
        List<SkippedEntry> skipped,
        string outputFullPath)
    {
        var rel = Path.GetRelativePath(this.source, absolutePath);
        var name = Path.GetFileName(absolutePath);

        // Dot-named files are dropped silently, with no skipped entry.
        if (name.StartsWith("._") || name.StartsWith('.') || name == ".DS_Store")
            return;

        // a nested output dir is the only self-scan risk guarded against here.
        var full = Path.GetFullPath(absolutePath);
        // Adding the separator stops a sibling from matching: for output /data/out, the prefix
        // /data/out/ excludes /data/out/a.pdf but not /data/outbox/a.pdf.
        var outputPrefix = Path.TrimEndingDirectorySeparator(outputFullPath) + Path.DirectorySeparatorChar;
        if (full.StartsWith(outputPrefix, StringComparison.OrdinalIgnoreCase))
            return;

        var ext = Path.GetExtension(name).ToLowerInvariant();
        var info = new FileInfo(absolutePath);

        if (!info.Exists) return;
        if (info.Length > this.maxFileBytes)
        {
            skipped.Add(new SkippedEntry(rel, "oversized",
                $"File is larger than the {this.maxFileBytes / (1024 * 1024)} MB guard ({info.Length / (1024 * 1024)} MB)."));
            return;
        }
        if (!SupportedExtensions.Contains(ext))
        {
            skipped.Add(new SkippedEntry(rel, "unsupported",
                ext == ".doc"
                    ? "Legacy .doc is not parseable locally — save it as .docx or PDF, then re-run."
                    : ext == ".xlsx" || ext == ".pptx"
                        ? "Spreadsheets and slides are a later stage; PDF, image and DOCX files are processed now."
                        : "Only PDF, image and DOCX files are processed in this stage; other formats come later."));
            return;
        }

        // Content must agree with the extension. Image bytes are additionally content-sniffed.
        var headerBytes = new byte[Math.Min(10 * 1024L, info.Length)];
        using (var stream = File.OpenRead(absolutePath))
            stream.ReadExactly(headerBytes);
        var (sigOk, sigReason, sniffedType) =
            Storage.AttachmentStore.ValidateSignature(name, headerBytes);
        if (!sigOk)
        {
            skipped.Add(new SkippedEntry(rel, "signature-rejected", sigReason!));
            return;
        }
        // Image extensions, TIFF included, pass only when the sniffed content is PNG or JPEG.
        if (ext is ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff"
            && sniffedType is not ("image/png" or "image/jpeg"))
        {
            skipped.Add(new SkippedEntry(rel, "signature-rejected",
                $"Image file '{name}' has content of type {sniffedType}."));
            return;
        }

        var sha256 = Sha256File(absolutePath);

        files.Add(new ScanEntry(rel, full, info.Length, ext));
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}
