/*
 * Builds printable A4 PDFs with QuestPDF and returns them as byte arrays: a one-requirement
 * checklist from ChecklistModel and a multi-requirement round pack from RoundPackModel. Both
 * compose methods first call EnsureFonts, which fills a per-instance set of detected family names
 * from the fonts folder. They then pick body and monospace families from that set, with fallbacks.
 * Both layouts share the page size, margins, colours, header rule and a page X of Y footer, and
 * many sections appear only when their fields are not blank. EnumLabel turns stored state names
 * into readable labels for both layouts.
 */
using DalviZa.Domain;
using DalviZa.Infrastructure.Services;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace DalviZa.Infrastructure.Printing;

/// <summary>
/// Composes the A4 printable requirement checklist: letterhead, cited
/// wording, evidence, tasks, verification line and control footer.
/// </summary>
public class PdfComposer
{
    /// <summary>
    /// Everything one checklist page prints. Readiness and Applicability are rendered from their
    /// ToString names through EnumLabel. Variant picks the evidence layout: "blank", "prefilled",
    /// or any other value for the linked table. OwnerName and NextAction are optional, and their
    /// lines are dropped when null or whitespace.
    /// </summary>
    public record ChecklistModel(
        string PharmacyName,
        string RequirementRef,
        string RequirementTitle,
        string RequirementSummary,
        string WordingExcerpt,
        string SourceDoc,
        string SourceVersion,
        string AnchorNote,
        RequirementReadiness Readiness,
        Applicability Applicability,
        string? OwnerName,
        string? NextAction,
        IReadOnlyList<EvidenceRow> Evidence,
        IReadOnlyList<TasksRow> Tasks,
        string Variant,
        DateTime PrintedAtUtc);

    /// <summary>
    /// One linked evidence item as display strings. ReviewState goes through EnumLabel, and an
    /// empty Ref makes the table show only the Title.
    /// </summary>
    public record EvidenceRow(string Ref, string Title, string Kind, string FileName, string Effective, string ReviewState);

    /// <summary>
    /// A task line; only a State of exactly "Done" prints a ticked box, and an empty Due leaves out
    /// the due clause.
    /// </summary>
    public record TasksRow(string Title, string Owner, string Due, string State);

    /// <summary>
    /// Input for the round pack. Each item becomes one section in list order. An empty Items list
    /// still yields the letterhead block and the signature line.
    /// </summary>
    public record RoundPackModel(
        string PharmacyName,
        string RoundTitle,
        string RoundSource,
        string SummaryLine,
        IReadOnlyList<FenvarexWorkspace.RoundPackItem> Items,
        DateTime PrintedAtUtc);

    /// <summary>
    /// Folder scanned for .ttf files. A null or missing folder just means EnsureFonts registers
    /// nothing and the fallback family is used.
    /// </summary>
    private string? _fontsDirectory;
    /// <summary>
    /// Set only after a scan runs, so a missing folder leaves it false and the next compose call
    /// checks the folder again.
    /// </summary>
    private bool _fontsRegistered;
    /// <summary>
    /// Family names detected from font file names, compared case-insensitively; Compose and
    /// ComposeRoundPack read it to choose families.
    /// </summary>
    private readonly HashSet<string> _knownFamilies = new(StringComparer.OrdinalIgnoreCase);

    public PdfComposer(string fontsDirectory)
    {
        _fontsDirectory = fontsDirectory;
    }

    /// <summary>
    /// Ink colours body text and the header rule; Muted colours labels, captions and ruled writing
    /// lines.
    /// </summary>
    private const string Ink = "#163F35";
    private const string Muted = "#52685C";

    /// <summary>QuestPDF's license is declared once, at startup,
    /// via this single explicit call (never implicitly at first document).</summary>
    public static void ConfigureLicense()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// Registers the Host Grotesk / JetBrains Mono faces found in the fonts
    /// folder with QuestPDF's (process-wide) FontManager, once on first use,
    /// so documents request only families that are actually registered.
    /// </summary>
    private void EnsureFonts()
    {
        // Directory.Exists returns false for null, so the null-forgiving operator below is only
        // reached with an existing path.
        if (_fontsRegistered || !Directory.Exists(_fontsDirectory)) return;

        // Only the folder's top level is searched, and only for .ttf files.
        foreach (var ttf in Directory.GetFiles(_fontsDirectory!, "*.ttf"))
        {
            try
            {
                // The using declaration closes the file when this iteration's block ends, whether
                // or not registration throws.
                using var ff = File.OpenRead(ttf);
                FontManager.RegisterFont(ff);
                // Remember which family the file name points to so the doc
                // requests exactly what's registered; unknown → sans fallback.
                if (ttf.Contains("HostGrotesk", StringComparison.OrdinalIgnoreCase))
                    _knownFamilies.Add("Host Grotesk");
                // A file matching neither marker is still registered, but no family is recorded
                // for it, so neither compose method requests it by name. If RegisterFont throws,
                // the Add calls are skipped too.
                if (ttf.Contains("JetBrainsMono", StringComparison.OrdinalIgnoreCase))
                    _knownFamilies.Add("JetBrains Mono");
            }
            catch { /* unreadable file → skip; never block printing */ }
        }
        // Set even when some files failed, so broken files are not retried on later calls.
        _fontsRegistered = true;
    }

    public byte[] Compose(ChecklistModel m)
    {
        EnsureFonts();
        // The body family is the preferred sans face if its file was found, otherwise the fallback
        // named here. Mono falls back to whichever body family was chosen, so with no fonts folder
        // both use the fallback.
        string font = _knownFamilies.Contains("Host Grotesk") ? "Host Grotesk" : "Lato";
        string mono = _knownFamilies.Contains("JetBrains Mono") ? "JetBrains Mono" : font;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 with 48-point margins on every side leaves about 499 by 746 points for
                // header, content and footer.
                page.Size(PageSizes.A4);
                page.Margin(48);
                page.PageColor(Colors.White);
                // Default style that every text inherits unless a call overrides size, colour or
                // weight.
                page.DefaultTextStyle(x => x
                    .FontFamily(font)
                    .FontSize(10.5f)
                    .FontColor(Ink)
                    .LineHeight(1.35f));

                // The header repeats on every page: pharmacy name and document kind on the left,
                // print date and variant on the right, then a full-width rule.
                page.Header().Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(m.PharmacyName).FontSize(15).SemiBold();
                            c.Item().Text("Requirement checklist — FENVAREX Folio")
                                .FontSize(9).FontColor(Muted);
                        });
                        r.AutoItem().AlignRight().Column(c =>
                        {
                            // Shows day, abbreviated month and four-digit year taken directly from
                            // the UTC value, with no local-time conversion; the month name follows
                            // the current culture.
                            c.Item().Text($"Printed {m.PrintedAtUtc:dd MMM yyyy}")
                                .FontSize(9).FontColor(Muted);
                            c.Item().Text($"Variant: {m.Variant}").FontSize(9).FontColor(Muted);
                        });
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Ink);
                });

                // Content flows across as many pages as needed. Spacing(9) adds 9 points between
                // top-level items on top of any item padding.
                page.Content().PaddingTop(14).Column(col =>
                {
                    col.Spacing(9);

                    col.Item().Row(r =>
                    {
                        // AutoItem sizes the reference to its text, so the title takes the
                        // remaining width and wraps there.
                        r.AutoItem().Text(m.RequirementRef).FontFamily(mono).FontSize(10).SemiBold();
                        r.RelativeItem().PaddingLeft(10)
                            .Text(m.RequirementTitle).FontSize(12).SemiBold();
                    });

                    col.Item().Text(t =>
                    {
                        t.Span("Readiness: ").FontColor(Muted);
                        // For example, ReadyForReview prints as Ready for review; a name not in
                        // EnumLabel's table prints unchanged.
                        t.Span(EnumLabel(m.Readiness.ToString())).SemiBold();
                        t.Span("   ·   Applicability: ").FontColor(Muted);
                        t.Span(EnumLabel(m.Applicability.ToString()));
                        if (!string.IsNullOrWhiteSpace(m.OwnerName))
                        {
                            t.Span("   ·   Owner: ").FontColor(Muted);
                            t.Span(m.OwnerName);
                        }
                    });

                    // The next action line is left out entirely when blank, rather than printing
                    // an empty label.
                    if (!string.IsNullOrWhiteSpace(m.NextAction))
                        col.Item().Text(t =>
                        {
                            t.Span("Next action: ").FontColor(Muted);
                            t.Span(m.NextAction!);
                        });

                    col.Item().PaddingTop(4).Text("What the source requires").FontSize(11).SemiBold();
                    // When the excerpt is blank the checklist prints a placeholder, while the
                    // round pack simply omits blank wording.
                    col.Item().Text(string.IsNullOrWhiteSpace(m.WordingExcerpt)
                            ? "(source wording excerpt was not imported — open Library for the full document)"
                            : m.WordingExcerpt)
                        .FontSize(9.5f).FontColor(Muted);
                    if (!string.IsNullOrWhiteSpace(m.RequirementSummary))
                        col.Item().Text(t =>
                        {
                            t.Span("Plain English: ").FontColor(Muted);
                            t.Span(m.RequirementSummary);
                        });
                    // This line is always printed. "v" is prefixed literally, so a SourceVersion
                    // of 3.1 prints as v3.1.
                    col.Item().Text($"Source: {m.SourceDoc} v{m.SourceVersion} · {m.AnchorNote}")
                        .FontSize(8.5f).FontColor(Muted);

                    col.Item().PaddingTop(6).Text("Evidence").FontSize(11).SemiBold();
                    // Variant is matched case-sensitively. "blank" and "prefilled" are for
                    // completing by hand, and any other value, including null, falls through to
                    // the linked table.
                    switch (m.Variant)
                    {
                        case "blank":
                            col.Item().Text("Record required evidence by hand; one line per item.")
                                .FontColor(Muted);
                            col.Item().PaddingTop(2).Column(rows =>
                            {
                                // Eight ruled rows leave space for handwritten evidence, with
                                // captions under the first row only.
                                RuledEvidenceRows(rows, 8);
                            });
                            break;
                        case "prefilled":
                            col.Item().Column(rows =>
                            {
                                foreach (var row in m.Evidence)
                                {
                                    // Prefilled lists titles only, with no file, date or review
                                    // state, then adds four blank ruled rows for items not in the
                                    // list.
                                    rows.Item().PaddingBottom(2).Text("· " + row.Title);
                                }
                                rows.Item().PaddingBottom(4)
                                    .Text("Mark a row complete only when the evidence truly exists and is the current approved version")
                                    .FontSize(8.5f).FontColor(Muted);
                            });
                            col.Item().PaddingTop(4).Column(rows => RuledEvidenceRows(rows, 4));
                            break;
                        default: // linked
                            // The 14-point tick column is fixed, and the other columns share about
                            // 485 points in the ratio 3:2:1.7:1.6 (total 8.3). That gives roughly
                            // 175 points for evidence, 117 for file, 99 for effective and 93 for
                            // review.
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(14);
                                    columns.RelativeColumn(3);
                                    columns.RelativeColumn(2);
                                    columns.RelativeColumn(1.7f);
                                    columns.RelativeColumn(1.6f);
                                });
                                // Table header rows repeat at the top of each page the table
                                // spans.
                                table.Header(h =>
                                {
                                    h.Cell().Text("");
                                    h.Cell().Text("Evidence").SemiBold();
                                    h.Cell().Text("File").SemiBold();
                                    h.Cell().Text("Effective").SemiBold();
                                    h.Cell().Text("Review").SemiBold();
                                });
                                foreach (var row in m.Evidence)
                                {
                                    // An empty box to tick by hand; the no-break space keeps it on
                                    // one line in the narrow column.
                                    table.Cell().Text("(\u00A0)");
                                    // With a Ref the cell reads "Ref · Title"; with an empty Ref
                                    // it shows only the title.
                                    table.Cell().Text(string.IsNullOrEmpty(row.Ref) ? row.Title : $"{row.Ref} · {row.Title}");
                                    table.Cell().Text(row.FileName);
                                    table.Cell().Text(row.Effective);
                                    table.Cell().Text(EnumLabel(row.ReviewState));
                                }
                            });
                            break;
                    }

                    col.Item().PaddingTop(8).Text("Open tasks").FontSize(11).SemiBold();
                    // Branch order matters. Blank always gets five ruled lines even if tasks
                    // exist, other variants with no tasks get the short notice, and only then are
                    // the tasks listed.
                    if (m.Tasks.Count == 0 && m.Variant != "blank")
                        col.Item().Text("No open tasks.").FontColor(Muted);
                    else if (m.Variant == "blank")
                        col.Item().PaddingTop(2).Column(rows =>
                        {
                            // Each ruled line sits 20 points below the previous one to leave room
                            // for writing.
                            for (var i = 0; i < 5; i++)
                                rows.Item().PaddingBottom(20).LineHorizontal(0.4f).LineColor(Muted);
                        });
                    else
                        col.Item().Column(c =>
                        {
                            foreach (var t in m.Tasks)
                            {
                                // The match on Done is exact, so any other state, including
                                // lower-case done, prints an empty box.
                                var check = t.State == "Done" ? "x" : " ";
                                // Example: title Check fridge log, owner Pharmacist and an empty
                                // Due print "[ ] Check fridge log — Pharmacist". A non-empty Due
                                // appends ", due" followed by its value.
                                c.Item().Text($"[{check}] {t.Title} — {t.Owner}{(string.IsNullOrEmpty(t.Due) ? "" : $", due {t.Due}")}");
                            }
                        });

                    // The name line takes the remaining width, and a fixed 24-point gap separates
                    // it from the date blanks.
                    col.Item().PaddingTop(18).Row(sig =>
                    {
                        sig.RelativeItem()
                            .Text("Verified by (name and signature): ____________________________________");
                        sig.ConstantItem(24);
                        sig.AutoItem().Text("Date: ____ / ____ / ________");
                    });
                });

                // The footer repeats on every page and carries the requirement reference, so loose
                // pages can be matched to their requirement.
                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text(
                        $"FENVAREX Folio · Requirement checklist · {m.RequirementRef} · " +
                        "Printing a document does not approve it. Draft/superseded status must remain visible.")
                     .FontSize(8).FontColor(Muted);
                    r.AutoItem().Text(t =>
                    {
                        t.Span("Page ").FontSize(8).FontColor(Muted);
                        // QuestPDF fills in the page number and total at layout time, so "Page 2
                        // of 3" is correct without counting pages beforehand.
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8).FontColor(Muted);
                        t.TotalPages().FontSize(8).FontColor(Muted);
                    });
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Adds count rows. Each row has a tick box, a line for the evidence description across the
    /// remaining width, and a fixed 110-point line for version or date.
    /// </summary>
    private static void RuledEvidenceRows(ColumnDescriptor rows, int count, string? _ = null)
    {
        for (var i = 0; i < count; i++)
        {
            // The for variable is shared across iterations, so this row's flag is copied into a
            // local before the lambdas capture it; captions print under the first row only.
            var first = i == 0;
            rows.Item().PaddingBottom(6).Row(r =>
            {
                r.ConstantItem(14).Text("( )");
                r.RelativeItem().Column(rr =>
                {
                    // PaddingTop(10) leaves 10 points of writing space above each line.
                    rr.Item().PaddingTop(10).LineHorizontal(0.4f).LineColor(Muted);
                    if (first) rr.Item().Text("Evidence title / description").FontSize(8).FontColor(Muted);
                });
                r.ConstantItem(110).Column(rr =>
                {
                    rr.Item().PaddingTop(10).LineHorizontal(0.4f).LineColor(Muted);
                    if (first) rr.Item().Text("version / date").FontSize(8).FontColor(Muted);
                });
            });
        }
    }

    /// <summary>
    /// Compose a round as one print pack: every chosen requirement with its
    /// wording, expected evidence, linked evidence and recorded notes.
    /// </summary>
    public byte[] ComposeRoundPack(RoundPackModel m)
    {
        // Font choice mirrors Compose, so both documents use the same families under the same
        // fallbacks.
        EnsureFonts();
        string font = _knownFamilies.Contains("Host Grotesk") ? "Host Grotesk" : "Lato";
        string mono = _knownFamilies.Contains("JetBrains Mono") ? "JetBrains Mono" : font;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(48);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x
                    .FontFamily(font)
                    .FontSize(10.5f)
                    .FontColor(Ink)
                    .LineHeight(1.35f));

                page.Header().Column(col =>
                {
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(m.PharmacyName).FontSize(15).SemiBold();
                            c.Item().Text("Remote assessment response pack — FENVAREX Folio")
                                .FontSize(9).FontColor(Muted);
                        });
                        // There is no variant in the pack, so the header's right side holds only
                        // the print date.
                        r.AutoItem().AlignRight().Text($"Printed {m.PrintedAtUtc:dd MMM yyyy}")
                            .FontSize(9).FontColor(Muted);
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Ink);
                });

                page.Content().PaddingTop(14).Column(col =>
                {
                    // Ten points between top-level blocks: the letterhead lines and then each
                    // requirement section.
                    col.Spacing(10);

                    // Round letterhead block.
                    col.Item().Text(m.RoundTitle).FontSize(13).SemiBold();
                    col.Item().Text("Source: " + m.RoundSource).FontSize(8.5f).FontColor(Muted);
                    col.Item().Text(m.SummaryLine).FontSize(10);
                    col.Item().Text(
                        "Prepared to work through the portal's evidence requests one by one. " +
                        "Printing a document does not approve it; states shown here are the " +
                        "app's recorded states.")
                        .FontSize(9).FontColor(Muted);

                    // Every chosen requirement, one by one.
                    foreach (var item in m.Items)
                    {
                        // Each item gets its own column section with 5-point spacing. Sections
                        // follow list order and may break across pages.
                        col.Item().PaddingTop(10).Column(sec =>
                        {
                            sec.Spacing(5);
                            sec.Item().Row(r =>
                            {
                                r.AutoItem().Text(item.Ref).FontFamily(mono).FontSize(10).SemiBold();
                                r.RelativeItem().PaddingLeft(10).Text(item.Title).FontSize(11.5f).SemiBold();
                            });
                            sec.Item().Text(t =>
                            {
                                t.Span("Readiness: ").FontColor(Muted);
                                // Readiness and Applicability are strings on the item, so they go
                                // straight to EnumLabel without ToString.
                                t.Span(EnumLabel(item.Readiness)).SemiBold();
                                t.Span("   ·   Applicability: ").FontColor(Muted);
                                t.Span(EnumLabel(item.Applicability));
                                if (!string.IsNullOrWhiteSpace(item.OwnerName))
                                {
                                    t.Span("   ·   Owner: ").FontColor(Muted);
                                    t.Span(item.OwnerName);
                                }
                            });
                            // Blank wording is simply omitted here, with no placeholder.
                            if (!string.IsNullOrWhiteSpace(item.Wording))
                                sec.Item().Text(item.Wording).FontSize(9.5f).FontColor(Muted);
                            if (!string.IsNullOrWhiteSpace(item.PlainSummary))
                                sec.Item().Text(t =>
                                {
                                    t.Span("Plain English: ").FontColor(Muted);
                                    t.Span(item.PlainSummary);
                                });
                            // Expected examples are listed only when there are any; each line is
                            // marked required or example by its Required flag.
                            if (item.ExpectedExamples.Count > 0)
                                sec.Item().Column(c =>
                                {
                                    c.Item().Text("Expected evidence (from the source)").FontSize(9.5f).SemiBold();
                                    foreach (var example in item.ExpectedExamples)
                                        c.Item().Text((example.Required ? "• required: " : "• example: ")
                                                      + example.Text).FontSize(9);
                                });
                            if (!string.IsNullOrWhiteSpace(item.NextAction))
                                sec.Item().Text(t =>
                                {
                                    t.Span("Next action: ").FontColor(Muted);
                                    t.Span(item.NextAction!);
                                });
                            if (!string.IsNullOrWhiteSpace(item.Notes))
                                sec.Item().Text(t =>
                                {
                                    t.Span("Recorded notes: ").FontColor(Muted);
                                    t.Span(item.Notes!);
                                });

                            // The linked-evidence table has no tick column. Its four relative
                            // columns, 2.4:1.6:1.2:1.1 (total 6.3), split about 499 points, giving
                            // the label column roughly 190. With no linked evidence, a notice
                            // replaces the table.
                            if (item.Evidence.Count > 0)
                                sec.Item().PaddingTop(2).Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(2.4f);
                                        columns.RelativeColumn(1.6f);
                                        columns.RelativeColumn(1.2f);
                                        columns.RelativeColumn(1.1f);
                                    });
                                    table.Header(h =>
                                    {
                                        h.Cell().Text("Linked evidence").FontSize(9.5f).SemiBold();
                                        h.Cell().Text("File").FontSize(9.5f).SemiBold();
                                        h.Cell().Text("Effective").FontSize(9.5f).SemiBold();
                                        h.Cell().Text("Review").FontSize(9.5f).SemiBold();
                                    });
                                    foreach (var row in item.Evidence)
                                    {
                                        table.Cell().Text(row.Label).FontSize(9);
                                        table.Cell().Text(row.File).FontSize(9);
                                        table.Cell().Text(row.Effective).FontSize(9);
                                        table.Cell().Text(EnumLabel(row.Review)).FontSize(9);
                                    }
                                });
                            else
                                sec.Item().Text("No evidence linked yet.").FontSize(9).FontColor(Muted);

                            // Rule between requirements.
                            sec.Item().PaddingTop(2).LineHorizontal(0.6f).LineColor(Muted);
                        });
                    }

                    // The preparer's signature and date line appears once, after the last item.
                    col.Item().PaddingTop(18).Row(sig =>
                    {
                        sig.RelativeItem()
                            .Text("Prepared by (name and signature): ____________________________________");
                        sig.ConstantItem(24);
                        sig.AutoItem().Text("Date: ____ / ____ / ________");
                    });
                });

                page.Footer().Row(r =>
                {
                    // Unlike the checklist footer, this one names no requirement reference,
                    // because a pack spans many requirements.
                    r.RelativeItem().Text(
                        "FENVAREX Folio · Remote assessment response pack · " +
                        "Printing a document does not approve it. Draft/superseded status remains visible.")
                     .FontSize(8).FontColor(Muted);
                    r.AutoItem().Text(t =>
                    {
                        t.Span("Page ").FontSize(8).FontColor(Muted);
                        t.CurrentPageNumber().FontSize(8);
                        t.Span(" of ").FontSize(8).FontColor(Muted);
                        t.TotalPages().FontSize(8).FontColor(Muted);
                    });
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Maps known state names to display labels. Matching is exact and case-sensitive, and anything
    /// else, including an empty string, is returned unchanged. Enum ToString output and raw model
    /// strings both pass through here, so a state name not listed prints in its raw form.
    /// </summary>
    private static string EnumLabel(string raw) => raw switch
    {
        "ManagerVerified" => "Manager verified",
        "ReadyForReview" => "Ready for review",
        "InProgress" => "In progress",
        "NotStarted" => "Not started",
        "AssessorAccepted" => "Assessor accepted (external outcome recorded)",
        "Applicable" => "Applicable",
        "NotApplicable" => "Not applicable",
        "Unknown" => "Unknown",
        "Retired" => "Retired (superseded)",
        "NeedsRework" => "Needs rework",
        "Draft" => "Draft",
        "Done" => "Done",
        "Open" => "Open",
        _ => raw,
    };
}
