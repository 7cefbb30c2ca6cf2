namespace DalviZa.Infrastructure.ProcessSort;

using System.Net.Http.Json;

/// <summary>
/// Stage-2 typed-answer narrowing (P6 lever 3, S-1.6.5). Calls the loopback
/// gateway's systemone endpoint with one decide_destination claim and returns
/// the Stage2Answer for mapping onto the FolioItemState machine.
///
/// Trust boundary: loopback only, one thin claim, no document body inlined
/// beyond a 1,200-character excerpt.
///
/// Stage-2 NEVER overrides stage-1 by weight — it picks WITHIN the
/// deterministic short-list. If it abstains or refuses, stage-1 wins.
/// </summary>
public sealed class FolioDecisionStage2
{
    public const string ModelName = "laya-typed-decisions";
    public const string DefaultBaseUrl = "http://127.0.0.1:8642";
    /// <summary>
    /// Only this many characters of the document leave the process; titles and summaries are also
    /// cut in the options.
    /// </summary>
    public const int ExcerptChars = 1200;

    /// <summary>Sentinel choice option IDs, offered next to one option per
    /// candidate (keyed by the candidate's id).</summary>
    public const string MultipleOption = "multiple";
    public const string AbstainOption = "abstain";

    /// <summary>A stage-2 reply: chosen option id + reported confidence + the
    /// engine's reported identity (used for the model_version receipt).</summary>
    public sealed record Stage2Answer(string Choice, double AnswerConfidence, string Model, string ModelRevision, string Device)
    {
        /// <summary>Engine identity: the reported model, with the model revision (when there is
        /// one) cut to at most 12 characters.</summary>
        public string Identifier => string.IsNullOrEmpty(ModelRevision)
            ? Model
            : Model + "@" + ModelRevision[..Math.Min(12, ModelRevision.Length)];
    }

    private readonly HttpClient _http;

    /// <summary>The most recent non-fatal stage-2 failure (transport error,
    /// HTTP 4xx/5xx, or malformed JSON). Surfaced for diagnostics; null until
    /// the first failure. Not cleared on success.</summary>
    public string? LastFailure { get; private set; }

    public FolioDecisionStage2(string? baseUrl = null)
    {
        // The explicit argument wins, then the FENVAREX_LAYA_URL variable, then the loopback default.
        var url = baseUrl ?? Environment.GetEnvironmentVariable("FENVAREX_LAYA_URL") ?? DefaultBaseUrl;
        // The endpoint is loopback ONLY. No remote, no proxy. A non-loopback url
        // here is a configuration mistake worth failing fast on, not silently
        // escaping to the network.
        if (!url.StartsWith("http://127.0.0.1:") && !url.StartsWith("http://localhost:"))
            throw new ArgumentException("Stage-2 must bind to loopback only; refusing non-loopback URL.");
        // Decide blocks its caller for up to this 20-second timeout.
        _http = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>True only if the local target answers a /v1/models ping
    /// inside a tight timeout. Used to decide whether to call stage-2 at all
    /// (no-op when the engine is not up).</summary>
    public bool Available()
    {
        try
        {
            // One quick GET is enough to know the engine is up.
            using var listTask = _http.GetAsync("/v1/models");
            // The ping waits at most one second even though the client allows 20; a slow engine
            // counts as unavailable.
            if (!listTask.Wait(1000) || !listTask.Result.IsSuccessStatusCode)
            {
                LastFailure = "stage-2 server did not answer /v1/models";
                return false;
            }
            return true;
        }
        catch (Exception ex) { LastFailure = ex.Message; return false; }
    }

    /// <summary>Runs one decide_destination claim against the local gateway
    /// and returns the destination choice. Returns null on any transport or
    /// HTTP failure; the caller falls back to the stage-1 short-list with no
    /// stage-2 data.</summary>
    public Stage2Answer? Decide(string title, string excerpt, List<FolioCandidate> candidates)
    {
        var category = new DecisionPrompt<DocumentExcerpt<string, string>, string, string>(
            new DocumentExcerpt<string, string>(title, Truncate(excerpt, ExcerptChars)),
            "pick the FENVAREX evidence destination this document belongs in",
            "requirements carry a RefKind (Standard, UAG, Policy, Rule, Surveillance); the same number can exist in two namespaces and is NOT interchangeable");

        // Build the choice options. The candidate list arrives in stage-1
        // rank order and each option is keyed by the candidate's id.
        var options = new Dictionary<string, string>();
        foreach (var c in candidates)
            options[c.Id.ToString()] = $"{c.RefKind} {c.Ref} — {Truncate(c.Title, 90)}. {Truncate(c.Summary, 140)}";
        // Sentinel options so abstain / multiple are first-class outputs.
        options[MultipleOption] = "several of these destinations genuinely fit; the reviewer will pick them";
        options[AbstainOption] = "no listed destination fits well from this excerpt";

        var envelope = new StructuredRequest<string, DecisionPrompt<DocumentExcerpt<string, string>, string, string>, Dictionary<string, object>>(
            ModelName, category, new Dictionary<string, object>
            {
                ["destination"] = new ChoiceQuestion<string, string, Dictionary<string, string>>(
                    "choice",
                    "Given the document excerpt and the candidate list in order, choose the single best destination label.",
                    options),
            });

        try
        {
            using var post = JsonContent.Create(envelope);
            // This blocks synchronously on the async call, so it must not run on a thread that the
            // awaited continuation needs.
            using var resp = _http.PostAsync("/v1/systemone", post).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) { LastFailure = $"stage-2 returned {(int)resp.StatusCode}"; return null; }
            // A malformed body throws inside Parse and is caught below, which turns it into a null
            // result with LastFailure set.
            return Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            // Non-fatal: stage 1 still has its short-list. Surfaced on
            // LastFailure so the caller can tell WHY the run is stage-1-only.
            LastFailure = ex.Message; return null;
        }
    }

    private static Stage2Answer? Parse(string body)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        // We read the systemone answer's claim map; if the choice is missing we
        // return null so the caller falls through to stage-1 unchanged. A null
        // choice is read as an abstain.
        if (!doc.RootElement.TryGetProperty("answers", out var answers) ||
            !answers.TryGetProperty("destination", out var choice) ||
            !choice.TryGetProperty("choice", out var ch))
            return null;

        // An explicit JSON null choice becomes an abstain, while a missing choice returns null.
        var choiceVal = ch.GetString() ?? AbstainOption;
        // A missing or non-numeric confidence becomes 0, which is below every mapping threshold,
        // so such an answer never reorders.
        var conf = choice.TryGetProperty("answer_confidence", out var ac) && ac.ValueKind == System.Text.Json.JsonValueKind.Number
            ? ac.GetDouble() : 0.0;

        // Provenance (engine name + model revision + execution provider) is
        // the Stage2Answer's identity. Prefer the laya_apple block; fall back
        // to the routing repo for the revision.
        string model = ModelName;
        // Without either provenance block, the answer reports ModelName, an empty revision and
        // "gpu".
        string revision = "";
        string device = "gpu";
        if (doc.RootElement.TryGetProperty("laya_apple", out var lap))
        {
            if (lap.TryGetProperty("model", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String) model = m.GetString() ?? ModelName;
            if (lap.TryGetProperty("model_revision", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String) revision = r.GetString() ?? "";
            if (lap.TryGetProperty("device", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String) device = d.GetString() ?? device;
        }
        else if (doc.RootElement.TryGetProperty("routing", out var route) && route.TryGetProperty("repo", out var rep))
        {
            if (rep.ValueKind == System.Text.Json.JsonValueKind.String) revision = rep.GetString() ?? "";
        }

        return new Stage2Answer(choiceVal, conf, model, revision, device);
    }

    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max].TrimEnd());
}

/// <summary>The document a stage-2 decision is about: its title and an excerpt of its text.</summary>
public sealed record DocumentExcerpt<TTitle, TText>(TTitle Title, TText Text);

/// <summary>What the stage-2 server is asked to decide, about which document, in which context.</summary>
public sealed record DecisionPrompt<TDocument, TTask, TContext>(TDocument Document, TTask Task, TContext Context);

/// <summary>The body POSTed to /v1/systemone: the model, the prompt and the questions to answer,
/// keyed by the claim name that the reply's "answers" carries.</summary>
public sealed record StructuredRequest<TModel, TPrompt, TQuestions>(TModel Model, TPrompt Prompt, TQuestions Questions);

/// <summary>One question answered by choosing one of the offered options (keyed by label).</summary>
public sealed record ChoiceQuestion<TKind, TInstruction, TOptions>(TKind Kind, TInstruction Instruction, TOptions Options);
