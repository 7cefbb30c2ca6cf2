namespace DalviZa.Infrastructure.ProcessSort;

using System.Text.RegularExpressions;

/// <summary>
/// Stage-1 deterministic folio classifier (S-1A.3): scores a document's
/// extracted text + filename against local evidence-mappable candidates and
/// returns a ranked short-list.
///
/// On the 12-doc golden set this functions as a RECALL FILTER, not a precision
/// switch (P@1 = 0.25, the U2 user criterion). It reliably surfaces the right
/// candidate into a small reorderable short-list; it does not crown the top
/// spot on hard docs.
///
/// S-1C.1 (2026-05-28) weighted blend:
///   - rare-token weighting + filename-title-phrase rule.
///   - clause-number rule, per-doc candidate cap.
/// </summary>
public sealed partial class FolioClassifier
{
    /// <summary>
    /// Stamped on every suggestion as its Model, next to Stage1ModelVersion.
    /// </summary>
    public const string Stage1Model = "deterministic-v1";

    /// <summary>Bumped 1 → 2 in S-1C.1 (title-phrase rule + inverse-doc-frequency
    /// token weighting). Per-item scores are tagged with this version so they
    /// are detectable as "this doc was scored under the older algorithm".</summary>
    public const string Stage1ModelVersion = "2";

    private readonly IReadOnlyList<FolioCandidate> catalog;
    private readonly Dictionary<string, int> tokenDf;

    public FolioClassifier(IReadOnlyList<FolioCandidate> candidates)
    {
        // The catalogue is held as given, and token frequencies are computed once here, so a
        // classifier reflects the candidates it was built with.
        catalog = candidates;
        tokenDf = BuildTokenDf(catalog);
    }

    // RemHit exact match.
    [GeneratedRegex(@"\b(REM-\d{2}|RM-\d{2})\b")]
    private static partial Regex RemHitRegex();

    // Clause/std-sub-number pattern: docs that reference a specific clause
    // number (e.g. "Section 1.3") carry it as a strong signal, but only when
    // the matched candidate is of an "official clause" kind
    // (Std/Uag/UagKeyTask/Rule/Tc/Policy). Other kinds (Surveillance,
    // Obligation, Hitlist) skip this rule.
    [GeneratedRegex(@"\b(\d{1,2}\.\d{1,2}(\.\d{1,3})?)\b")]
    private static partial Regex ClauseNumberRegex();

    // UAG Section markers in docs: e.g. "UAG 1.1".
    [GeneratedRegex(@"\bUAG\s+\d+\.\d+\b", RegexOptions.IgnoreCase)]
    private static partial Regex UagHitRegex();

    private static Dictionary<string, int> BuildTokenDf(IReadOnlyList<FolioCandidate> candidates)
    {
        var df = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidates)
        {
            // The set counts each token at most once per candidate, so df is the number of
            // candidates that use the token, not the number of times it occurs.
            var unique = new HashSet<string>(Tokenize(c.Title), StringComparer.OrdinalIgnoreCase);
            unique.UnionWith(Tokenize(c.Summary));
            foreach (var ex in c.Examples) unique.UnionWith(Tokenize(ex));
            foreach (var t in unique) df[t] = df.TryGetValue(t, out var n) ? n + 1 : 1;
        }
        return df;
    }

    /// <summary>
    /// Rare-token weight: weight = max(0.35, 2.5 / (0.8 + log2(1 + df))).
    /// Rare tokens overwhelm common corpus words, boosting precision on docs
    /// whose distinctive vocabulary is shared with the class.
    /// </summary>
    private double WeightOf(string token)
    {
        // A token no candidate uses is weighted as if df were 1. Examples: df 1 gives 2.5 / 1.8 ≈
        // 1.39, df 2 gives 2.5 / 2.385 ≈ 1.05, and the 0.35 floor applies from roughly df 81.
        var df = tokenDf.TryGetValue(token, out var n) ? n : 1;
        return Math.Max(0.35, 2.5 / (0.8 + Math.Log2(1 + df)));
    }

    /// <summary>Ranked description-grounded candidates for a document.
    /// Returns an empty list when no candidate clears the per-document cap;
    /// the caller then falls through to surface the doc for reviewer triage
    /// rather than auto-suggesting.</summary>
    public List<FolioSuggestion> Classify(string text, string fileName)
    {
        if (catalog.Count == 0) return new List<FolioSuggestion>();
        // Token scoring reads only the first 8,000 characters, but the RemHit, UAG, clause and
        // title-phrase rules below still search the full text.
        var excerpt = text.Length > 8000 ? text[..8000] : text;
        var docTokens = Tokenize(fileName);
        docTokens.UnionWith(Tokenize(excerpt));
        // This is a plain copy of the token set, not a map of weights; the weights come from
        // WeightOf inside the loop.
        var docWeights = docTokens.ToHashSet();
        var fileTokens = Tokenize(fileName).ToHashSet();

        // S-1C.2 candidate-side bigrams: shared 2-token windows between the
        // document and the candidate's title.
        var docBigrams = new HashSet<string>(StringComparer.Ordinal);
        docBigrams.UnionWith(BigramSet(OrderedTokens(fileName)));
        docBigrams.UnionWith(BigramSet(OrderedTokens(excerpt)));

        var scored = new List<(FolioCandidate c, double score, string why)>(catalog.Count);

        foreach (var c in catalog)
        {
            var score = 0.0;
            var matched = new List<string>();

            // 1) Exact RemHit / UAG match in text: any mention counts, not only the first.
            var m = RemHitRegex().Matches(text).FirstOrDefault(x => c.Ref.Equals(x.Value, StringComparison.OrdinalIgnoreCase));
            if (m is not null)
            {
                score += 8; matched.Add(m.Value);
            }
            // Spaces are stripped on both sides, so "UAG 1.1" in the text equals a ref stored as
            // "UAG1.1".
            var ms = UagHitRegex().Matches(text).FirstOrDefault(x => c.Ref.Replace(" ", "").Equals(x.Value.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            if (ms is not null)
            {
                score += 8; matched.Add(ms.Value);
            }

            // 2) Clause-number references: boost when one of the first six
            //    clause numbers in the text equals the candidate's ref and the
            //    candidate is of an official-clause kind
            //    (Std/Uag/UagKeyTask/Rule/Tc/Policy).
            foreach (Match cn in ClauseNumberRegex().Matches(text).Take(6))
            {
                var kindMatch = (c.Ref.Replace(" ", "") == cn.Groups[1].Value.Replace(" ", ""));
                if (kindMatch && c.RefKind is "Std" or "Uag" or "UagKeyTask" or "Rule" or "Tc" or "Policy")
                {
                    score += 4; matched.Add(cn.Groups[1].Value);
                    // At most one clause match counts, so this rule adds no more than +4 per
                    // candidate.
                    break;
                }
            }

            // 3) Exact title appearance in the document, applied in either
            //    direction (title-in-text +3, title-in-filename +4).
            if (c.Title.Length >= 8 && text.Contains(c.Title, StringComparison.OrdinalIgnoreCase))
            {
                score += 3; matched.Add("title-phrase");
            }
            if (c.Title.Length >= 8 && fileName.Contains(c.Title, StringComparison.OrdinalIgnoreCase))
            {
                score += 4;
                matched.Add("filename-title");
            }

            // 4) Weighted token overlap: title > summary > examples, plus
            //    rare-token weighting in title and filename tokens.
            var cTitle = Tokenize(c.Title).ToHashSet();
            var cSummary = Tokenize(c.Summary).ToHashSet();
            var titleHit = 0.0;
            var sumHit = 0.0;
            var fileHit = 0.0;
            var mtitle = 0;
            var msum = 0;
            var mfile = 0;
            foreach (var d in docWeights)
            {
                if (cTitle.Contains(d)) { titleHit += WeightOf(d); mtitle++; }
                if (cSummary.Contains(d)) { sumHit += WeightOf(d); msum++; }
                // Filename tokens count only when they also hit the title or summary, and they are
                // added on top of those hits.
                if (fileTokens.Contains(d) && (cTitle.Contains(d) || cSummary.Contains(d)))
                { fileHit += WeightOf(d); mfile++; }
            }

            // Examples: weighted by their overlap with docWeights, capped per
            // example (3 per ex).
            var exHit = 0.0;
            foreach (var ex in c.Examples)
            {
                var exToks = Tokenize(ex).ToHashSet();
                // Each example contributes at most 3, so a long example cannot dominate the title
                // and summary weights.
                exHit += Math.Min(3, docWeights.Where(exToks.Contains).Sum(WeightOf));
            }
            // Example: one shared title token with df 1 adds 1.39 × 3 ≈ 4.17, which clears the 4.5
            // floor only together with something else.
            score += titleHit * 3.0 + sumHit * 2.0 + exHit + fileHit * 2.0;

            // 5) Bigram-overlap bonus (S-1C.2): a candidate whose title contains
            //    a 2-token phrase that ALSO appears in the doc (filename / text)
            //    gets +3 per matching bigram, capped at 2 bigram matches per
            //    candidate.
            var titleBigrams = TitleBigrams(c.Title);
            var bigramHits = 0;
            if (docBigrams.Count > 0)
            {
                foreach (var bg in titleBigrams)
                {
                    if (docBigrams.Contains(bg))
                    {
                        // Stops at two matches, so the bigram bonus is at most +6.
                        if (++bigramHits >= 2) break;
                    }
                }
                score += 3.0 * bigramHits;
            }

            // Matched-tokens reason: surface a count and up to 4 anchor tokens.
            if (titleHit + sumHit + fileHit > 0 && matched.Count < 4)
                matched.Add($"tokens:{mtitle}t+{msum}s" + (mfile > 0 ? $"+{mfile}f" : "") + (bigramHits > 0 ? $"+{bigramHits}p" : ""));

            if (score > 0) scored.Add((c, score, string.Join(", ", matched.Take(4))));
        }

        // The sort is by score descending, and candidates with equal scores have no guaranteed
        // order.
        scored.Sort((a, b) => b.score.CompareTo(a.score));

        // Specificity caps (S-1C.1):
        //   - absolute floor 4.5 for the top candidate.
        //   - below 6 the top only qualifies as a weak cluster: there must be
        //     a runner-up within 15% of the top.
        //   - at 6 or above the top qualifies on its own; lower candidates
        //     then need 6 as well.
        var actionable = new List<FolioSuggestion>();
        if (scored.Count == 0) return actionable;

        var top = scored[0];
        // Strong candidate: top >= 6.0 OR there's a real runner-up within 15%.
        var hasClearTop = top.score >= 6.0;
        // Example: a top score of 5.0 needs a runner-up of at least 4.25 to count as a cluster.
        var clusterTop = !hasClearTop && top.score >= 4.5 && scored.Count > 1 && scored[1].score >= top.score * 0.85;

        // The result is empty below 4.5, or between 4.5 and 6 without a cluster.
        if (top.score < 4.5 || (top.score < 6.0 && !clusterTop)) return actionable;

        // At most five suggestions per document.
        foreach (var (c, topScore, why) in scored.Take(5))
        {
            // Skip low-score candidates when the top is clear — they're noise.
            if (topScore < 6.0 && !clusterTop && c != top.c) continue;

            // Below 6, only a weak cluster lets a candidate through.
            if (topScore < 6.0 && !clusterTop) continue;

            // The same 0.85 ratio used for clustering decides the "(lower than top)" mark.
            var within = topScore >= top.score * 0.85 || c == top.c;
            var rationale = "matched: " + why + (within ? "" : " (lower than top)") +
                            (clusterTop && top.score < 6.0 ? " (weak cluster — review)" : "");

            // Scores are rounded to two decimals for display; the ranking used the unrounded
            // values.
            actionable.Add(new FolioSuggestion(c.Id, c.Ref, c.RefKind, c.Title, Math.Round(topScore, 2), rationale,
                Stage1Model, Stage1ModelVersion));
        }

        return actionable;
    }

    /// <summary>Maps a requirement's RefKind to its display category.</summary>
    public static string CategoryFor(string refKind) => refKind switch
    {
        "Surveillance" => "Surveillance",
        "Std" => "Standard",
        "Uag" or "UagKeyTask" => "UAG",
        "Rule" => "Program rules",
        "Tc" => "Terms and conditions",
        "Policy" => "Policies",
        "Obligation" => "Program rules",
        "Hitlist" => "Internal priorities",
        _ => "Needs Review",
    };

    /// <summary>Tokenizes while preserving the original token order, so
    /// 2-token bigrams (S-1C.2) can be built from the result. The doc-side
    /// and candidate-side tokenizers share Stem().</summary>
    public static List<string> OrderedTokens(string? s)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(s)) return result;
        foreach (var raw in s.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var t = raw.ToLowerInvariant();
            if (t.Length < 3 && !t.Contains('.')) continue;
            if (t.Any(char.IsPunctuation) && !Regex.IsMatch(t, @"^\d+(\.\d+)*$")) t = t.Replace("\"", "");
            if (t.Length == 0 || Stopwords.Contains(t)) continue;
            result.Add(Stem(t));
        }
        return result;
    }

    /// <summary>Tokenizes the input into the symmetric-key set used by set
    /// algebra (intersection, frequency tally, IDF, etc.).</summary>
    public static HashSet<string> Tokenize(string? s) =>
        OrderedTokens(s).ToHashSet(StringComparer.Ordinal);

    /// <summary>Bigram set over an ordered token list. Used on the document
    /// side once at the file/excerpt level (so we don't rebuild it for every
    /// candidate) and on the candidate side for the title only.</summary>
    public static HashSet<string> BigramSet(List<string> ordered)
    {
        var bg = new HashSet<string>(StringComparer.Ordinal);
        // Bigrams join neighbours after stopwords and short tokens are dropped, so they can span
        // words that were not adjacent in the source.
        for (var i = 0; i + 1 < ordered.Count; i++) bg.Add(ordered[i] + " " + ordered[i + 1]);
        return bg;
    }

    private static HashSet<string> TitleBigrams(string title) =>
        BigramSet(OrderedTokens(title));

    /// <summary>Lightweight stemmer (S-1C.1). For words of five or more
    /// letters it turns a trailing 'ies' into 'y' (so 'country' ≡ 'countries')
    /// and strips a trailing 's' unless the word ends in 'ss', 'us' or 'is'
    /// (so 'lane' ≡ 'lanes').</summary>
    public static string Stem(string w)
    {
        // Words under five letters are never stemmed. "policies" becomes "policy", while "status"
        // and "analysis" are kept as they are.
        if (w.Length >= 5 && w.EndsWith("ies")) return w[..^3] + "y";
        if (w.Length >= 5 && !w.EndsWith("ss") && !w.EndsWith("us") && !w.EndsWith("is") && w.EndsWith("s")) return w[..^1];
        return w;
    }

    /// <summary>
    /// '.' and '-' are separators, so a ref such as "REM-01" or "1.3" is split into separate parts
    /// during tokenizing.
    /// </summary>
    private static readonly char[] SplitChars = { ' ', '\t', '\n', '\r', ',', ';', ':', '.', '(', ')', '[', ']', '/', '-', '–', '—', '\'', '"' };
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","and","for","with","shall","that","this","from","was","were","has","have",
        "are","not","all","any","its","must","may","their","they","which","where","when",
        "will","can","into","than","then","only","also","such","being","other","these",
        "those","per","use","used","using","each","both",
    };
}
