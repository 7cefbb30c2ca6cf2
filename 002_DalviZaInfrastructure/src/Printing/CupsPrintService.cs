using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Services;

namespace DalviZa.Infrastructure.Printing;

/// <summary>
/// Printing via the CUPS client tools `lp` and `lpstat`. Client tools talk to the local
/// system print server (cupsd).
///
/// A job record is written through <see cref="RecordJob"/>; submission itself writes
/// nothing to the database.
/// </summary>
public class CupsPrintService(FenvarexDbContext db, AuditService audit)
{
    public record PrinterInfo(string Name, bool IsDefault);

    /// <summary>Printers visible to the print system. Empty list (never a throw) when the
    /// print server is unavailable — callers must handle "no printers found".</summary>
    public List<PrinterInfo> DiscoverPrinters()
    {
        try
        {
            // '-p' lists printers and '-d' reports the system default, parsed below.
            using var p = Process.Start(new ProcessStartInfo("lpstat", ["-p", "-d"]) { RedirectStandardOutput = true, RedirectStandardError = true })
                    ?? throw new InvalidOperationException("lpstat could not be started.");
            var stdout = p.StandardOutput.ReadToEnd();
            // After five seconds the output already read is used anyway.
            p.WaitForExit(5000);
            List<PrinterInfo> printers = [];
            foreach (var line in stdout.Split('\n'))
            {
                if (line.StartsWith("printer ", StringComparison.Ordinal))
                    printers.Add(new PrinterInfo(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "", false));
                if (line.StartsWith("system default destination:", StringComparison.Ordinal))
                {
                    // Splits on ':' and keeps the second piece, so "system default destination:
                    // office" yields "office"; with no default, no printer is marked default.
                    var def = line.Split(':', StringSplitOptions.RemoveEmptyEntries) is [_, var d, ..] ? d.Trim() : "";
                    printers = printers.Select(x => x with { IsDefault = x.Name == def }).ToList();
                }
            }
            return printers;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("printer discovery failed: " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Submits the PDF with the sides option DECLARED explicitly (sides=one-sided unless
    /// duplex is requested — never inherited from a printer's idle state, which may be duplex).
    ///
    /// GENUINE IRREVERSIBILITY LIMITS — name them, never claim certainty:
    /// · CUPS cannot recall a job once accepted. Cancel removes it from the pending queue
    ///   if it is still there, but a job already fed/printing may print anyway.
    /// · An accepted submission proves CUPS queued it, not that paper came out. Spool and
    ///   printer both retain the material.
    /// </summary>
    public PrintOutcome SubmitToPrinter(string pdfPath, string printer, int copies, bool duplex, CancellationToken ct = default)
    {
        if (!File.Exists(pdfPath)) return new(false, "Rendered PDF is missing at " + pdfPath + ". This is an application error — please try again.");
        // Printer must still be visible to the print system right now.
        var visible = DiscoverPrinters().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty list means discovery failed or found nothing; submission then proceeds rather
        // than blocking on an unreachable lpstat.
        if (visible.Count > 0 && !visible.Contains(printer))
            return new(false, "Printer '" + printer + "' is not visible to the print system right now. Check the device, then choose a printer again. Nothing was printed.");

        // Copies outside 1..50 are clamped, so 0 becomes 1 and 200 becomes 50.
        List<string> cmd = new() { "-d", printer, "-n", Math.Clamp(copies, 1, 50).ToString() };
        // The sides option is always passed so the printer's own duplex setting never applies.
        cmd.AddRange(duplex ? ["-o", "sides=two-sided-long-edge"] : ["-o", "sides=one-sided"]);
        cmd.Add(pdfPath);
        
        var psi = new ProcessStartInfo("lp", cmd) { RedirectStandardOutput = true, RedirectStandardError = true };
        try
        {
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("lp could not be started.");
            // Both streams are read to end before waiting, which holds only while stderr output
            // stays small.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            // Exit code zero means CUPS queued the job, not that pages printed; the message asks
            // the user to confirm.
            if (p.ExitCode == 0)
            {
                var jobRef = ExtractRequestId(stdout);
                // When no request id is found, lp's raw output is shown instead.
                return new(true, jobRef is null ? stdout.Trim() : "Spooler accepted job " + jobRef + ". Confirm the pages came out of the device.", jobRef);
            }
            return new(false, $"The print system rejected the job (lp exit {p.ExitCode}). {stderr.Trim()} No automatic retry — resolve the printer issue and print again.");
        }
        catch (Exception ex)
        {
            // Reached when lp cannot start or its output cannot be read.
            return new(false, "Print submission failed: " + ex.Message + " Nothing was queued.");
        }
    }

    public record PrintOutcome(bool Ok, string detail, string? SpoolJobId = null);

    /// <summary>Responsibility-boundary row for a print job.</summary>
    public async Task<PrintJob> RecordJob(PrintJob job)
    {
        db.PrintJobs.Add(job);
        await db.SaveChangesAsync();
        return job;
    }

    public async Task UpdateJobState(Guid jobId, PrintJobState state, string detail, string? spoolJobId)
    {
        var job = await db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // An unknown job id is ignored silently.
        if (job is null) return;
        job.State = state;
        // Detail is truncated to 500 characters; a null detail would throw here.
        job.ResultDetail = detail[..Math.Min(detail.Length, 500)];
        job.SpoolJobId = spoolJobId;
        await db.SaveChangesAsync();
    }

    public List<PrintJob> RecentJobs(int count) => [.. db.PrintJobs.AsNoTracking().OrderByDescending(j => j.CreatedAtUtc).Take(count)];

    internal static string? ExtractRequestId(string stdout)
    {
        var i = stdout.IndexOf("request id is", StringComparison.OrdinalIgnoreCase);
        // "request id is office-42 (1 file(s))" yields "office-42".
        return i < 0 ? null : stdout[(i + "request id is".Length)..].Trim().Split(' ').FirstOrDefault();
    }
}
