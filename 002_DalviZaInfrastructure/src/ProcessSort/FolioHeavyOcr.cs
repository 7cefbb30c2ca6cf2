using System.Diagnostics;
using System.Text.Json;
using DalviZa.Domain.Entities;

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>folio#20 — the heavy recognition tier: MinerU (tools/ocr-heavy venv)
///     via its CLI. A missing CLI leaves the default tier in place
///     (UnavailableReason). The invocation is a plain process call; only the
///     Ocr call is gated at runtime on the CLI's existence.</summary>
public sealed class FolioHeavyOcr(string mineruCli) : FolioOcrEngine
{
    public override string EngineKeyName => EngineKey;
    public override string UnavailableReason =>
        "The MinerU heavy tier is not installed on this machine (tools/ocr-heavy venv — user-approved install).";

    private string mineruCli = mineruCli;

    public const string EngineKey = "mineru-4-standard";
    /// <summary>The marker MinerU prints when its local server is not running.</summary>
    public const string ServerDownMarker = "server is not running";

    /// <summary>The venv's CLI: an environment override or the path beside the build
    /// output; failing those, walk UP (at most eight levels) until
    /// tools/ocr-heavy/.venv exists.</summary>
    public static string? LocateCli()
    {
        string?[] available =
        {
            Environment.GetEnvironmentVariable("FENVAREX_MINERU_CLI"),
            Path.Combine(AppContext.BaseDirectory.Split("/bin/")[0],
                "tools", "ocr-heavy", ".venv", "bin", "mineru"),
        };
        foreach (string path in available.Where(c => !string.IsNullOrEmpty(c)))
        {
            // The environment value may be relative, so it is resolved against the working
            // directory before the existence check.
            string full = Path.GetFullPath(path);
            if (File.Exists(full)) return full;
        }
        // Walks up from the build output one directory per hop, stopping at the root or after
        // eight tries; Path.GetDirectoryName at the root would return null.
        string? dir = Path.GetFullPath(AppContext.BaseDirectory);
        for (int hop = 0; hop < 8 && dir != Path.GetPathRoot(dir); dir = Path.GetDirectoryName(dir), hop++)
        {
            string candidate = Path.Combine(dir!, "tools", "ocr-heavy", ".venv", "bin", "mineru");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public override FolioOcr.OcrResult Ocr(string fullPath, int? page, int dpi,
        CancellationToken ct = default)
    {
        // The CLI can be removed after construction, so existence is rechecked on every call
        // rather than only in LocateCli.
        if (!File.Exists(mineruCli)) return Unavailable;
        // Only PDFs get "--pages all"; any other extension is parsed without a page selection, and
        // the page and dpi arguments are never passed on.
        bool allPages = Path.GetExtension(fullPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        ProcessStartInfo psi = new()
        {
            FileName = mineruCli,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (string arg in new[] { "parse", fullPath, "--tier", "standard" })
            psi.ArgumentList.Add(arg);
        if (allPages)
        {
            psi.ArgumentList.Add("--pages");
            psi.ArgumentList.Add("all");
        }
        psi.ArgumentList.Add("--json");
        psi.ArgumentList.Add("--force");
        using Process process = new() { StartInfo = psi };
        try { process.Start(); }
        catch (Exception ex)
        {
            return new FolioOcr.OcrResult(false,
                "heavy tier could not start: " + ex.Message, EngineKey, 0, []);
        }
        // Drain stdout/stderr CONCURRENTLY before waiting: MinerU logs progress to
        // stderr continuously, and reading stdout first BLOCKS until the pipe
        // closes — but the pipe closes at process exit, so the child would wedge on a
        // full stderr pipe and the read would time out.
        // A cancel kills the process tree, which ends the reads and the wait below at once.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
        Task<string> stderrTask = process.StandardError.ReadToEndAsync();
        // The wait is ten minutes, matching the 600 s in the message; the whole process tree is
        // killed so child workers do not outlive the call.
        bool exited;
        using (ct.Register(() => { try { process.Kill(entireProcessTree: true); } catch { /* already gone */ } }))
            exited = process.WaitForExit(600_000);
        ct.ThrowIfCancellationRequested();
        if (!exited)
        {
            try { process.Kill(entireProcessTree: true); }
            catch { /* already gone */ }
            return new FolioOcr.OcrResult(false, "heavy tier timed out after 600 s ("
                + Path.GetFileName(fullPath) + ").", EngineKey, 0, []);
        }
        // Safe to block here: after WaitForExit returns true both streams have reached end-of-file
        // or are about to.
        string json = stdoutTask.GetAwaiter().GetResult();
        string stderr = stderrTask.GetAwaiter().GetResult();
        int exit = process.ExitCode;
        if (exit != 0)
        {
            string why = string.IsNullOrWhiteSpace(stderr) ? $"heavy tier exit {exit}."
                : stderr.Trim();
            // MinerU's terse local-server error is translated for the user.
            if (why.Contains(ServerDownMarker, StringComparison.OrdinalIgnoreCase))
                why = "the heavy tier's local server is not running "
                    + "(scripts/serve-mineru.sh starts it) — falls back to Apple Vision.";
            return new FolioOcr.OcrResult(false, why, EngineKey, 0, []);
        }
        try
        {
            MineruOutput? parsed = JsonSerializer.Deserialize<MineruOutput>(
                json, FolioJson.Opts);
            // A missing Content object, a null inner Content or an empty string all count as no
            // text.
            string markdown = parsed?.Content?.Content ?? "";
            if (markdown.Length == 0)
                return new FolioOcr.OcrResult(false,
                    "heavy tier returned no text (likely an unreadable or blank document).",
                    EngineKey, 0, []);
            List<string> texts = SplitPages(markdown);
            return new FolioOcr.OcrResult(true, "", EngineKey, texts.Count,
                texts.Select((t, i) => new FolioOcr.OcrPage(i + 1, t, 0)).ToList());
        }
        catch (Exception ex)
        {
            return new FolioOcr.OcrResult(false, "heavy tier output unreadable: " + ex.Message,
                EngineKey, 0, []);
        }
    }

    /// <summary>MinerU emits one `&lt;!-- page N --&gt;` marker per page; split on them
    /// (a document without markers yields a single text).</summary>
    public static List<string> SplitPages(string markdown)
    {
        List<string> pages = [];
        const string marker = "<!-- page ";
        int start = 0;
        while (true)
        {
            int open = markdown.IndexOf(marker, start, StringComparison.Ordinal);
            if (open < 0) break;
            int close = markdown.IndexOf("-->", open, StringComparison.Ordinal);
            // A marker with no closing "-->" stops the split; whatever pages were gathered so far
            // are kept.
            if (close < 0) break;
            close += 3;
            // The next marker is searched from after this one's close, so the text between the two
            // markers becomes one page; the last page runs to the end of the string.
            int next = markdown.IndexOf(marker, close, StringComparison.Ordinal);
            string text = (next < 0 ? markdown[close..] : markdown[close..next]).Trim();
            // Empty pages are dropped, so page numbers in the result count non-empty sections, not
            // the markers themselves.
            if (text.Length > 0) pages.Add(text);
            start = next < 0 ? markdown.Length : next;
            if (next < 0) break;
        }
        // Text with no complete marker becomes a single page; blank input returns an empty list.
        if (pages.Count == 0 && markdown.Trim().Length > 0) pages.Add(markdown.Trim());
        return pages;
    }

    private sealed record MineruOutput(ParseInfo? Parse, MineruContent? Content);
    private sealed record ParseInfo(string? Sha256, string? ShortId, string? Tier, string? Status);
    private sealed record MineruContent(string? Content, string? Format);
}
