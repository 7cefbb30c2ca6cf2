namespace DalviZa.Domain.Services;

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using DalviZa.Domain.Entities;

/// <summary>
/// § 11.26 display-title engine (doc 11 §11.26.5; decisions 206–217).
/// Derives every requirement's professional display title at import time, re-derivable in
/// place. Rule-based cascade only: no LLM, no embedding, no fuzzy matching.
/// Precedence: editorial → wording → source → source-invariant.
/// </summary>
public static class RequirementDisplay
{
    /// <summary>
    /// Resolve display titles for an imported document's requirements. editorial, when
    /// present, maps stable refs (the entity guid) to a reviewed title — the sole source of an
    /// "Editorial" badge (decisions 208, 210).
    /// </summary>
    public static List<DisplayTitle> Resolve(
        IEnumerable<Requirement> requirements,
        IReadOnlyDictionary<string, string>? editorial = null)
    {
        // Materialised once because the list is walked twice for the uniqueness counts and again
        // for the titles; a lazy source would otherwise be enumerated three times.
        var list = requirements.ToList();

        // #SHARED: std / rule families — an UNMAPPED UAG text repeats one std or rule across
        // many criteria; a title is usable only when exactly one instance carries it
        // (decision 207).
        var stdSubclauseTitles = CountUsable(list, StdSubclauseTitle);
        // Both counts must cover the whole document before any title is derived, since a title is
        // only usable when its count is exactly 1.
        var ruleHeadings = CountUsable(list, RuleHeading);

        var resolved = new List<DisplayTitle>(list.Count);
        foreach (var r in list)
        {
            // The derived title is always computed first, so a requirement keeps a derived
            // fallback when it has no editorial entry or an empty one.
            var (title, basis) = Derive(r, stdSubclauseTitles, ruleHeadings);
            // Editorial lookup is keyed by the entity guid string, not by Ref, so a reviewed title
            // survives a change to the displayed ref.
            if (editorial != null && editorial.TryGetValue(r.Id.ToString(), out var hand)
                && hand != "")
            {
                title = hand;
                basis = DisplayTitleBasis.Editorial;
            }

            // The last-but-one argument is the unmodified source title, kept alongside the display
            // title for comparison.
            resolved.Add(new DisplayTitle(
                r.Id.ToString(),
                r.Ref,
                title,
                basis,
                Area(r),
                DomainLabel(r),
                KindLabel(r),
                r.Title,
                AreaHueKey(r)));
        }

        return resolved;
    }

    /// <summary>
    /// Parse a checked-in editorial JSON object mapping stable refs (the entity guid) to a
    /// reviewed title string (or an object carrying "title"). Entries without a title are dropped.
    /// </summary>
    public static Dictionary<string, string> ParseEditorialJson(string json)
    {
        var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
        var titles = new Dictionary<string, string>();
        if (raw == null)
        {
            return titles;
        }

        foreach (var (key, value) in raw)
        {
            // A string value is the title itself; an object contributes its "title" string; any
            // other shape maps to "" and is dropped below.
            titles[key] = value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : value.ValueKind == JsonValueKind.Object
                  && value.TryGetProperty("title", out var t)
                  && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? ""
                    : "";
        }

        // Empty titles are removed here, so Resolve never sees a blank editorial entry from this
        // parser.
        return titles.Where(kv => kv.Value != "").ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>Refs whose editorial entry is an object explicitly marked "reviewed": false.</summary>
    public static HashSet<string> ParseEditorialUnreviewed(string json)
    {
        var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
        var unreviewed = new HashSet<string>();
        if (raw == null)
        {
            return unreviewed;
        }

        foreach (var (key, value) in raw)
        {
            // Only an explicit JSON false counts; a missing "reviewed" property, true, or a
            // non-boolean value leaves the ref out.
            if (value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("reviewed", out var reviewed)
                && reviewed.ValueKind == JsonValueKind.False)
            {
                unreviewed.Add(key);
            }
        }

        return unreviewed;
    }

    // ---- derivation cascade ------------------------------------------------------------

    private static (string Title, DisplayTitleBasis Basis) Derive(
        Requirement r,
        IReadOnlyDictionary<string, int> stdSubclauseTitles,
        IReadOnlyDictionary<string, int> ruleHeadings)
    {
        switch (r.RefKind)
        {
            case RefKind.UagKeyTask:
                // (01): the match metric is itself a usable short designation.
                return PhraseFromWording(r.WordingExcerpt)
                    ? (CapLength(StripLetterPrefix(r.WordingExcerpt)), DisplayTitleBasis.Wording)
                    // Degenerate excerpt (table-cell literal residue, leading punctuation):
                    // the source title is the truthful fallback (decision 214).
                    : (r.Title, DisplayTitleBasis.Source);

            case RefKind.Uag:
                // (01) under the decision-213 trim — strip the cross-ref suffix and the
                // leading section number; already a phrase in every fixture.
                return (SentenceCase(StripMapsSuffix(StripLeadingNumber(r.Title))), DisplayTitleBasis.Source);

            case RefKind.Std:
                // (02) uniqueness-gated on the std subclause title (declared provenance).
                var stdTitle = StdSubclauseTitle(r);
                // Matching is case-insensitive because the counts dictionary uses
                // OrdinalIgnoreCase; two subclause titles differing only in case share a count and
                // both fall back.
                return stdTitle != "" && stdSubclauseTitles.TryGetValue(stdTitle, out var sc)
                       && sc == 1
                    ? (SentenceCase(stdTitle), DisplayTitleBasis.Source)
                    : (r.Title, DisplayTitleBasis.Source);

            case RefKind.Rule:
                // (02) uniqueness-gated on the rule heading.
                var ruleHeading = RuleHeading(r);
                return ruleHeading != "" && ruleHeadings.TryGetValue(ruleHeading, out var ru)
                       && ru == 1
                    ? (SentenceCase(ruleHeading), DisplayTitleBasis.Source)
                    : (r.Title, DisplayTitleBasis.Source);

            case RefKind.Tc:
                // (02) the T&C clause heading (declared provenance): strip the "{tc-ref}: "
                // prefix the importer stamps.
                var sep = r.Title.IndexOf(": ", System.StringComparison.Ordinal);
                // sep > 0 rejects a title that begins with ": ", which would leave no tc-ref
                // before it.
                return sep > 0
                    ? (SentenceCase(r.Title[(sep + 2)..]), DisplayTitleBasis.Source)
                    : (r.Title, DisplayTitleBasis.Source);

            case RefKind.Policy:
                // (01): "FENVAREX {domain i..iv} Policy — {subject}" → the subject (every modern
                // policy is a combination with a distinct subject; decision 211).
                return (SentenceCase(PolicyCore(r.Title)), DisplayTitleBasis.Source);

            case RefKind.Hitlist:
                // (03): the plain wording is authored as a designation; a green path's
                // plain is either empty or "All conditions met." — then the stored title.
                var plain = r.PlainSummary.Trim().TrimEnd('.');
                // The 60-character limit keeps sentence-length plain summaries out; "All
                // conditions met." trims to 18 characters and passes it, so it is excluded by name.
                return plain != "" && plain.Length <= 60
                       && !plain.Equals("All conditions met", System.StringComparison.OrdinalIgnoreCase)
                    ? (plain, DisplayTitleBasis.Wording)
                    : (r.Title, DisplayTitleBasis.Source);

            default:
                return (r.Title, DisplayTitleBasis.Source);
        }
    }

    /// <summary>
    /// doc 05 §5.9.2: a leading clause of at most four characters is a list letter iff it is
    /// all ASCII letters (a/b/c — ASCII-classed). "the/an/a/a." strip; digits never do.
    /// </summary>
    public static string StripLetterPrefix(string wording)
    {
        var t = wording.Trim();
        var marker = t.IndexOf(". ");
        // The marker must be at index 1 to 4, so "a. Record the result" becomes "Record the
        // result", while "12. Record" and "Record. Then" are unchanged.
        if (marker > 0 && marker <= 4 && t[..marker].All(char.IsAsciiLetter))
        {
            t = t[(marker + 2)..].Trim();
        }

        // A trailing full stop is dropped even when no prefix was removed.
        return t.TrimEnd('.').Trim();
    }

    /// <summary>§5.13.5: the phrase-shaped metric excludes sentences and empty metrics.</summary>
    public static bool PhraseFromWording(string wording)
    {
        var phrase = StripLetterPrefix(wording);
        if (phrase == "")
        {
            return false;
        }

        // Only the first word is tested, lower-cased, so "The audit" is rejected but "Audit of the
        // system" is accepted.
        var first = phrase.Split(' ', 2)[0].ToLowerInvariant();
        return first is not ("a" or "an" or "if" or "the" or "who" or "why" or "how" or "mechanism"
            or "process" or "details" or "system" or "whose" or "which" or "where" or "that"
            or "this" or "when");
    }

    /// <summary>
    /// decision 215: cap the derived title at <paramref name="max"/> with a clean break at the
    /// last whitespace; short texts pass unchanged.
    /// </summary>
    public static string CapLength(string text, int max = 70)
    {
        if (text.Length <= max)
        {
            return text;
        }

        var cut = text[..max];
        var space = cut.LastIndexOf(' ');
        // A break at a space is used only past 60% of max: with max 70 the space must sit after
        // index 42, otherwise the hard 70-character cut is kept, so a long unbroken word cannot
        // shrink the title to a few characters.
        var trimmed = space > max * 3 / 5 ? cut[..space] : cut.TrimEnd();
        return trimmed + " …";
    }

    /// <summary>§5.7: "— maps to" (em) and the ASCII "- maps to" variant (decision 213).</summary>
    private static string StripMapsSuffix(string title)
    {
        var idx = title.IndexOf("— maps to", System.StringComparison.Ordinal);
        if (idx < 0)
        {
            idx = title.IndexOf("- maps to", System.StringComparison.Ordinal);
        }

        // idx > 0 means a title that starts with the suffix keeps its full text rather than
        // becoming empty.
        return idx > 0 ? title[..idx].Trim() : title.Trim();
    }

    private static string StripLeadingNumber(string title)
    {
        var space = title.IndexOf(' ');
        // A leading token of up to five digits or dots, such as "3.2.1 Records", is stripped;
        // "Records 3.2" is unchanged.
        return space > 0 && space <= 5
               && title[..space].All(c => char.IsDigit(c) || c == '.')
            ? title[(space + 1)..]
            : title;
    }

    /// <summary>
    /// decision 213: sentence case only — a token is kept as-is when ANY 2+ letter run in it is
    /// entirely uppercase (FENVAREX/ASMS/GST/SWP/P1/AS 85000:2024), plus a closed acronym set
    /// (FENVAREX/AS85000:2024/UAG/QCPP/JASA); every other token is capitalise-first +
    /// lower-rest only.
    /// </summary>
    public static string SentenceCase(string text)
    {
        if (text == "")
        {
            return "";
        }

        // Both arrays come from splitting on single spaces, so they align index for index;
        // ToLowerInvariant keeps the token count the same.
        var tokens = text.ToLowerInvariant().Split(' ');
        var originals = text.Split(' ');
        var sb = new StringBuilder();
        for (var i = 0; i < tokens.Length; i++)
        {
            var keptAcronym = originals[i] is "FENVAREX" or "AS85000:2024" or "UAG" or "QCPP"
                              or "JASA" || HasAcronymLetters(originals[i]);
            var word = keptAcronym ? originals[i] : tokens[i];
            // Only the first token is capitalised; an empty first token from a leading space is
            // left alone and nothing after it is capitalised.
            if (i == 0 && !keptAcronym && tokens[i] != "")
            {
                word = char.ToUpperInvariant(tokens[i][0]) + tokens[i][1..];
            }

            sb.Append(word);
            if (i < tokens.Length - 1)
            {
                sb.Append(' ');
            }
        }

        return sb.ToString();
    }

    /// <summary>A token counts as an acronym when its 2+ letter run is entirely uppercase.</summary>
    private static bool HasAcronymLetters(string token)
    {
        // Digits and punctuation are ignored, so "P1" and "AS85000:2024" count through their
        // letters, while a single letter such as "I" never counts.
        var letters = new string(token.Where(char.IsLetter).ToArray());
        return letters.Length >= 2 && letters == letters.ToUpperInvariant();
    }

    // ---- declared relations (ExtraJson; the entity owns asm_std_requirement) -------------

    private static string StdSubclauseTitle(Requirement r)
    {
        try
        {
            using var doc = JsonDocument.Parse(r.ExtraJson);
            return doc.RootElement.TryGetProperty("subclauseTitle", out var t)
                   && t.ValueKind == JsonValueKind.String
                ? t.GetString()?.Trim() ?? ""
                : "";
        }
        catch (JsonException)
        {
            // Malformed ExtraJson gives "", which counts as no subclause title and sends Std to
            // its source title.
            return "";
        }
    }

    private static string RuleHeading(Requirement r)
    {
        // Title convention: "{manifest-id} — {rule.heading}" (importer).
        var idx = r.Title.IndexOf('—');
        // Only the first em dash splits; an ASCII hyphen is not a separator, so such titles give
        // "" and are never uniqueness-gated.
        return idx > 0 ? r.Title[(idx + 1)..].Trim() : "";
    }

    private static string PolicyCore(string title)
    {
        var t = title.Trim();
        if (t.StartsWith("FENVAREX ", System.StringComparison.OrdinalIgnoreCase))
        {
            // Five characters is the length of "FENVAREX "; the ignore-case match keeps the slice
            // aligned with the matched text.
            t = t[5..];
        }

        if (t.EndsWith(" Policy", System.StringComparison.OrdinalIgnoreCase))
        {
            // Seven characters is the length of " Policy".
            t = t[..^7];
        }

        return t.Trim();
    }

    private static Dictionary<string, int> CountUsable(
        IEnumerable<Requirement> list, System.Func<Requirement, string> key)
    {
        // Case-insensitive so headings differing only in case count as duplicates and neither is
        // treated as unique.
        var counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in list)
        {
            var k = key(r);
            if (k == "")
            {
                continue;
            }

            // Empty keys are skipped above, so a missing title never becomes a shared family.
            if (!counts.TryAdd(k, 1))
            {
                counts[k]++;
            }
        }

        return counts;
    }

    // ---- supporting metadata (doc 11 §11.26.2) ------------------------------------------

    /// <summary>§11.22.11 / §5.16.1: the stable per-entity identity-tuple key.</summary>
    public static string TupleKey(Requirement r) =>
        $"{r.RefKind}|{r.SourceDocFile}|{r.Ref}";

    /// <summary>
    /// Assessment-new area: Std → subclause subject; Uag → section title; UagKeyTask →
    /// the owning UAG section's title (§5.7 "Key Task {section}.{n}"); program kinds →
    /// their family names. doc 11 §11.26.9 (e) ownership fallback.
    /// </summary>
    public static string Area(Requirement r)
    {
        // Uag area uses the same trim as its display title, so the two match for every Uag
        // requirement.
        return r.RefKind switch
        {
            RefKind.Std => SentenceCase(StdSubject(r)),
            RefKind.Uag => SentenceCase(StripMapsSuffix(StripLeadingNumber(r.Title))),
            RefKind.UagKeyTask => SentenceCase(SectionTitleOf(r)),
            RefKind.Rule => "Program rules",
            RefKind.Tc => "Program terms",
            RefKind.Policy => "Program policy",
            _ => DomainLabel(r),
        };
    }

    private static string SectionTitleOf(Requirement r)
    {
        // The search is case-sensitive, so "Section " with a capital S is not found and the whole
        // title is returned.
        var at = r.Title.IndexOf("section ", System.StringComparison.Ordinal);
        if (at < 0)
        {
            return r.Title;
        }

        var rest = r.Title[(at + "section ".Length)..];
        // end > 0 keeps the text when " — quoted" comes right after "section ", rather than
        // returning an empty area.
        var end = rest.IndexOf(" — quoted", System.StringComparison.Ordinal);
        return end > 0 ? rest[..end].Trim() : rest.Trim();
    }

    private static string StdSubject(Requirement r)
    {
        var sub = StdSubclauseTitle(r);
        return sub != "" ? sub : r.Title;
    }

    /// <summary>The four governance domains, named from the UAG index titles (§11.26.9).</summary>
    public static string DomainLabel(Requirement r) => r.Domain switch
    {
        DomainPart.Domain1 => "Governance and culture",
        DomainPart.Domain2 => "Service delivery",
        DomainPart.Domain3 => "Partnering and communicating",
        DomainPart.Domain4 => "Business management",
        _ => "Program",
    };

    /// <summary>Requirement-family accent key: a domain hue, or grey when no domain exists.</summary>
    public static string AreaHueKey(Requirement r) => r.RefKind switch
    {
        RefKind.Rule or RefKind.Tc or RefKind.Policy or RefKind.Obligation => "Brush.Stone",
        RefKind.Hitlist or RefKind.Surveillance => "Brush.Ink",
        _ => r.Domain switch
        {
            DomainPart.Domain1 => "Brush.Teal",
            DomainPart.Domain2 => "Brush.Clay",
            DomainPart.Domain3 => "Brush.Berry",
            DomainPart.Domain4 => "Brush.Umber",
            _ => "Brush.Stone",
        },
    };

    /// <summary>Entity-kind names exactly per doc 11 §11.26.2.</summary>
    public static string KindLabel(Requirement r) => r.RefKind switch
    {
        RefKind.Std => "Standard",
        RefKind.Uag => "Assessment guide section",
        RefKind.UagKeyTask => "Key task",
        RefKind.Rule => "Program rule",
        RefKind.Tc => "Terms and conditions",
        RefKind.Policy => "Policy",
        RefKind.Obligation => "Obligation",
        RefKind.Hitlist => "Readiness list",
        RefKind.Surveillance => "Remote assessment",
        _ => "Requirement",
    };

    /// <summary>
    /// Trace-explainer navigation segment index (§11.24.8 order): 0 assessed in (standard /
    /// guide segments), 1 verified during maintenance, 2 maintained via repeat assessment,
    /// 3 governing program terms.
    /// </summary>
    public static int SegmentIndex(RefKind kind) => kind switch
    {
        RefKind.Std or RefKind.Uag or RefKind.UagKeyTask => 0,
        RefKind.Surveillance => 1,
        RefKind.Hitlist => 2,
        RefKind.Rule or RefKind.Tc or RefKind.Policy or RefKind.Obligation => 3,
        _ => 0,
    };
}
