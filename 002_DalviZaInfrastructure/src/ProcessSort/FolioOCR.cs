/*
 * Runs an external OCR helper executable as a child process and turns its output into an
 * OcrResult. LocateHelper finds a helper path to hand to the constructor. Ocr passes the file
 * path, an optional page and the dpi as arguments, reads both output streams, and enforces a
 * timeout and cancellation. It maps nonzero exit codes to failed results and deserializes the
 * helper's JSON stdout into per-page text and confidence.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalviZa.Domain.Entities;

namespace DalviZa.Infrastructure.ProcessSort;

public sealed class FolioOcr : FolioOcrEngine
{
    private string _helperPath;
    public const string EngineKey = "apple-vision-2";
    public FolioOcr(string helperPath) { _helperPath = helperPath; }
    public override string EngineKeyName => EngineKey;
    public override string UnavailableReason => "The Apple Vision OCR helper (fenvarex-ocr) is not available on this machine. Bundled with the packaged app.";

    /// <summary>Locate the fenvarex-ocr helper: beside the running executable first (the packaged app
    /// bundle), then the dev build tree. Null when neither exists.</summary>
    public static string? LocateHelper()
    {
        // Candidates are tried in order, so a set FENVAREX_OCR_HELPER that points at an existing
        // file wins over the copy beside the executable.
        var candidates = new[]
        {
            Environment.GetEnvironmentVariable("FENVAREX_OCR_HELPER"), // explicit override
            Path.Combine(AppContext.BaseDirectory, "fenvarex-ocr"),
        };
        // An unset or empty FENVAREX_OCR_HELPER variable is skipped rather than resolved against the
        // current directory.
        foreach (var c in candidates.Where(c => !string.IsNullOrEmpty(c)))
        {
            var full = Path.GetFullPath(c!);
            if (File.Exists(full)) return full;
        }
        // dev fallback: walk up looking for a build/fenvarex-ocr
        var dir = Path.GetFullPath(AppContext.BaseDirectory);
        // Climbs at most eight parent directories and stops early at the filesystem root, checking
        // each level for build/fenvarex-ocr.
        for (var i = 0; i < 8 && dir != Path.GetPathRoot(dir); i++, dir = Path.GetDirectoryName(dir)!)
        {
            var dev = Path.Combine(dir, "build", "fenvarex-ocr");
            if (File.Exists(dev)) return dev;
        }
        return null;
    }

    public override OcrResult Ocr(string fullPath, int? page, int dpi, CancellationToken ct = default)
    {
        // The path is rechecked on every call, so a helper removed after construction yields the
        // Unavailable result rather than a start failure.
        if (!File.Exists(_helperPath)) return Unavailable;
        var psi = new ProcessStartInfo(_helperPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(fullPath);
        if (page is int p)
        {
            psi.ArgumentList.Add("--page");
            psi.ArgumentList.Add($"{p}");
        }
        psi.ArgumentList.Add("--dpi");
        psi.ArgumentList.Add($"{dpi}");
        using var proc = new Process { StartInfo = psi };
        try { proc.Start(); }
        catch (Exception ex)
        {
            return new OcrResult(false, $"OCR helper could not start: {ex.Message}", EngineKey, 0, new());
        }
        // Both streams are drained asynchronously before waiting; a helper that fills a redirected
        // pipe nobody reads would block and look like a timeout.
        // A cancel kills the helper, which ends the reads and the wait below at once.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        // Gives 240 seconds when the whole document is processed and 90 seconds for a single page.
        var timeoutMs = page is null ? 240_000 : 90_000; // whole book vs one page
        bool exited;
        // The registration is disposed right after the wait, so a later cancel no longer tries to
        // kill the process; kill errors are swallowed because the helper may already have exited.
        using (ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } }))
            exited = proc.WaitForExit(timeoutMs);
        // A cancelled token throws OperationCanceledException instead of returning a result, even
        // though the helper was killed.
        ct.ThrowIfCancellationRequested();
        if (!exited)
        {
            try { proc.Kill(entireProcessTree: true); } catch { }
            return new OcrResult(false, $"OCR timed out after {timeoutMs / 1000} s ({Path.GetFileName(fullPath)}).", EngineKey, 0, new());
        }
        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();
        // Exit codes 2 and 3 report trimmed stderr, which may be empty; any other nonzero code
        // falls back to a generic message when stderr is blank, e.g. exit 5 with no stderr gives
        // "OCR helper exit 5.".
        switch (proc.ExitCode)
        {
            case 2 or 3: return new OcrResult(false, stderr.Trim(), EngineKey, 0, new());
            case var rc and not 0 and not (2 or 3): return new OcrResult(false, string.IsNullOrWhiteSpace(stderr) ? $"OCR helper exit {rc}." : stderr.Trim(), EngineKey, 0, new());
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<OcrHelperOutput>(stdout, FolioJson.Opts);
            if (parsed is null) return new OcrResult(false, "OCR helper returned unreadable output.", EngineKey, 0, new());
            // The engine identifier is the one the helper reports, not EngineKey; PageCount is the
            // length of the returned page list, and null page text becomes empty.
            return new OcrResult(true, "", parsed.Engine, parsed.Pages.Count,
                parsed.Pages.Select(x => new OcrPage(x.Page, x.Text ?? "", x.Confidence)).ToList());
        }
        catch (Exception ex)
        {
            return new OcrResult(false, $"OCR helper output unreadable: {ex.Message}", EngineKey, 0, new());
        }
    }

    public sealed record OcrPage(int Page, string Text, double Confidence);

    public sealed record OcrResult(bool Ok, string Error, string EngineIdentifier, int PageCount, List<OcrPage> Pages)
    {
        /// <summary>
        /// Joins only non-empty page texts with newlines, so pages "a", "" and "b" give "a\nb";
        /// JsonIgnore keeps this property out of serialized results.
        /// </summary>
        [JsonIgnore] public string FullText => string.Join("\n", Pages.Select(p => p.Text).Where(t => t.Length > 0));
    }

    /// <summary>
    /// Mirrors the JSON the helper writes to stdout.
    /// </summary>
    private sealed record OcrHelperOutput(
        string Engine,
        string OsVersion,
        List<OcrHelperPage> Pages);

    private sealed record OcrHelperPage(
        int Page,
        string? Text,
        double Confidence);
}
