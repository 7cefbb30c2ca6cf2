using System.Security.Cryptography;

namespace DalviZa.Infrastructure.Storage;

/// <summary>
/// Content-addressed file store under one root: every file is kept once, named by the SHA-256 of
/// its bytes ("ab/abcdef….pdf"), so storing the same bytes twice returns the same path.
/// </summary>
public class AttachmentStore
{
    public string Root { get; }

    public AttachmentStore(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
    }

    public string AbsolutePath(string storedRelativePath) =>
        Path.Combine(Root, storedRelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The magic bytes must agree with the extension (PDF, PNG, JPEG, TIFF, DOCX); head may be
    /// zero-padded past the file's end. ContentType is the type the bytes show.
    /// </summary>
    public static (bool Ok, string? Reason, string ContentType) ValidateSignature(string fileName, byte[] head)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var sniffed = Sniff(head);
        var expected = ext switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".tif" or ".tiff" => "image/tiff",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            _ => null,
        };
        if (expected is null)
            return (false, $"{fileName}: only PDF, PNG, JPEG, TIFF and DOCX files are accepted.", "");
        if (sniffed != expected)
            return (false, $"{fileName}: its contents are not a {ext.TrimStart('.').ToUpperInvariant()} file (the bytes do not match the extension).", sniffed ?? "");
        return (true, null, sniffed);
    }

    private static string? Sniff(byte[] h)
    {
        bool Starts(params byte[] sig) => h.Length >= sig.Length && h.AsSpan(0, sig.Length).SequenceEqual(sig);
        if (Starts(0x25, 0x50, 0x44, 0x46, 0x2D)) return "application/pdf";
        if (Starts(0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "image/png";
        if (Starts(0xFF, 0xD8, 0xFF)) return "image/jpeg";
        if (Starts(0x49, 0x49, 0x2A, 0x00) || Starts(0x4D, 0x4D, 0x00, 0x2A)) return "image/tiff";
        if (Starts(0x50, 0x4B, 0x03, 0x04)) return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        return null;
    }

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public (string RelativePath, string Sha256, long Bytes) StoreBytes(string fileName, byte[] bytes)
    {
        var sha = Sha256Hex(bytes);
        var rel = $"{sha[..2]}/{sha}{Path.GetExtension(fileName).ToLowerInvariant()}";
        var abs = AbsolutePath(rel);
        if (!File.Exists(abs))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
            var tmp = abs + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, abs, overwrite: true);
        }
        return (rel, sha, bytes.LongLength);
    }

    // ConfigureAwait(false): ImportEvidence blocks on this from the UI thread, so the read must not
    // resume on that thread's context.
    public async Task<(string RelativePath, string Sha256, long Bytes)> StoreAsync(string sourcePath) =>
        StoreBytes(Path.GetFileName(sourcePath), await File.ReadAllBytesAsync(sourcePath).ConfigureAwait(false));
}
